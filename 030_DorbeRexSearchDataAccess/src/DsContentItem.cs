/*
 * Settings for a dataset content source: template, script library, connection, filters, caching
 * and default flags for the properties it produces. Parameters and RequiredParameters are two
 * views of the same list of parameter names.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public class DsContentItem : ItemBase
    {
        /// <summary>
        /// Both cache settings default to 5 when not assigned.
        /// </summary>
        public int CacheCapacity { get; set; } = 5;

        public int CacheTimeout { get; set; } = 5;

        public DsContentItem()
        {
            // An empty array keeps the RequiredParameters getter working, because string.Join
            // throws on a null array.
            Parameters = new string[0];
        }

        public string CustomText1 { get; set; }

        public string TemplateCode { get; set; }

        public string CustomText3 { get; set; }

        public string CustomText4 { get; set; }

        public string RequiredParameters
        {
            get { return string.Join(",", Parameters); }
            // Splits on commas and drops empty entries, but does not trim. "a,,b" becomes [a, b]
            // and reads back as "a,b", while "a, b" keeps " b". Null gives an empty array.
            set { Parameters = (value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public List<string> AvailableColumns { get; set; }

        public string Title { get; set; }

        public string ScriptLibrary { get; set; }

        public bool EnableCaching { get; set; }

        public int DatasetConnectionId { get; set; }

        public string DatasetConnectionTitle { get; set; }

        public string DSContentParamsXML { get; set; }

        public string WSCustomFilterValue { get; set; }

        public string SharePointListName { get; set; }

        public string SPWhereClause { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime ModifiedAt { get; set; }

        public string Type { get; set; }

        public string PropertyPrefix { get; set; }

        public bool DefaultIsActive { get; set; }

        public bool DefaultIsRefinable { get; set; }

        public bool DefaultIsRetrievable { get; set; }

        public bool DefaultIsSearchable { get; set; }

        public bool DefaultIsFullTextIndex { get; set; }

        public bool DefaultIsExactMatch { get; set; }

        public bool DefaultIsSortable { get; set; }

        public string[] Parameters { get; set; }
    }
}
