/*
 * Builds entries of an Elasticsearch bulk body. BulkRequest holds a list of descriptors.
 * SerializeBulkDescriptor appends the action line: a JSON object keyed by the lowercased
 * descriptor type, whose value holds "_index" and, when Id is set, "_id". BulkIndexDescriptor then
 * appends a newline and the document serialized with Newtonsoft.Json, while BulkDeleteDescriptor
 * writes only the action line. No newline is appended after an entry, so separating entries is up
 * to the caller.
 */
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Models
{
    public class BulkRequest
    {
        public List<BulkDescriptor> BulkDescriptors { get; set; }
    }

    public class BulkDescriptor
    {
        public BulkDescriptorType DescriptorType { get; set; }

        public string Index { get; set; }

        public string Id { get; set; }

        public BulkDescriptor()
        {
            // Empty defaults mean "_index" is written as an empty string and "_id" is left out
            // until these are set.
            Index = Id = string.Empty;
        }

        public void SerializeBulkDescriptor(System.Text.StringBuilder requestBody)
        {
            Dictionary<string, object> bulkDescriptor = new Dictionary<string, object>();

            var comand = new Dictionary<string, object>
            {
                { "_index", Index }
            };

            if (!string.IsNullOrEmpty(Id))
            {
                comand["_id"] = Id;
            }
            // The enum name is lowercased, so Index gives the key "index" and Delete gives
            // "delete".
            bulkDescriptor[DescriptorType.ToString().ToLower()] = comand;
            requestBody.Append(Helpers.SerializationHelper.Serialize(bulkDescriptor));
        }
    }

    public class BulkIndexDescriptor : BulkDescriptor
    {
        public object Document { get; set; }

        public BulkIndexDescriptor()
        {
            DescriptorType = BulkDescriptorType.Index;
            // A bare object serializes as "{}", so an index entry without a document still
            // produces a valid JSON line.
            Document = new object();
        }

        public void SerializeBulkIndexDescriptor(System.Text.StringBuilder requestBody)
        {
            //serialize the head
            SerializeBulkDescriptor(requestBody);

            // Numbers are written with invariant culture and null properties are omitted from the
            // document line.
            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                Converters = new List<Newtonsoft.Json.JsonConverter>{ new Helpers.ForceDecimalDoubleArrayConverter() },
                Culture = System.Globalization.CultureInfo.InvariantCulture,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            };

            string serializedBody = Newtonsoft.Json.JsonConvert.SerializeObject(Document, settings);
            requestBody.Append("\n" + serializedBody); //newlines are important;
        }
    }

    public class BulkDeleteDescriptor : BulkDescriptor
    {
        public BulkDeleteDescriptor()
        {
            DescriptorType = BulkDescriptorType.Delete;
        }

        public void SerializeBulkDeleteDescriptor(System.Text.StringBuilder requestBody)
        {
            //serialize the head
            SerializeBulkDescriptor(requestBody);
        }
    }
}
