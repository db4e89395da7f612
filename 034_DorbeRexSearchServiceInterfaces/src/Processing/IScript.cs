/*
 * Script run against a full ItemReturn with its connection parameters.
 */
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Processing
{
    public interface IScript
    {
        void Run(ItemReturn item, ConnectionParams param);
    }
}
