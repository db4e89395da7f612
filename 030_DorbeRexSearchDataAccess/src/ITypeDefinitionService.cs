using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Adds lookups by repository and by connection, and deletion by connection, of type
    /// definitions to the generic data-access contract; the parameter names the repository through
    /// connectionId plus datastoreId.
    /// </summary>
    public interface ITypeDefinitionService : IDalService<TypeDefinition>
    {
        /// <summary>
        /// Get type definitions by repository id
        /// </summary>
        /// <param name="connectionId">ContentSource Id reference</param>
        /// <returns><see cref="ICollection{TypeDefinition}"/> fro given connection and content source</returns>
        ICollection<TypeDefinition> GetByRepositoryId(int connectionId, string datastoreId);

        /// <summary>
        /// Get type definitions by connectionId
        /// </summary>
        /// <param name="connectionId">ContentSource Id reference</param>
        /// <returns><see cref="ICollection{TypeDefinition}"/> fro given connection and content source</returns>
        ICollection<TypeDefinition> GetByConnectionId(int connectionId);

        /// <summary>
        /// Delete type definitions by connection id and content source id
        /// </summary>
        /// <param name="connectionId">ContentSource id reference</param>
        void DeleteByConnectionId(int connectionId);
    }
}
