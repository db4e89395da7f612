using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// XML (XmlSerializer) text of stored objects such as discovery data and crawl item state.
    /// </summary>
    public static class SerializationHelpers
    {
        public static string Serialize(object obj)
        {
            return Serialize(obj, obj.GetType());
        }

        public static string Serialize<T>(T obj)
        {
            return Serialize(obj, typeof(T));
        }

        public static object Deserialize(string xml, Type type)
        {
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { XmlResolver = null }))
                return new XmlSerializer(type).Deserialize(reader);
        }

        public static T Deserialize<T>(this string xml)
        {
            return (T)Deserialize(xml, typeof(T));
        }

        private static string Serialize(object obj, Type type)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}
