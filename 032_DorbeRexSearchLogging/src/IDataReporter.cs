/*
 * Sink for records filed under a report id, with a flag saying whether it is enabled.
 */
namespace DorbeRex.Search.Logging
{
    public interface IDataReporter
    {
        void Report(string reportId, params object[] record);
        bool IsEnabled { get; }
    }
}
