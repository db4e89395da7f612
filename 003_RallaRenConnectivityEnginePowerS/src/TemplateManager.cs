/*
 * Moves configuration items between the database and portable XML templates. Export finds a
 * content or dataset item, loads the connection it points to, and serializes the pair, connection
 * first, under one root, tagging each element with its runtime class and assembly name. Import
 * reads those tags back, accepts only the supported item types, deserializes each element and
 * saves it. When the caller gives no connection id, content is saved against the connection saved
 * just before it, so the element order written by export is what links the pair on import.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace RallaRen.ConnectivityEngine.PowerShell
{
    public class TemplateManager
    {
        private static ILogger _logger;
        private DalWrapper _dalWrapper;
        /// <summary>
        /// Callback for progress and error messages; the cmdlets pass their WriteHost so the
        /// messages reach the console in colour.
        /// </summary>
        private Action<string,ConsoleColor> WriteTrace; 
        /// <summary>
        /// Id of the last connection or dataset connection saved by this instance, starting at 0;
        /// content and datasets imported without an explicit connection id are saved against it.
        /// </summary>
        private int _connectionId;

        public TemplateManager(Action<string,ConsoleColor> writeTrace)
        {
            Utility.Util.ConfigureLogger();
            _logger = LogManager.GetLogger(typeof(TemplateManager));
            _dalWrapper = new DalWrapper();
            WriteTrace = writeTrace;
        }


        /// <summary>
        /// Id is tried first, and the title only when Id is 0. A missing content item, or one whose
        /// ConnectionId has no stored connection, throws instead of returning a partial template.
        /// </summary>
        public XDocument ExportContent(int contentId, string contentTitle)
        {
            ContentItem content = null;

            if (contentId != 0)
            {
                content = _dalWrapper.GetContent(contentId);
            }
            else if (!string.IsNullOrEmpty(contentTitle))
            {
                content = _dalWrapper.GetContentByName(contentTitle);

            }

            if (content == null)
                throw new Exception(string.Format("Cannot find content with Id: {0} and name {1} in the database.", contentId, contentTitle));

            // The content holds only the connection's id, so the connection is loaded separately
            // and exported alongside it.
            ConnectionItem connection = _dalWrapper.GetConnection(content.ConnectionId);

            if (connection == null)
                throw new Exception(string.Format("Cannot find connection with Id: {0} for content with name {1} in the database.", content.ConnectionId, content.Title));

            return CreateXmlFromObjects(connection, content);
        }

        /// <summary>
        /// Same flow as ExportContent, for datasets: find the dataset by id or else by title, then
        /// load its dataset connection through DatasetConnectionId; either lookup failing throws.
        /// </summary>
        public XDocument ExportDataset(int id, string title)
        {

            DsContentItem dsContent = null;

            if (id != 0)
            {
                dsContent = _dalWrapper.GetDataset(id);
            }
            else if (!string.IsNullOrEmpty(title))
            {
                dsContent = _dalWrapper.GetDatasetByName(title);

            }


            if (dsContent == null)
                throw new Exception(string.Format("Cannot find dataset with Id: {0} and name {1} in the database.", id, title));

            DsConnectionItem dsConnection = _dalWrapper.GetDatasetConnection(dsContent.DatasetConnectionId);

            if (dsConnection == null)
                throw new Exception(string.Format("Cannot find dataset connection with Id: {0} for dataset with name {1} in the database.", dsContent.DatasetConnectionId, dsContent.Title));

            return CreateXmlFromObjects(dsConnection, dsContent);
        }

        /// <summary>
        /// Both items take the same path: serialize to a stream, decode it as UTF-8, reparse it as
        /// an element, stamp FullClassName and FullAssemblyName from the runtime type, and append
        /// it. The connection goes in before the content because Import handles children in
        /// document order and needs the connection's new id before the content is saved.
        /// </summary>
        private static XDocument CreateXmlFromObjects(ItemBase connection, ItemBase content)
        {
           XDocument returnDocument = new XDocument(new XElement("TemplateContent")); 
                //Serialize
            using (MemoryStream connectionStream = new MemoryStream())
            {
                DataContractSerializer connectionSerializer = new DataContractSerializer(connection.GetType());
                connectionSerializer.WriteObject(connectionStream, connection);

                XElement eConnectionToAdd = XElement.Parse(Encoding.UTF8.GetString(connectionStream.ToArray()));
                eConnectionToAdd.SetAttributeValue("FullClassName", connection.GetType().FullName);
                eConnectionToAdd.SetAttributeValue("FullAssemblyName", connection.GetType().Assembly.FullName);
                returnDocument.Root.Add(eConnectionToAdd);
            }

            using (MemoryStream contentStream = new MemoryStream())
            {
                DataContractSerializer contentSerializer = new DataContractSerializer(content.GetType());
                contentSerializer.WriteObject(contentStream, content);

                XElement eContentToAdd = XElement.Parse(Encoding.UTF8.GetString(contentStream.ToArray()));
                eContentToAdd.SetAttributeValue("FullClassName", content.GetType().FullName);
                eContentToAdd.SetAttributeValue("FullAssemblyName", content.GetType().Assembly.FullName);
                returnDocument.Root.Add(eContentToAdd);
            }

            return returnDocument;



        }
        internal bool Import(XDocument template, int connectionId, bool includeConnection, bool includeContent, bool includeMetadata)
        {
            bool success = false;

            if (template.Root == null)
                throw new Exception("Cannot parse nodes from Root node.");

            // Children are handled one at a time in document order. A child lacking either type
            // attribute is skipped without error and does not count toward success.
            foreach (XElement eRoot in template.Root.Elements())
            {
                if (eRoot.Attribute("FullAssemblyName") != null && eRoot.Attribute("FullClassName") != null)
                {
                    Type objectType = ExtractType(eRoot.Attribute("FullAssemblyName").Value,
                        eRoot.Attribute("FullClassName").Value);

                    var stream1 = new MemoryStream();
                    // Save writes the element as a standalone XML document, which ReadObject can
                    // read. Position is reset because Save leaves the stream at its end.
                    eRoot.Save(stream1);
                    stream1.Position = 0;

                    DataContractSerializer deserializer = new DataContractSerializer(objectType);

                    object deserializedObject = deserializer.ReadObject(stream1);
                    stream1.Close();

                    UpdateConfiguration(deserializedObject, connectionId, includeConnection, includeContent, includeMetadata);
                    // This turns true as soon as one element deserializes, whether or not
                    // UpdateConfiguration managed to save it.
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Casts the object against each item type in turn and saves the first match whose include
        /// flag is set; an object with a cleared flag or no matching type is skipped silently.
        /// Every save error is caught here and reported through WriteTrace in red, so one failed
        /// item does not stop the rest of the template.
        /// </summary>
        private void UpdateConfiguration(object objectToCreate, int connectionId, bool includeConnection, bool includeContent, bool includeMetadata)
        {
            ConnectionItem cItem = objectToCreate as ConnectionItem;

            if (cItem != null && includeConnection)
            {
                try
                {
                    _dalWrapper.SaveConnection(cItem);
                    // The id is kept after the save so that later content in the same template can
                    // be linked to this connection; if the save throws, _connectionId keeps its
                    // previous value.
                    _connectionId = cItem.Id;
                        WriteTrace.Invoke("Connection item added to configuration. ",ConsoleColor.Green);
                }
                catch (Exception e)
                {
                    // A duplicate title is recognised only by this text in the exception message;
                    // any other failure prints the whole exception.
                    if(e.Message.Contains("Unique constraint violation"))
                        WriteTrace.Invoke("Connection item cannot be saved. Another connection with  the same title already exists in configuration. If you need to import this connection, please update its title and repeat the command. ",ConsoleColor.Red); 
                    else
                        WriteTrace.Invoke("Connection item cannot be saved. Exception: " + e,ConsoleColor.Red);
                }
            }
            else
            {
                ContentItem contentItem = objectToCreate as ContentItem;

                if (contentItem != null && includeContent)
                {
                    // An explicit id from the caller wins. For example, with connectionId 0 and a
                    // connection saved earlier in this template as id 12, the content is saved
                    // against 12; with no earlier save, it is saved against 0.
                    if (connectionId == 0)
                    {
                        connectionId = _connectionId;
                    }

                    try
                    {
                        _dalWrapper.SaveContent(contentItem, connectionId);
                        WriteTrace.Invoke("Content item added to configuration. ", ConsoleColor.Green);
                    }
                    catch (Exception e)
                    {
                        if (e.Message.Contains("Unique constraint violation"))
                            WriteTrace.Invoke("Content item cannot be saved. Another Content with  the same title already exists in configuration. If you need to import this content, please update its title and repeat the command. ", ConsoleColor.Red);
                        else
                            WriteTrace.Invoke("Content item cannot be saved. Exception: " + e, ConsoleColor.Red);
                    }


                }
                else
                {
                    DsContentItem dsContentItem = objectToCreate as DsContentItem;
                    if (dsContentItem != null && includeContent)
                    {
                        // Same fallback as for content: 0 means use the id of the last connection
                        // or dataset connection saved by this instance.
                        if (connectionId == 0)
                        {
                            connectionId = _connectionId;
                        }

                        try
                        {
                            _dalWrapper.SaveDataset(dsContentItem,connectionId);
                            WriteTrace.Invoke("Dataset item added to configuration. ", ConsoleColor.Green);
                        }
                        catch (Exception e)
                        {
                            if (e.Message.Contains("Unique constraint violation"))
                                WriteTrace.Invoke("Dataset item cannot be saved. Another dataset with  the same title already exists in configuration. If you need to import this dataset, please update its title and repeat the command. ", ConsoleColor.Red);
                            else
                                WriteTrace.Invoke("Dataset item cannot be saved. Exception: " + e, ConsoleColor.Red);
                        }
                    }
                    else
                    {
                        DsConnectionItem dsConnection = objectToCreate as DsConnectionItem;
                        if (dsConnection != null && includeConnection)
                        {
                            try
                            {
                                _dalWrapper.SaveDatasetConnection(dsConnection);
                                // Dataset connections share _connectionId with ordinary
                                // connections, so a dataset that follows picks up this id.
                                _connectionId = dsConnection.Id;
                                WriteTrace.Invoke("Dataset connection item added to configuration. ", ConsoleColor.Green);
                            }
                            catch (Exception e)
                            {
                                if (e.Message.Contains("Unique constraint violation"))
                                    WriteTrace.Invoke("Dataset connection item cannot be saved. Another dataset connection with  the same title already exists in configuration. If you need to import this dataset connection, please update its title and repeat the command. ", ConsoleColor.Red);
                                else
                                    WriteTrace.Invoke("Dataset connection item cannot be saved. Exception: " + e, ConsoleColor.Red);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the assembly by its stored full name and resolves the class inside it; GetType
        /// with throwOnError true throws when the class is missing rather than returning null. The
        /// type must pass IsTemplateItemType before it is returned, so the serializer in Import is
        /// only ever built for a supported item type.
        /// </summary>
        private Type ExtractType(string assemblyFullPath, string fullClassName)
        {
            Assembly assembly = Assembly.Load(assemblyFullPath);

            if (assembly == null)
                throw new ApplicationException(string.Concat("Unable to load assembly ", assemblyFullPath));

            Type type = assembly.GetType(fullClassName, true);

            if (!IsTemplateItemType(type))
                throw new ApplicationException(string.Concat("Type ", fullClassName, " is not a supported template item type."));

            return type;
        }

        /// <summary>
        /// Accepts the four item types and any type derived from them; anything else named in a
        /// template is rejected.
        /// </summary>
        private static bool IsTemplateItemType(Type type)
        {
            return typeof(ConnectionItem).IsAssignableFrom(type)
                || typeof(ContentItem).IsAssignableFrom(type)
                || typeof(DsContentItem).IsAssignableFrom(type)
                || typeof(DsConnectionItem).IsAssignableFrom(type);
        }
    }
}
