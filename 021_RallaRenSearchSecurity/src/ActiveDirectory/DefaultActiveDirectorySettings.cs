namespace RallaRen.Search.Security.ActiveDirectory {
    /// <summary>
    /// Plain settings holder; no validation happens here.
    /// </summary>
    public class DefaultActiveDirectorySettings {
        #region Properties

        /// <summary>
        /// Gets the server.
        /// </summary>
        /// <value>The server.</value>
        public string Server{ get; set;}
        
        /// <summary>
        /// Gets the root domain.
        /// </summary>
        /// <value>The root domain.</value>
        public string RootDomain{ get; set;}

        /// <summary>
        /// Gets the content owner.
        /// </summary>
        /// <value>The user name.</value>
        public string ContentOwner{ get; set;}

        #endregion
    }
}
