/*
 * Queues items that carry a SolrAction property, turns them into Solr XML add/update and delete
 * batches, and posts those batches through ISolrCommunication. It also creates missing schema
 * fields, adjusts the full-text field, and can extract text from binary content. AddSolrItem
 * validates each item and queues it. PostSolrItems then drains the queue through ProcessItems into
 * the shared AddOrUpdateDocuments and DeleteDocuments batches. PostAddOrUpdates and PostDeletes
 * send those batches and replace them with empty ones. Every network call wraps an async
 * ISolrCommunication method in Task.Run and blocks on Wait, then parses the reply as JSON.
 */
using RallaRen.ContentProcessing;
using RallaRen.SolrIndexCommon.Model;
using RallaRen.SolrIndexCommon.Utilities;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace RallaRen.SolrIndexCommon
{
    public class SolrProcessor
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(SolrProcessor));
        internal JavaScriptSerializer serializer = new JavaScriptSerializer();
        internal ISolrCommunication _solrCommunication;
        /// <summary>
        /// The timestamp is evaluated once, when the instance is built, so every update from this
        /// instance sends the same `_` value. commitWithin=1000 asks Solr to commit within a
        /// second, and overwrite=true replaces documents that have the same unique key.
        /// </summary>
        private string _solrUpdateXMLFormatter = $"update?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&commitWithin=1000&overwrite=true&wt=json";
        /// <summary>
        /// Unlike the update path, deletes request an immediate commit.
        /// </summary>
        private string _solrDeleteXMLFormatter = $"update?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&commit=true&wt=json";
        /// <summary>
        /// extractOnly=true makes Solr return the extracted plain text without indexing the posted
        /// content.
        /// </summary>
        private string _solrExtractTextFormatter = $"update/extract?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&extractOnly=true&extractFormat=text";
        /// <summary>
        /// A schema "replace-field" command that redefines the full-text metadata field as stored,
        /// indexed, multi-valued and with term vectors and offsets. It is sent by
        /// EnsureFullTextFieldConfiguration.
        /// </summary>
        private string _fullTextFieldCompleteDefinition = $"{{\"replace-field\":[{{\"name\":\"{SolrUtilities.FullMetadataTextFieldName}\", \"type\": \"{SolrUtilities.AnalyzedFieldType}\", \"stored\": True, \"indexed\": True,\"termVectors\": True,\"storeOffsetsWithPositions\": True, \"multiValued\":True}}]}}";
        private string _schemaCommand = "schema";
        private string _listSchemaCommand = "schema/fields";

        internal string _collection = "";
        internal string _configName = "";
        internal bool _useDynamicSchemaTypes;

        /// <summary>
        /// Keys are Type.ToString() names, so List&lt;string&gt; appears as
        /// "System.Collections.Generic.List`1[System.String]". The map does two jobs: it supplies
        /// the dynamic field suffix and it whitelists types. A value whose type is not listed here,
        /// such as string[] or decimal, produces no field.
        /// </summary>
        internal static Dictionary<string, string> _dynamicTypes = new Dictionary<string, string>()
                                                                    {
                                                                        {"System.String","_t"},
                                                                        {"System.Boolean","_b"},
                                                                        {"System.DateTime","_dt"},
                                                                        {"System.Int32","_i"},
                                                                        {"System.Int64","_l"},
                                                                        {"System.Single","_f"},
                                                                        {"System.Double","_d"},
                                                                        {"System.Collections.Generic.List`1[System.String]","_txt"},
                                                                        {"System.Collections.Generic.List`1[System.Boolean]","_bs"},
                                                                        {"System.Collections.Generic.List`1[System.DateTime]","_dts"},
                                                                        {"System.Collections.Generic.List`1[System.Int32]","_is"},
                                                                        {"System.Collections.Generic.List`1[System.Int64]","_ls"},
                                                                        {"System.Collections.Generic.List`1[System.Single]","_fs"},
                                                                        {"System.Collections.Generic.List`1[System.Double]","_ds"}
                                                                    };

        /// <summary>
        /// Only the collection and config name are stored here. _useDynamicSchemaTypes keeps its
        /// default of false until set elsewhere.
        /// </summary>
        public SolrProcessor(ISolrCommunication solrCommunication, string collection, string configName)
        {
            _solrCommunication = solrCommunication;
            _collection = collection;
            _configName = configName;
            AddOrUpdateDocuments = new SolrAddUpdate();
            DeleteDocuments = new SolrDelete();
            SolrItemRequests = new List<Item>();
        }

        internal List<Item> SolrItemRequests { get; set; }

        internal SolrAddUpdate AddOrUpdateDocuments { get; set; }

        internal SolrDelete DeleteDocuments { get; set; }

        /// <summary>
        /// The action property is looked up by the full name of the SolrAction type, not by a fixed
        /// name. AddUpdate and PartialUpdate need an "id" property, and Delete needs "id" or
        /// "query". An action value matched by none of these cases is queued without a check.
        /// </summary>
        internal void AddSolrItem(Item item)
        {
            AbstractProperty actionprop = item.ItemProperties.FindPropAbstract(typeof(SolrAction).ToString());
            if (actionprop == null) throw new ApplicationException("Item Action Missing. Add Solr Action property. Example:Property<SolrAction>() { Name = typeof(SolrAction).ToString(), Value = SolrAction.AddUpdate });");

            SolrAction action = (SolrAction)actionprop.ObjectValue;
            AbstractProperty idprop = item.ItemProperties.FindPropAbstract("id");
            AbstractProperty queryprop = item.ItemProperties.FindPropAbstract("query");

            switch (action)
            {
                case SolrAction.AddUpdate:
                case SolrAction.PartialUpdate:
                    if (idprop == null) throw new ApplicationException("Unique Id Property Required");
                    break;
                case SolrAction.Delete:
                    if (idprop == null && queryprop == null) throw new ApplicationException("Unique Id or Query Property Required");
                    break;
            }
            SolrItemRequests.Add(item);
        }

        /// <summary>
        /// Adds are posted before deletes, so a delete in the same batch reaches Solr after the add
        /// for the same document. The total time covers local processing as well as both posts.
        /// </summary>
        internal PostStatus PostSolrItems()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            PostStatus ret = ProcessItems();

            SolrResponse addorUpResponse = PostAddOrUpdates();
            ret.SolrPostEllapsedTime += addorUpResponse.EllapsedMilliseconds;

            SolrResponse deleteResponse = PostDeletes();
            ret.SolrPostEllapsedTime += deleteResponse.EllapsedMilliseconds;

            sw.Stop();

            ret.TotalEllapsedTime = sw.ElapsedMilliseconds;
            // An empty batch returns a fresh SolrResponse, so that object's default Success value
            // decides its half of the result.
            ret.Success = addorUpResponse.Success && deleteResponse.Success;
            return ret;
        }

        /// <summary>
        /// Sorts each queued item into the add/update batch or the delete batch. It records each
        /// item's id, which is null for a query-only delete.
        /// </summary>
        private PostStatus ProcessItems()
        {
            PostStatus status = new PostStatus();
            foreach (var item in SolrItemRequests)
            {
                string id = (string)item.ItemProperties.FindPropValAbstract("id");
                status.Id.Add(id);
                // This relies on the check in AddSolrItem. An item put into SolrItemRequests
                // directly without an action property would fail here.
                AbstractProperty actionProperty = item.ItemProperties.FindPropAbstract(typeof(SolrAction).ToString());
                SolrAction action = (SolrAction)actionProperty.ObjectValue;
                // Removing the action property keeps it from being turned into a Solr field, but
                // it changes the caller's Item object.
                item.ItemProperties.Remove(actionProperty);
                switch (action)
                {
                    case SolrAction.AddUpdate:
                    case SolrAction.PartialUpdate:

                        SolrDocument doc = new SolrDocument();
                        // Every remaining property becomes zero or more fields, one per value,
                        // appended to a single document.
                        foreach (AbstractProperty property in item.ItemProperties) doc.Field.AddRange(GenerateSolrDocumentFields(property, action));
                        AddOrUpdateDocuments.Document.Add(doc);
                        break;

                    case SolrAction.Delete:
                        foreach (AbstractProperty property in item.ItemProperties)
                        {
                            // Only properties named "id" or "query", in any letter case,
                            // contribute to a delete; all other properties are ignored.
                            switch (property.Name.ToLower(CultureInfo.InvariantCulture))
                            {
                                case "id":
                                    DeleteDocuments.Id.AddRange(GenerateSolrDeleteFields(property));
                                    break;
                                case "query":
                                    DeleteDocuments.Query.AddRange(GenerateSolrDeleteFields(property));
                                    break;
                            }
                        }
                        break;
                }
            }
            // The queue is replaced rather than cleared, and this happens before anything is
            // posted.
            SolrItemRequests = new List<Item>();
            return status;
        }

        /// <summary>
        /// Converts one property into Solr fields. For example, "Title" = "Report" with dynamic
        /// types on gives one field "Title_t" with text "Report". With dynamic types off, the same
        /// property gives "Title".
        /// </summary>
        internal List<SolrField> GenerateSolrDocumentFields(AbstractProperty property, SolrAction solrAction)
        {
            List<SolrField> fields = new List<SolrField>();

            Type cleanType = property.ObjectValue.GetType();

            // Early exit if property is not a DataType we will need
            if (!DataTypeIsValid(cleanType.ToString())) return fields;


            // Any casing of "id" is normalized to lowercase "id" and never receives a type suffix,
            // because it is the document key.
            string cleanName = property.Name;
            string nameExtensionType = "";

            // Check if property is not an "id"
            if (cleanName.ToLower(CultureInfo.InvariantCulture) != "id")
                nameExtensionType = GetDynamicExtension(cleanType.ToString());
            else
                cleanName = "id";


            List<string> fieldValues = new List<string>();

            // Scalars yield a single value. DateTime goes through the Solr date formatter, and
            // every other type uses ToString().
            if (!cleanType.IsGenericType)
            {
                if (cleanType == typeof(DateTime))
                    fieldValues.Add(SolrUtilities.SolrDateFormat((DateTime)property.ObjectValue));
                else
                    fieldValues.Add(property.ObjectValue.ToString());
            }
            else
            {
                // For List<DateTime>, each element is converted to a string first and then
                // formatted through the string overload of SolrDateFormat.
                if (cleanType == typeof(List<DateTime>))
                    fieldValues.AddRange(((IEnumerable)property.ObjectValue)
                            .Cast<object>()
                            .Select(x => SolrUtilities.SolrDateFormat(x.ToString()))
                            .ToList());
                else
                    fieldValues.AddRange(((IEnumerable)property.ObjectValue)
                        .Cast<object>()
                        .Select(x => x.ToString())
                        .ToList());
            }

            // A list yields repeated fields with the same name. For example, Tags = ["a","b"] with
            // dynamic types on gives two "Tags_txt" fields.
            foreach (string text in fieldValues)
            {
                if (solrAction == SolrAction.AddUpdate)
                    fields.Add(new SolrField
                    {
                        Name = cleanName + nameExtensionType,
                        Text = text
                    });
                else
                {
                    // For a partial update, the key field must go out plain to identify the
                    // document. Every other field is marked update="set", a Solr atomic update
                    // that replaces the stored value.
                    if (cleanName == "id")
                    {
                        fields.Add(new SolrField
                        {
                            Name = cleanName + nameExtensionType,
                            Text = text
                        });
                    }
                    else
                    {
                        fields.Add(new SolrField
                        {
                            Name = cleanName + nameExtensionType,
                            Text = text,
                            Update = "set"
                        });
                    }
                }
            }
            return fields;
        }

        /// <summary>
        /// Returns an empty suffix when dynamic types are off or the type is unknown. The field
        /// name is then used as given.
        /// </summary>
        private string GetDynamicExtension(string type)
        {
            string ret = "";
            if (_useDynamicSchemaTypes && _dynamicTypes.ContainsKey(type)) ret = _dynamicTypes[type];
            return ret;
        }

        private bool DataTypeIsValid(string type)
        {
            return _dynamicTypes.ContainsKey(type);
        }
        /// <summary>
        /// Only "id" and "query" properties, in any letter case, yield values. A scalar gives one
        /// string, and a generic collection gives one string per element; for example, id =
        /// List&lt;string&gt;{"1","2"} gives ["1","2"].
        /// </summary>
        internal List<string> GenerateSolrDeleteFields(AbstractProperty property)
        {
            HashSet<string> solrDeleteFields = new HashSet<string>() { "query", "id" };
            if (!solrDeleteFields.Contains(property.Name.ToLower(CultureInfo.InvariantCulture)))
                return new List<string>();

            Type cleanType = property.ObjectValue.GetType();

            if (!cleanType.IsGenericType) return new List<string>() { property.ObjectValue.ToString() };
            return ((IEnumerable)property.ObjectValue).Cast<object>().Select(x => x.ToString()).ToList();
        }

        /// <summary>
        /// Treats a Solr error as a concurrency conflict when its "msg" entry contains "already
        /// exists", ignoring case.
        /// </summary>
        internal bool IsConcurrencyException(Dictionary<string, object> error)
        {
            if (error.ContainsKey("msg") && error["msg"].ToString().ToLower().Contains("already exists")) return true;
            return false;
        }

        /// <summary>
        /// Nothing is sent when the batch has no documents. A failure inside the async call
        /// surfaces from Wait as an AggregateException, and the batch is then left in place.
        /// </summary>
        internal SolrResponse PostAddOrUpdates()
        {
            SolrResponse response = new SolrResponse();
            if (AddOrUpdateDocuments.Document.Count > 0)
            {
                Task<string> updatePostResponse = Task.Run(() => _solrCommunication.PostToSolrAsync(_collection, _solrUpdateXMLFormatter, "application/xml", SerializeAddOrUpdateXml(AddOrUpdateDocuments)));
                updatePostResponse.Wait();
                dynamic deserialized = serializer.Deserialize<object>(updatePostResponse.Result);
                response = SolrUtilities.BuildSolrResponse(deserialized);
                // The batch is reset once a reply has been parsed, even if that reply reports
                // failure.
                AddOrUpdateDocuments = new SolrAddUpdate();
            }
            return response;
        }

        /// <summary>
        /// Posts when either ids or queries are present. Both kinds go into one delete request.
        /// </summary>
        internal SolrResponse PostDeletes()
        {
            SolrResponse response = new SolrResponse();
            if (DeleteDocuments.Id.Count > 0 || DeleteDocuments.Query.Count > 0)
            {
                Task<string> deleteResponse = Task.Run(() => _solrCommunication.PostToSolrAsync(_collection, _solrDeleteXMLFormatter, "application/xml", SerializeSolrDeleteXml(DeleteDocuments)));
                deleteResponse.Wait();
                dynamic deserialized = serializer.Deserialize<object>(deleteResponse.Result);
                response = SolrUtilities.BuildSolrResponse(deserialized);
                DeleteDocuments = new SolrDelete();
            }
            return response;
        }
        public void GetSolrSchema()
        {
            // Fetches the field list of the collection's schema and parses the reply.
            Task<string> getSchemaResponse = Task.Run(() => _solrCommunication.GetFromSolrAsync(_collection, _listSchemaCommand));
            getSchemaResponse.Wait();
            dynamic deserialized = serializer.Deserialize<object>(getSchemaResponse.Result);
        }

        /// <summary>
        /// Push schema to the config set.
        /// </summary>
        /// <param name="mappings">
        /// The search mappings.
        /// If null or empty, no schema will be pushed.
        /// </param>
        public void PushSchemaForConfig(Dictionary<string, MetadataField> mappings)
        {
            if (mappings == null || !mappings.Any())
            {
                _logger.Warn(
                    "[PushSchemaForConfig] received an empty metadata mapping. Please check your metadata settings before indexing.");
                return;
            }

            List<string> currentFields = new List<string>();

            // Existing field names are read first, so fields already in the schema are not added a
            // second time.
            Task<string> getListSchemaResponse = Task.Run(() => _solrCommunication.GetFromSolrAsync(_collection, _listSchemaCommand));
            getListSchemaResponse.Wait();
            dynamic list_schema = serializer.Deserialize<object>(getListSchemaResponse.Result);
            SolrResponse listSchemaResponse = SolrUtilities.BuildSolrResponse(list_schema);
            if (!listSchemaResponse.Success) throw new Exception($"Failed to get schema for config {_collection}.");
            // A JSON array is object[] on .NET Framework, ArrayList on Mono.
            var rawFields = (list_schema["fields"] as IEnumerable)?.Cast<object>();
            if (rawFields != null)
            {
                foreach (object field in rawFields.ToList())
                {
                    // Entries that do not parse as a JSON object are ignored.
                    if (!(field is Dictionary<string, object> dict))
                        continue;
                    currentFields.Add(((Dictionary<string, object>)field)["name"]?.ToString());
                }
            }

            List<string> fieldDefinitions = new List<string>();
            // A mapping is skipped when ShouldSkipFieldCreation says so, or when its key matches
            // an existing field name exactly. The List.Contains check is case-sensitive.
            foreach (var definition in mappings)
            {
                if (ShouldSkipFieldCreation(definition.Value))
                    continue;

                if (currentFields.Contains(definition.Key))
                    continue;

                // Boolean properties are written with bool.ToString(), so they appear as True or
                // False. Term vectors and offsets are enabled only when the field is both
                // retrievable and searchable. For example, retrievable true and searchable false
                // gives stored True, indexed False, termVectors False.
                fieldDefinitions.Add(
                                     $"{{\"name\":\"{definition.Key}\", \"type\": \"{SolrUtilities.GetMappingType(definition.Value.Type)}\", \"stored\": {definition.Value.IsRetrievable}, \"indexed\": {definition.Value.IsSearchable},\"termVectors\": {definition.Value.IsRetrievable && definition.Value.IsSearchable},\"storeOffsetsWithPositions\": {definition.Value.IsRetrievable && definition.Value.IsSearchable}, \"multiValued\":{definition.Value.IsMultiValue}}}");
            }
            // When every mapping was skipped, this still posts an add-field command with an empty
            // array.
            var settings = "{\"add-field\":[" + string.Join(",", fieldDefinitions) + "]}";
            getListSchemaResponse = Task.Run(() => _solrCommunication.PostToSolrAsync(_collection, _schemaCommand, SolrUtilities.TextPlainContentType, settings));
            getListSchemaResponse.Wait();
            list_schema = serializer.Deserialize<object>(getListSchemaResponse.Result);
            listSchemaResponse = SolrUtilities.BuildSolrResponse(list_schema);
            // Both branches raise the same message, which includes Solr's raw reply.
            if (!listSchemaResponse.Success)
            {
                if (list_schema.ContainsKey("error"))
                {
                    throw new Exception($"Failed to set schema for config {_collection}. Exception: {getListSchemaResponse.Result}");
                }

                throw new Exception($"Failed to set schema for config {_collection}. Exception: {getListSchemaResponse.Result}");
            }
        }

        /// <summary>
        /// Ensure that the full text field for the given config set
        /// has the correct configuration for the provided collection.
        /// <para>No action will be done for manually configured config sets.</para>
        /// </summary>
        internal void EnsureFullTextFieldConfiguration()
        {
            // An empty config name is taken to mean the collection's configuration is not managed
            // by hand, so the full-text field is redefined. Any failure, including the one thrown
            // inside this block, is only logged as a warning and indexing continues.
            if (string.IsNullOrEmpty(_configName))
            {
                try
                {
                    Task<string> updateResponse = Task.Run(() => _solrCommunication.PostToSolrAsync(_collection, _schemaCommand, SolrUtilities.TextPlainContentType, _fullTextFieldCompleteDefinition));
                    updateResponse.Wait();
                    dynamic deserialized = serializer.Deserialize<object>(updateResponse.Result);
                    var buildResponse = SolrUtilities.BuildSolrResponse(deserialized);
                    if (!buildResponse.Success)
                        throw new Exception($"Cannot update '{SolrUtilities.FullMetadataTextFieldName}' field for collection collection using {_collection}. Exception: {updateResponse.Result}");
                }
                catch (Exception ex)
                {
                    //just log it
                    _logger.Warn("Failed to update full text field configuration. Hit highlighting in search engines might not work completely. Exception: {0}", ex);
                }
            }
            else
            {
                _logger.Debug("Manually setup configuration set '{0}' detected. No changes will be done to '{1}' field.", _configName, SolrUtilities.FullMetadataTextFieldName);
            }
        }

        /// <summary>
        /// A field is created only if it is active and used by at least one of refinable,
        /// retrievable, searchable or sortable. IsMultiValue alone does not count, so an active,
        /// multi-valued field with none of those four flags is skipped.
        /// </summary>
        internal bool ShouldSkipFieldCreation(MetadataField metadata)
        {
            //if property is inactive skip field creation
            if (!metadata.IsActive)
                return true;

            //if property is only active but not used by other function skip
            if (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable)
                return false;

            return true;
        }

        /// <summary>
        /// Sends the raw bytes to the extract handler and returns the parsed text. When Solr
        /// reports failure, the reply is logged and an empty string is returned instead of an
        /// exception.
        /// </summary>
        private string ExtractTextFromRawBinary(byte[] rawData)
        {
            Task<string> updateResponse = Task.Run(() => _solrCommunication.PostToSolrAsync(_collection, _solrExtractTextFormatter, rawData));
            updateResponse.Wait();
            dynamic deserialized = serializer.Deserialize<object>(updateResponse.Result);
            var buildResponse = SolrUtilities.BuildSolrResponse(deserialized);
            if (!buildResponse.Success)
            {
                _logger.Error("Failed to extract text from rawbinary. Exception: " + updateResponse.Result);
                return string.Empty;
            }

            return SolrUtilities.BuildExtractedText(deserialized);
        }

        /// <summary>
        /// Returns an empty string for an empty batch. Otherwise it produces indented XML with no
        /// XML declaration.
        /// </summary>
        internal static string SerializeAddOrUpdateXml(SolrAddUpdate addOrUpdate)
        {
            string retVal = string.Empty;
            if (addOrUpdate.Document.Count > 0)
            {
                // An empty namespace set keeps the serializer from adding xsi and xsd namespace
                // declarations to the root element.
                var ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
                var x = new System.Xml.Serialization.XmlSerializer(addOrUpdate.GetType());
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.Indent = true;
                xmlSettings.OmitXmlDeclaration = true;
                using (StringWriter textWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, xmlSettings))
                    {
                        x.Serialize(xmlWriter, addOrUpdate, ns);
                        retVal = textWriter.ToString();
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Follows the same steps as SerializeAddOrUpdateXml. The guard here accepts a batch with
        /// only ids, only queries, or both.
        /// </summary>
        internal static string SerializeSolrDeleteXml(SolrDelete solrDelete)
        {
            string retVal = string.Empty;
            if (solrDelete.Id.Count > 0 || solrDelete.Query.Count > 0)
            {
                var ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
                var x = new System.Xml.Serialization.XmlSerializer(solrDelete.GetType());
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.Indent = true;
                xmlSettings.OmitXmlDeclaration = true;
                using (StringWriter textWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, xmlSettings))
                    {
                        x.Serialize(xmlWriter, solrDelete, ns);
                        retVal = textWriter.ToString();
                    }
                }
            }
            return retVal;
        }
    }
}
