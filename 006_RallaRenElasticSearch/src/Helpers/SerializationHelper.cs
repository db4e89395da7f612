/*
 * Converts between objects and JSON with Utf8Json. Serialize drops null members, and
 * SerializeBulkRequest joins bulk descriptors into a newline-terminated body. Deserialize also
 * fills private members, wraps failures together with the offending JSON, and marks Elasticsearch
 * responses valid when they carry no error.
 */
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using System;
using System.Text;
using Utf8Json;
using Utf8Json.Resolvers;

namespace RallaRen.Elasticsearch.Helpers
{
    public static class SerializationHelper
    {
        public static string Serialize(object objectToSerialize)
        {
            // A null object yields an empty string rather than the JSON literal null.
            if(objectToSerialize == null)
            {
                return string.Empty;
            }

            return JsonSerializer.ToJsonString(objectToSerialize, StandardResolver.ExcludeNull);
        }

        public static string SerializeBulkRequest(BulkRequest bulkRequest)
        {
            StringBuilder sb = new StringBuilder();
            foreach(var bulkDescriptor in bulkRequest.BulkDescriptors)
            {
                // Index descriptors, and any type not listed here, are cast to
                // BulkIndexDescriptor, so a descriptor of another class reaching the default
                // branch throws InvalidCastException.
                switch (bulkDescriptor.DescriptorType)
                {
                    case (BulkDescriptorType.Index):
                    default:
                        {
                            var indexDescriptor = (BulkIndexDescriptor)bulkDescriptor;
                            indexDescriptor.SerializeBulkIndexDescriptor(sb);
                            break;
                        }
                    case (BulkDescriptorType.Delete):
                        {
                            var deleteDescriptor = (BulkDeleteDescriptor)bulkDescriptor;
                            deleteDescriptor.SerializeBulkDeleteDescriptor(sb);
                            break;
                        }
                    case (BulkDescriptorType.Create):
                        {
                            break;
                        }
                    case (BulkDescriptorType.Update):
                        {
                            break;
                        }
                }

                // Each descriptor is closed with a newline, so the body ends in one, as the bulk
                // API format expects.
                sb.Append("\n");
            }

            return sb.ToString();
        }

        public static T Deserialize<T>(string jsonToDeserialize)
        {
            // Null or empty input returns the type's default, which is null for reference types,
            // without calling the serializer.
            if (string.IsNullOrEmpty(jsonToDeserialize))
            {
                return default(T);
            }

            T returnObject = default(T);

            try
            {
                returnObject = JsonSerializer.Deserialize<T>
                        (jsonToDeserialize, StandardResolver.AllowPrivateExcludeNull);
            }
            catch(Exception ex)
            {
                // The new message carries the target type's full name, the whole input JSON and
                // the inner exception text.
                throw new Exception($"Could not deserialize input JSON to type \"{typeof(T).FullName}\". The JSON that could not be deserialized: \"{jsonToDeserialize}\". \r\n Original exception: \"{ex}\".");
            }

            if (returnObject is BaseElasticResponse baseResponse)
            {
                baseResponse.RawResponse = jsonToDeserialize;
                // A response counts as valid exactly when no error object was deserialized into
                // it.
                baseResponse.IsValid = baseResponse.Error == null;
            }

            return returnObject;
        }

        public static string PrettyPrint(string json) => JsonSerializer.PrettyPrint(json);
    }
}
