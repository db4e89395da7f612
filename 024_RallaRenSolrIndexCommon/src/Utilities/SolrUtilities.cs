/*
 * Turns parsed Solr JSON replies into SolrResponse objects and extracted text, formats dates for
 * Solr, and maps data type names to Solr field types. BuildSolrResponse and BuildExtractedText
 * both probe the reply with DynamicHasProperty before reading it, so they accept dictionary-shaped
 * objects or objects with real properties.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using RallaRen.SolrIndexCommon.Model;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Collections;
using System.Dynamic;

namespace RallaRen.SolrIndexCommon.Utilities
{
    public static class SolrUtilities
    {
        public static SolrResponse BuildSolrResponse(dynamic jsonObject)
        {
            SolrResponse solrResponse = new SolrResponse();

            // A reply without responseHeader counts as a failure with status 1, since no real
            // status can be read.
            if (!DynamicHasProperty(jsonObject, "responseHeader"))
            {
                solrResponse.Status = 1;
                solrResponse.Success = false;
            }
            else
            {
                var hasFailure = DynamicHasProperty(jsonObject, "failure");

                // A failure or error key marks the reply failed and the status still comes from
                // the header. The casts throw unless the header is a Dictionary<string, object>
                // and its status an int.
                if (hasFailure || DynamicHasProperty(jsonObject, "error"))
                {
                    Dictionary<string, object> responseHeader = (Dictionary<string, object>)jsonObject["responseHeader"];
                    solrResponse.Status = (int)responseHeader["status"];
                    solrResponse.Success = false;

                    // The error message is read from error.msg only when an error key exists, so a
                    // failure-only reply leaves ErrorMessage unset.
                    if (DynamicHasProperty(jsonObject, "error"))
                    {
                        Dictionary<string, object> error = (Dictionary<string, object>)jsonObject["error"];

                        solrResponse.ErrorMessage = (string)error["msg"];
                    }
                }
                else
                {
                    Dictionary<string, object> responseHeader = (Dictionary<string, object>)jsonObject["responseHeader"];
                    solrResponse.Status = (int)responseHeader["status"];
                    // QTime is read only on success.
                    solrResponse.EllapsedMilliseconds = (int)responseHeader["QTime"];
                    solrResponse.Success = true;
                }
            }

            return solrResponse;
        }

        public static string BuildExtractedText(dynamic jsonObject)
        {
            // Returns the value under the empty-string key if the reply has one, else an empty
            // string.
            if ( DynamicHasProperty(jsonObject,"") )
            {
                return (string)jsonObject[""];
            }

            return string.Empty;
        }

        public static bool DynamicHasProperty(dynamic obj, string name)
        {
            Type objType = obj.GetType();

            // Dictionary instances and ExpandoObject are checked by key, so keys in parsed JSON
            // count as properties. Any other object is checked for a public property of that name
            // through reflection.
            if ((objType.IsGenericType && objType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) ||
                objType == typeof(System.Dynamic.ExpandoObject))
            {
                return ((IDictionary<string, object>)obj).ContainsKey(name);
            }

            return objType.GetProperty(name) != null;
        }

        public static readonly string FullMetadataTextFieldName = "_text_";

        public static readonly string AnalyzedFieldType = "text_general";

        public static readonly string AnalyzedFieldSuffix = "_analyzed";

        public static string SolrDateFormat(DateTime dateTime)
        {
            // The Z is a quoted literal, so the time is written as given with no conversion.
            return dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }

        public static string SolrDateFormat(string dateTime)
        {
            // DateTime.Parse follows the current culture and throws FormatException on unreadable
            // text.
            DateTime dt = DateTime.Parse(dateTime);
            return dt.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }

        public static readonly string TextPlainContentType = "text/plain";

        public static string GetMappingType(string dataType)
        {
            // Unknown names and Text both become string. text_general passes through unchanged.
            switch (dataType)
            {
                case "text_general":
                    return "text_general";
                case "Text":
                    return "string";
                case "Boolean":
                    return "boolean";
                case "DateTime":
                    return "pdate";
                case "Integer":
                    return "pint";
                case "Number":
                    return "pdouble";
                default:
                    return "string";
            }
        }
    }
}
