namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{

    /// <summary>
    /// Possible usages of SecurityMap
    /// </summary>
    public enum SECURITY_MAP_USAGE
    {
        /// <summary>
        /// Passed to the ISecurityMapper accessors and loaders together with a security map id.
        /// </summary>
        TESTBENCH,

        SECURITY_SYNC,

        SECURITY_PURGE,
        
        CRAWLER,
        SOURCE,
        READ_ONLY,
        READ_CREATE_IF_MISSING
    }

    /// <summary>
    /// Interface for mapper
    /// </summary>
    /// <typeparam name="T">Type that is or can be mapped</typeparam>
    public interface IMapper<T>
    {

        /// <summary>
        /// Create empty entity of type T
        /// </summary>
        /// <returns>Empty object</returns>
        T CreateEmptyEntity();
        /// <summary>
        /// Deserialize type specific data of T
        /// </summary>
        /// <param name="typeSpecificData">Serialized type specific data</param>
        /// <param name="dataObject">T object</param>
        void DeserializeTypeSpecificData(string typeSpecificData, T dataObject);
        /// <summary>
        /// Serialize type specific data of <typeparamref name="T">T</typeparamref> object
        /// </summary>
        /// <param name="dataObject">Object to serialize type specific data</param>
        /// <returns>Serialized type specific data of <typeparamref name="T">T</typeparamref></returns>
        string SerializeTypeSpecificData(T dataObject);
    }
}
