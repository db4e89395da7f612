/*
 * Collects search documents in an in-memory list and splits them into consecutive fixed-size
 * batches. Callers add documents first, then enumerate GetBatches, whose lazy query reads the list
 * when enumerated.
 */
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents;
using Azure;
using System;
using System.Collections.Generic;
using System.Linq;
using Azure.Search.Documents.Models;

namespace RallaRen.AzureSearch.Indexing
{
    public class AzureBatchingManager
    {
        private List<Azure.Search.Documents.Models.SearchDocument> documents = new List<Azure.Search.Documents.Models.SearchDocument>();

        public void AddDocument(Azure.Search.Documents.Models.SearchDocument document)
        {
            documents.Add(document);
        }

        public IEnumerable<IEnumerable<Azure.Search.Documents.Models.SearchDocument>> GetBatches(int batchSize = 1000)
        {
            // Integer division of each position groups documents in order: 2500 documents at size
            // 1000 give batches of 1000, 1000 and 500. A size of zero throws on enumeration.
            return documents
                .Select((value, index) => new { Value = value, Index = index })
                .GroupBy(x => x.Index / batchSize)
                .Select(g => g.Select(x => x.Value));
        }
    }

}
