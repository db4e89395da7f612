namespace RallaRen.Search.Security.Interfaces
{
    /// <summary>
    /// A group of a target directory.
    /// </summary>
    public interface IGroup : IIdentity
    {
    }
}
