/*
 * Holds a connection item and a data-access service factory received at construction; neither
 * field is read anywhere in this class.
 */
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common.DomainModels {
    public class SourceSystemConnection {
        private readonly ConnectionItem _connectionItem;
        private readonly IDalServiceFactory _dalFactory;

        public SourceSystemConnection(ConnectionItem connectionItem, IDalServiceFactory dalFactory) {
            _connectionItem = connectionItem;
            _dalFactory = dalFactory;
        }
    }
}
