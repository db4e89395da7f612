using System;
using System.Collections.Generic;

namespace RallaRen.KendraIndexCommon.Model
{
    /// <summary>
    /// A Kendra Document. Controls the way the Document is added to the index.
    /// </summary>
    [Serializable]
    public class KendraDocument
    {
        /// <summary>
        /// Both lists start empty so that code can append without null checks. The document's text
        /// stays null until set.
        /// </summary>
        public KendraDocument()
        {
            Fields = new List<KendraField>();
            ACLS = new List<ACL>();
        }

        /// <summary>
        /// Action to Take for the Document
        /// </summary>
        public KendraAction Action { get; set; }

        /// <summary>
        /// The list of ACLS to apply to the Document.
        /// Default no ACLS are used
        /// Note its possible that Divided ACLS will be use and this list is linked to the query where
        /// the values are used in OR context.
        /// </summary>
        public List<ACL> ACLS { get; set; }

        /// <summary>
        /// The Id for the document
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// The Document Title
        /// </summary>
        public string DocumentTitle { get; set; }

        /// <summary>
        /// Full Text Properties that are added to the text to form the document.
        /// </summary>
        public string FullTextProperties { get; set; }

        /// <summary>
        /// Extension type 'html', 'xlsx', 'docx', 'doc', 'pptx', 'ppt'
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// The body of the document
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The Fields/Attributes/Metadata of the Document
        /// </summary>
        public List<KendraField> Fields { get; set; }
    }

}
