namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Metadata properties of one kind (content source or dataset), stored in one table.
    /// </summary>
    public interface IMetadataPropertyService<T> : IDalService<T> where T : MetadataItem
    {
    }
}
