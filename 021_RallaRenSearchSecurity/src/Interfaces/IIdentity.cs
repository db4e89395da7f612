namespace RallaRen.Search.Security.Interfaces
{
    /// <summary>
    /// Basic identity
    /// </summary>
    public interface IIdentity
    {
        #region Properties

        /// <summary>
        /// Gets the internal identifier.
        /// </summary>
        /// <value>The on premise identifier.</value>
        string InternalIdentifier {get;}

        /// <summary>
        /// Gets the display identifier.
        /// </summary>
        /// <value>The ASP.NET identifier.</value>
        /// <remarks>
        /// For users this may be their principalname (i.e. user@domain.com), their UPN,
        /// or DOMAIN\username, depending on the source.
        /// </remarks>
        string DisplayIdentifier {get;}

        /// <summary>
        /// Gets a value indicating whether this user has been disabled.
        /// </summary>
        /// <value>true if disabled, false if enabled.</value>
        bool Disabled {get;}

        #endregion
    }
}
