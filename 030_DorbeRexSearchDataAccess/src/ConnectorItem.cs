namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Represents a storage type for connections.
    /// </summary>
    public class ConnectorItem : ItemBase
    {
        /// <summary>
        /// Kept for serializers and mappers that need a parameterless constructor.
        /// </summary>
        public ConnectorItem()
        {
        }

        /// <summary>
        /// Title of the connector.
        /// </summary>
        public string Title
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates if the client may create a connection with given storage type.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Plugin type.
        /// </summary>
        public string Handler
        {
            get;
            set;
        }
    }
}
