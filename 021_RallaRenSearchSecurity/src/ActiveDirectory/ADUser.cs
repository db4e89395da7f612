using RallaRen.Search.Security.Interfaces;

namespace RallaRen.Search.Security.ActiveDirectory
{
    /// <summary>
    /// Active directory user
    /// </summary>
    public class ADUser : ADIdentity, IUser
    {
        /// <summary>
        /// Creates a new active directory user
        /// This object is immutable (read only)
        /// </summary>
        /// <param name="sid">User's sid.</param>
        /// <param name="name">User's account name</param>
        /// <param name="distinguishedName">User's distinguished name.</param>
        /// <param name="disabled">Indicates if the user is disabled.</param>
        public ADUser(string sid
                    , string name
                    , string distinguishedName 
                    , bool disabled)
            : base(sid, name, distinguishedName, disabled)
        {
        }
    }
}
