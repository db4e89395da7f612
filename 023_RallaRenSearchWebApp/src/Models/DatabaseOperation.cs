namespace RallaRen.Search.WebApp.Models
{
    /// <summary>
    /// Represents the current database based server operations
    /// </summary>
    public enum DatabaseOperation
    {
        /// <summary>
        /// Connect to the <see cref="RallaRenConstants.FarmDatabaseNameV5"/> database.
        /// </summary>
        Connect,
        /// <summary>
        /// Create the <see cref="RallaRenConstants.FarmDatabaseNameV5"/> database.
        /// </summary>
        Create
    }
}
