namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Enum with change types used in batch processing
    /// Value type defined as char as it is stored in database
    /// </summary>
    public enum ChangeTypeState
    {
        /// <summary>
        /// Represents <i>Add</i> change type.
        /// </summary>
        Add = 'A',
        /// <summary>
        /// Represents <i>Update</i> change type.
        /// </summary>
        Update = 'U',
        /// <summary>
        /// Represents <i>Delete</i> change type.
        /// </summary>
        Delete = 'D'
    }

    /// <summary>
    /// Removes log data for one job, identified by its id.
    /// </summary>
    public interface ILogHelper
    {
        void Purge(int jobId);
    }
}
