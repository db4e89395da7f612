/*
 * Defines trace levels, numbered from Error at 0 to TRACE_DATABASE at 3.
 */
namespace DorbeRex.Toolkit.Common.Crawl
{
    public enum TraceLevelEnum
    {
        Error,
        Warning,
        Trace,
        TRACE_DATABASE
    }
}
