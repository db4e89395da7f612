/*
 * Models Solr's XML update messages for XmlSerializer: an add element holding doc elements of
 * named field values, and a delete element listing ids and queries, plus plain records for Solr
 * responses and post results. Constructors create every list, so entries can be added without a
 * null check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RallaRen.SolrIndexCommon.Model
{
    [XmlRoot(ElementName = "field")]
    public class SolrField
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Serialized as the field's update attribute; when left null, XmlSerializer omits the
        /// attribute.
        /// </summary>
        [XmlAttribute(AttributeName = "update")]
        public string Update { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "doc")]
    public class SolrDocument
    {
        public SolrDocument()
        {
            Field = new List<SolrField>();
        }

        /// <summary>
        /// XmlElement on a list emits each entry as a repeated field element directly inside doc,
        /// with no wrapper element.
        /// </summary>
        [XmlElement(ElementName = "field")]
        public List<SolrField> Field { get; set; }
    }

    [XmlRoot(ElementName = "add")]
    public class SolrAddUpdate
    {
        public SolrAddUpdate()
        {
            Document = new List<SolrDocument>();
        }

        [XmlElement(ElementName = "doc")]
        public List<SolrDocument> Document { get; set; }
    }

    [XmlRoot(ElementName = "delete")]
    public class SolrDelete
    {
        public SolrDelete()
        {
            Id = new List<string>();
            Query = new List<string>();
        }

        [XmlElement(ElementName = "id")]
        public List<string> Id { get; set; }

        [XmlElement(ElementName = "query")]
        public List<string> Query { get; set; }
    }

    public class SolrResponse
    {
        public SolrResponse()
        {
            // Starts as successful; only a later assignment marks a failure.
            Success = true;
        }

        public int Status { get; set; }

        public int EllapsedMilliseconds { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class PostStatus
    {
        public PostStatus()
        {
            Id = new List<string>();
        }

        public List<string> Id { get; set; }

        public bool Success { get; set; }

        public long TotalEllapsedTime { get; set; }

        public long SolrPostEllapsedTime { get; set; }

        public long SolrExtractionTime { get; set; }

        public string Message { get; set; }
    }
}
