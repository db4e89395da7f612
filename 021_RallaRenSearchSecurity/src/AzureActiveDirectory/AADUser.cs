namespace RallaRen.Search.Security.AzureActiveDirectory
{
    /// <summary>
    /// This class represents a user in Azure Active Directory.
    /// </summary>
    public class AADUser : AADIdentity, Interfaces.IUser
    {
        /// <summary>
        /// This constructor creates a new instance of the <see cref="AADUser"/> class.
        /// </summary>
        /// <param name="id">The unique identifier of the user in Azure Active Directory.</param>
        /// <param name="name">The display name of the user.</param>
        /// <param name="userPrincipalName">The user principal name of the user.</param>
        /// <param name="mail">The email address of the user.</param>
        /// <param name="onPremisesSecurityIdentifier">The security identifier of the user in on-premises Active Directory.</param>
        /// <param name="disabled">Indicates whether the user is disabled.</param>
        public AADUser(string id, string name, string userPrincipalName, string mail, string onPremisesSecurityIdentifier, bool disabled) : base(id, userPrincipalName, name, mail, onPremisesSecurityIdentifier, disabled)
        {
            // The base constructor receives the principal name in its second slot, ahead of the
            // display name, so the argument order differs from this constructor's parameters. Keep
            // both orders aligned when editing. The value is also stored here so the IUser
            // contract exposes it; it is only set at construction and cannot change afterward.
            UserPrincipalName = userPrincipalName;
        }
        /// <summary>
        /// Represents the user principal name (UPN) of a user in Azure Active Directory.
        /// Gets the User Principal Name (UPN) of the user.
        /// The UPN is used to uniquely identify a user in an Azure Active Directory tenant.
        /// </summary>
        public string UserPrincipalName { get; private set; }
    }
}
