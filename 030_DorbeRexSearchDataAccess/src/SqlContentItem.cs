/*
 * A content item for SQL sources. The constructor sets ContentType to the SQL_CONTENT text. The
 * members hold the enumeration, item and access-rule queries, their column lists, and the metadata
 * generation query and script.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public class SqlContentItem : ContentItem
    {
        /// <summary>
        /// An instance field, not a property, that lists five of the six option texts; "File
        /// (database text)" is left out.
        /// </summary>
        public List<string> UnstructuredDataOptions = new List<string>() {
            COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS.CHOICE_NONE_METADATAONLY_,
            COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS.CHOICE_TEXT_DATABASECOLUMNS_,
            COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS.CHOICE_FILE_NETWORKSHARE_,
            COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS.CHOICE_FILE_DATABASEBLOB_,
            COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS.CHOICE_FILE_CREATEZIP_
        };

        public SqlContentItem()
        {
            ContentType = SQL_CONTENT;
        }

        /// <summary>
        /// Defines the content collection.
        /// </summary>
        public string ItemEnumerationSQL { get; set; }

        /// <summary>
        /// Defines the method the plugin uses to obtain a collection of out the tuples.
        /// </summary>
        public string ItemSQL { get; set; }
        public string GrantUserAccessSQL { get; set; }
        public string DenyUserAccessSQL { get; set; }
        public string GrantGroupAccessSQL { get; set; }
        public string DenyGroupAccessSQL { get; set; }

        /// <summary>
        /// The constructor does not create the column lists, so both are null on a new item.
        /// </summary>
        public List<string> ItemSQLColumns { get; set; }
        public List<string> ItemEnumerationSQLColumns { get; set; }
        public string AlternateDataReplacement { get; set; }
        public string AdditionalChangesQuery { get; set; }
        public string MetadataGenerationQuery { get; set; }
        public string MetadataGenerationScript { get; set; }

        /// <summary>
        /// A static field rather than a constant, so it can be reassigned; each constructor call
        /// copies whatever value it holds at that moment.
        /// </summary>
        public static string SQL_CONTENT = "Sql Content";
    }
}
