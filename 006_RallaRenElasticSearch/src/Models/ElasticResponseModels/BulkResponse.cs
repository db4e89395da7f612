/*
 * Parses the bulk API result, where "items" is a list of single-entry maps from operation name to
 * that item's result, and judges each item by status codes that depend on the operation. Items
 * judged invalid, or carrying an error object, are gathered into BulkItemsWithErrors, and the
 * response is then marked invalid. CreateIndexResponse maps only the acknowledged flag on top of
 * the base envelope.
 */
using RallaRen.Elasticsearch.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class BulkResponse : BaseElasticResponse
    {
        [DataMember(Name = "items")]
        public List<Dictionary<string, BulkItem>> BulkItems { get; set; }

        [IgnoreDataMember]
        public List<Dictionary<string, BulkItem>> BulkItemsWithErrors { get; set; }
        /// <summary>
        /// Sets IsValid on every item, but only ever sets the response's IsValid to false;
        /// otherwise it keeps whatever deserialization produced.
        /// </summary>
        public static new BulkResponse From(string rawResponse)
        {
            var response = SerializationHelper.Deserialize<BulkResponse>(rawResponse);
            var erroredItems = new List<Dictionary<string, BulkItem>>();

            // A missing "items" array is treated as empty, so nothing is flagged.
            foreach (var item in response.BulkItems ?? Enumerable.Empty<Dictionary<string, BulkItem>>())
            {
                // Only the first entry of each map is read; an empty map would fail here.
                var status = item.Values.FirstOrDefault().Status;
                switch (item.Keys.FirstOrDefault().ToLowerInvariant())
                {
                    case "delete":
                        // A delete answered with 404 counts as valid. Example:
                        // {"delete":{"status":404}} gives IsValid true.
                        item.Values.FirstOrDefault().IsValid = status == 200 || status == 404;
                        break;
                    case "update":
                    case "index":
                    case "create":
                        // Example: {"index":{"status":409}} gives IsValid false, and the item is
                        // collected below.
                        item.Values.FirstOrDefault().IsValid = status == 200 || status == 201;
                        break;
                    default:
                        // Any operation name outside the four known ones is always treated as
                        // failed.
                        item.Values.FirstOrDefault().IsValid = false;
                        break;
                }

                // An item with an accepted status is still collected when it carries an error
                // object.
                if (!item.Values.FirstOrDefault().IsValid || item.Values.FirstOrDefault().Error != null)
                {
                    erroredItems.Add(item);
                }
            }

            // With no failed items, BulkItemsWithErrors stays null rather than empty.
            if (erroredItems.Any())
            {
                response.IsValid = false;
                response.BulkItemsWithErrors = erroredItems;
            }

            return response;
        }
    }

    /// <summary>
    /// Per-item result; status and error come from the inherited envelope.
    /// </summary>
    public class BulkItem : BaseElasticResponse
    {
        [DataMember(Name = "_id")]
        public string Id { get; set; }
    }

    public class CreateIndexResponse : BaseElasticResponse
    {
        [DataMember(Name = "acknowledged")]
        public bool Acknowledged { get; set; }

        public static new CreateIndexResponse From(string rawResponse)
        {
            return SerializationHelper.Deserialize<CreateIndexResponse>(rawResponse);
        }
    }
}
