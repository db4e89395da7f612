/*
 * Works out which metadata definitions apply to one connection, optionally filtered by a
 * comma-separated list of content type names. The constructor pulls three services from the
 * factory, and each query passes the stored connection id. GetMetadataDefinitions parses the
 * filter, and GetFilteredTypes walks every type definition of the connection and gathers its
 * metadata definitions. The result holds one definition per name, sorted by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.DataAccess
{
	public class TypeMappings
	{
		private ITypeDefinitionService _typeDefinitionService;
		private IMetadataDefinitionService _metadataDefinitionService;
		private IRepositoryService _repositoryService; 
		private int _connectionId;

		/// <summary>
		/// The services are fetched once here and reused for every call.
		/// </summary>
		public TypeMappings(IDalServiceFactory dalFactory, int connectionId)
		{
			_typeDefinitionService = dalFactory.GetTypeDefinitionService();
			_metadataDefinitionService = dalFactory.GetMetadataDefinitionService();
			_repositoryService = dalFactory.GetRepositoryService();
			_connectionId = connectionId;
		}

		public ICollection<Repository> GetRepositoriesForConnection()
		{
			return _repositoryService.GetByConnectionId(_connectionId);
		}
		public ICollection<TypeDefinition> GetTypesByRepository(string datastoreid)
		{
			// The datastore id is passed on as the repository id, together with the stored
			// connection id.
			return _typeDefinitionService.GetByRepositoryId(_connectionId, datastoreid);
		}

		public IEnumerable<MetadataDefinition> GetMetadataDefinitions(string contentTypes, ContentTypesFilterType mappingTypes, bool supportsTypeFilters)
		{
			Hashtable matchtypes = new Hashtable();
			// A filter set is built only when filters are supported and the mode actually selects
			// types; otherwise the set stays empty.
			if (supportsTypeFilters && mappingTypes != ContentTypesFilterType.IncludeAll)
			{
				// For example, " ,Ns.Doc, Task,," trims to "Ns.Doc, Task". Splitting and trimming
				// each item, then keeping only the text after the last dot, gives the set {Doc,
				// Task}. A null list leaves the set empty.
				string tempMatchTypes = contentTypes != null ? contentTypes.Trim().Trim(',') : null;
				string[] arrMatchTypes = tempMatchTypes != null ? tempMatchTypes.Split(',') : null;
				if (arrMatchTypes != null)
					foreach (var item in arrMatchTypes)
					{
						if (item.Trim() == string.Empty)
							continue;
						string itemTypeString = item.Trim();
						if (itemTypeString.Contains("."))
							itemTypeString = itemTypeString.Substring(itemTypeString.LastIndexOf(".", StringComparison.Ordinal) + 1);
						matchtypes[itemTypeString] = true;
					}
			}

			// When filters are unsupported, the mode is forced to IncludeAll. With IncludeSelected
			// and an empty set, nothing is returned; with ExcludeSelected and an empty set,
			// everything is.
			var result = GetFilteredTypes(matchtypes, supportsTypeFilters ? mappingTypes : ContentTypesFilterType.IncludeAll);
			// This keeps the first definition for each name and orders the result by name using
			// the default string comparer.
			return result.GroupBy(p => p.Name).Select(g => g.First()).OrderBy(x => x.Name);
		}

		/// <summary>
		/// The set is matched against each type's SourceId with case-sensitive string keys. The
		/// service is called once per type that is kept, and types with no definitions are skipped.
		/// When several types share a definition name, the first one seen wins.
		/// </summary>
		private ICollection<MetadataDefinition> GetFilteredTypes(Hashtable matchtypes, ContentTypesFilterType mappingType)
		{
			var allTypes = _typeDefinitionService.GetByConnectionId(_connectionId);
			var result = new Dictionary<string, MetadataDefinition>();
			foreach (var typedef in allTypes)
			{
				if (mappingType == ContentTypesFilterType.ExcludeSelected && matchtypes.ContainsKey(typedef.SourceId))
					continue;
				if (mappingType == ContentTypesFilterType.IncludeSelected && !matchtypes.ContainsKey(typedef.SourceId))
					continue;
				var metadataDefinitions = _metadataDefinitionService.GetByTypeId(_connectionId, typedef.RepositoryId, typedef.SourceId);
				if (metadataDefinitions == null || !metadataDefinitions.Any())
					continue;
				foreach (var md in metadataDefinitions)
					if (!result.ContainsKey(md.Name))
						result[md.Name] = md;
			}
			return result.Values;
		}

	}
}
