
/*
 * A single stage that processes an item return using connection parameters.
 */
namespace DorbeRex.Search.Service.Interfaces
{
    public interface IProcessingStage
    {
        void ProcessItem(IBaseItemReturn itemReturn, ConnectionParams param);
    }
}
