/*
 * Reads connection records through the data-access wrapper and turns them into XML with the
 * data-contract serializer. GetConnection looks up one connection by id, or else by title, and
 * returns it as a bare serialized document. When no single connection is found, it returns every
 * stored connection under one root, with type-name attributes on each child.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using RallaRen.ConnectivityEngine.PowerShell.Utility;

namespace RallaRen.ConnectivityEngine.PowerShell
{
    public class ConnectionManager
    {
        private static ILogger _logger;
        private DalWrapper _dalWrapper;


        public ConnectionManager()
        {
            Util.ConfigureLogger();
            _logger = LogManager.GetLogger(typeof(ConnectionManager));
            _dalWrapper = new DalWrapper();
        }

        /// <summary>
        /// Id wins over title, so GetConnection(5, "x") looks up only id 5. A call with neither
        /// argument, or a lookup with no match such as an unknown title, returns the full list
        /// rather than null or an error.
        /// </summary>
        public XDocument GetConnection(int id = 0, string title = "")
        {
            ConnectionItem connection = null;

            if (id != 0)
            {
                connection = _dalWrapper.GetConnection(id);
            }
            else if (!string.IsNullOrEmpty(title))
            {
                connection = _dalWrapper.GetConnectionByName(title);
            }

            if (connection != null)
            {
                XDocument returnDocument = new XDocument();
               
                // The XDocument writer fills the document as it is flushed and closed, so
                // returnDocument is complete only once this using block ends.
                using (XmlWriter writer = returnDocument.CreateWriter())
                {
                    DataContractSerializer serializer = new DataContractSerializer(connection.GetType());
                    serializer.WriteObject(writer, connection);
                }

                return returnDocument;
            }
            else
            {
                ICollection<ConnectionItem> connections = _dalWrapper.GetConnections();
                return CreateXmlFromObjects(connections);
            }

        }

        private static XDocument CreateXmlFromObjects(ICollection<ConnectionItem> connections)
        {
            XDocument xmlDoc = new XDocument(new XElement("ConnectorFrameworkConnections"));

            foreach (ConnectionItem connection in connections)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        DataContractSerializer serializer = new DataContractSerializer(connection.GetType());
                        serializer.WriteObject(stream, connection);

                        // WriteObject writes UTF-8 to the stream, so the bytes are decoded as
                        // UTF-8 and reparsed into an element that can be attached under the shared
                        // root.
                        XElement eToAdd = XElement.Parse(Encoding.UTF8.GetString(stream.ToArray()));
                        // The runtime type is recorded, which may be a subclass, under the same
                        // attribute names TemplateManager.Import reads to rebuild an object.
                        eToAdd.SetAttributeValue("FullClassName", connection.GetType().FullName);
                        eToAdd.SetAttributeValue("FullAssemblyName", connection.GetType().Assembly.FullName);
                        xmlDoc.Root.Add(eToAdd);
                    }
                }
            }
            return xmlDoc;
        }
    }
}
