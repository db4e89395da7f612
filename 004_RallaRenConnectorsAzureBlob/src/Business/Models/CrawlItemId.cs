/*
 * Converts between a typed crawl item id and its string form, which is a type prefix followed by
 * the source system id: Blob with source id abc gives B_abc. The prefix table is used in both
 * directions, so a new CrawlItemType needs an entry there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    class CrawlItemId
    {
        private static readonly ReadOnlyDictionary<CrawlItemType, string> _typesToPrefixes =
            new ReadOnlyDictionary<CrawlItemType, string>(new Dictionary<CrawlItemType, string>
            {
                { CrawlItemType.Blob, "B_" }
            });

        public CrawlItemId(string crawlItemId)
        {
            // Splits at the first underscore only, so B_dir_file parses to source id dir_file. A
            // string with no underscore throws ArgumentException, and an unknown prefix makes
            // First throw InvalidOperationException.
            var parts = crawlItemId.Split(new[] { '_' }, 2);
            if (parts.Length < 2)
            {
                throw new ArgumentException("The provided ID is not a crawl item ID", "crawlItemId");
            }

            SourceSystemId = parts[1];

            var prefix = parts[0] + "_";
            var type = _typesToPrefixes.First(x => x.Value == prefix);
            Type = type.Key;
        }

        public CrawlItemId(string sourceSystemId, CrawlItemType type)
        {
            SourceSystemId = sourceSystemId;
            Type = type;
        }

        public string SourceSystemId { get; private set; }
        public CrawlItemType Type { get; private set; }

        public override string ToString()
        {
            return _typesToPrefixes[Type] + SourceSystemId;
        }
    }

    enum CrawlItemType
    {
        Blob = 0,
    }
}
