/*
 * Rewrites the XML text stored on a WsConnectionItem so its element names use the Pascal-case
 * spellings in a fixed table. GetWSDataStoreValue supplies that table as a callback to
 * ReplaceElementNames, which parses the text, renames each element through the callback and writes
 * it back out.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public static class CompatibilityExtensions
    {
        public static string GetWSDataStoreValue(this WsConnectionItem connectionItem)
        {
            if (connectionItem.WSDataStoreValue == null || connectionItem.WSDataStoreValue == null)
                return "";

            // Keys are matched case-sensitively: "datastores" becomes "DataStores", while
            // "DataStores" itself or an unlisted name such as "item" passes through unchanged.
            var mapping = new Dictionary<string, string>
                {
                    {"datastores", "DataStores"},
                    {"error", "Error"},
                    {"errorMsg", "ErrorMsg"},
                    {"traceInfo", "TraceInfo"},
                    {"name", "Name"},
                    {"desc", "Desc"},
                    {"owner", "Owner"},
                    {"id", "Id"},
                    {"server", "Server"},
                    {"templateid", "TemplateId"},
                    {"templatedesc", "TemplateDesc"},
                    {"defaultviewname", "DefaultViewName"},
                    {"defaultviewid", "DefaultViewId"},
                    {"alert", "Alert"}
                };
            return connectionItem.WSDataStoreValue.ReplaceElementNames(name =>
            {
                string newName;
                // On a miss TryGetValue leaves newName null, so the ?? keeps the original name.
                mapping.TryGetValue(name, out newName);
                return newName ?? name;
            });
        }

        /// <summary>
        /// Renames every element of the XML text (local names, namespaces kept) by the given function.
        /// </summary>
        public static string ReplaceElementNames(this string xml, System.Func<string, string> rename)
        {
            // Parse throws an XmlException on malformed text; the document's descendants include
            // the root element, so it is renamed too.
            var document = System.Xml.Linq.XDocument.Parse(xml);
            foreach (var element in document.Descendants())
                element.Name = element.Name.Namespace + rename(element.Name.LocalName);
            // DisableFormatting writes the result without indentation or added line breaks.
            return document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
    }
}
