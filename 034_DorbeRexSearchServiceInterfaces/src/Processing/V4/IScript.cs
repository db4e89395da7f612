/*
 * The same script contract, taking the IBaseItemReturn abstraction instead.
 */
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Processing.V4
{
    public interface IScript
    {
        void Run(IBaseItemReturn item, ConnectionParams param);
    }
}
