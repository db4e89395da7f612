namespace RallaRen.Search.Security.Interfaces
{
    /// <summary>
    /// A user of a target directory.
    /// </summary>
    public interface IUser : IIdentity
    {
    }
}
