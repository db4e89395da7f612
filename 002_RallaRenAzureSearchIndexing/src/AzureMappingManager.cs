using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RallaRen.AzureSearch.Common;
using Azure;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;

namespace RallaRen.AzureSearch.Indexing
{
    /// <summary>
    /// Keeps only the values whose names match fields of the target index and builds one
    /// concatenated searchable field.
    /// </summary>
    public class AzureMappingManager
    {
        // content separator for the consolidated searchable fields
        private const string BULK_SEPARATOR = "\r\n";

        //client used to read the schema of the target Azure index
        private SearchIndexClient _searchIndexClient;
        //azure index synchronization helper
        private object azureIndexLock = new object();
        /// <summary>
        /// Loaded lazily on first use through AzureIndex and then reused for the life of this
        /// instance, so schema changes made later are not seen.
        /// </summary>
        private SearchIndex azureIndex = null;

        //name of the index to target for mapping operations
        private string _indexName;
        //collection of crawled metadata to be included into bulk searchable fields
        private IEnumerable<string> _fullTextIndexMetadata;
        private SearchIndex AzureIndex
        {
            get
            {
                // Double-checked lock: only one thread fetches the schema, and the lock is skipped
                // once it is loaded.
                if (azureIndex == null)
                {
                    lock (azureIndexLock)
                    {
                        if (azureIndex == null)
                        {
                            // Synchronous call to the search service; a failure throws here and
                            // leaves the cache null, so the next access retries.
                            azureIndex = _searchIndexClient.GetIndex(_indexName);
                        }
                    }
                }

                return azureIndex;
            }
        }

        public AzureMappingManager(string searchServiceName,  string apiKey, string indexName, string searchDnsSuffix, IEnumerable<string> fullTextIndexMetadataCollection)
        {
            AzureSearchContext.Logger.Debug($"Creating Azure Mapping Manager (Search Service Name: {searchServiceName}, Index Name: {indexName})");

            //obtain the search uri to the Azure Search service
            var searchUri = AzureSearchUtil.GetSearchURI(searchServiceName, searchDnsSuffix);
            AzureKeyCredential serviceCredentials = new AzureKeyCredential(apiKey);

            _indexName = indexName;
            //setup the Azure Index client
            _searchIndexClient = new SearchIndexClient(searchUri, serviceCredentials);
            // This collection is enumerated on every ApplyMapping call, so it must not be null.
            _fullTextIndexMetadata = fullTextIndexMetadataCollection;
        }

        /// <summary>
        /// Creates a new dictionary of properties mapped and ready for indexing from a raw set of properties and a generic text.
        /// </summary>
        /// <param name="id">The id of the item to be indexed. Not used at this stage, usefull in logging.</param>
        /// <param name="properties">The properties to be mapped and indexed</param>
        /// <param name="bulkValuesPropName">The name of the property that will receive the concatenation of all searchable values into a single entry.</param>
        /// <param name="extractedText">The text extracted from the raw source that is not already part of the set of properties but will be added to the bulk</param>
        public Dictionary<string, object> ApplyMapping(string id, Dictionary<string, object> properties, string bulkValuesPropName, string extractedText)
        {
            // initialize the returned collection with a case-insensitive comparer (metadata won't be case-sensitive)
            Dictionary<string, object> rtnValue = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            //list representing the searchable fields
            List<string> searchablePropertyList = new List<string>();

            // take over only the index fields that have a value, fields without a value are skipped
            // this is a worst case risk mitigation scenario as fields that don't exist in Azure Index will cause upsert to fail

            object property;
            // Field names come from the index schema, so the output keys keep the index's casing
            // even when the input keys differ in case.
            foreach (SearchField indexField in AzureIndex.Fields)
            {
                property = null;
                // Lookup follows the comparer of the caller's dictionary, so case-insensitive
                // matching depends on how the input was built.
                properties.TryGetValue(indexField.Name, out property);
                // A missing key and a key holding null are both skipped, so the field is simply
                // left out of the item.
                if(property == null)
                {
                    AzureSearchContext.Logger.Trace($"Property '{indexField.Name}' was not found on metadata of document '{id}', no value will be stored in related field");
                    continue;
                }

                // Adding the bulk field afterwards throws if its name matches a field already
                // added here, ignoring case.
                rtnValue.Add(indexField.Name, property);
            }

            // check if any of the properties are part of the full body of properties to be included in the searchable bulk. add it if so.
            foreach (string propertyName in _fullTextIndexMetadata)
            {
                if (properties.TryGetValue(propertyName, out property) && property != null)
                {
                    switch (property)
                    {
                        // The string case must come before the IEnumerable case, because a string
                        // is itself a sequence of characters.
                        case string _:
                            searchablePropertyList.Add((string)property);
                            break;
                        case IEnumerable enumerable:
                            var propertiesAsEnumerable = enumerable.Cast<object>();
                            // Each element becomes its own entry; a null element throws in
                            // ToString.
                            searchablePropertyList.AddRange(propertiesAsEnumerable.Select(x => x.ToString()));
                            break;

                        default:
                            // Other values use their default ToString text, which may depend on
                            // the current culture.
                            searchablePropertyList.Add(property.ToString());
                            break;
                    }
                }
            }

            //adds the extracted text into the bulk values collection
            if(!string.IsNullOrEmpty(extractedText))
                searchablePropertyList.Add(extractedText);

            //create bulk value property and adds it to the final collection
            rtnValue.Add(bulkValuesPropName, string.Join(BULK_SEPARATOR, searchablePropertyList));

            // The bulk field is always present, holding an empty string when nothing was
            // collected.
            return rtnValue;
        }
    }
}
