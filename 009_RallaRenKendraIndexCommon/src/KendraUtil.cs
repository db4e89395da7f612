using Amazon;
using Amazon.Kendra;
using RallaRen.KendraIndexCommon.Model;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RallaRen.KendraIndexCommon
{
    /// <summary>
    /// Utility Methods
    /// </summary>
    public static class KendraUtil
    {
        //Valid Client Names. alphanumeric and -_
        private static Regex regEx = new Regex(@"[a-zA-Z0-9_][a-zA-Z0-9_-]*");

        //Valid Metadata Data Types
        private static HashSet<string> validTypes = new HashSet<string>() { "Text", "Integer", "Long", "DateTime" };

        //Valid Metadata MultiValue Types
        private static HashSet<string> validMultiValueTypes = new HashSet<string>() { "Text" };

        //The Max String Length
        private static int _maxStringLength = 2048;
        public static int MaxStringLength
        {
            get
            {
                return _maxStringLength;
            }
        }

        //The Max Multi Values
        private static int _maxMultiValues = 10;
        public static int MaxMultiValues
        {
            get
            {
                return _maxMultiValues;
            }
        }

        /// <summary>
        /// Valid Property Name.
        /// Note: Characters like ".-_" need to be handled different.
        /// Eventaully as schema is retrieved (metadata.json) replace them.  Can not use in properties but using
        /// script we can clean them.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsValidName(string name)
        {
            // Match finds only the first run of allowed characters, so the name is valid only when
            // that run is the whole string. Names with a dot or space, or a leading hyphen, fail.
            // An empty name also passes, since an empty match equals it.
            return regEx.Match(name).Value == name;
        }

        /// <summary>
        /// Valid Data Type
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static bool IsValidDataType(string dataType)
        {
            return validTypes.Contains(dataType);
        }
        
        /// <summary>
        /// Validate a Metadata Type
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="isRetrievable"></param>
        /// <param name="isRefinable"></param>
        /// <param name="isSearchable"></param>
        /// <param name="isSortable"></param>
        /// <param name="isMultiValue"></param>
        /// <returns></returns>
        public static string ValidateMetaDataType(string name
                                                , string dataType
                                                , bool isRetrievable
                                                , bool isRefinable
                                                , bool isSearchable
                                                , bool isSortable
                                                , bool isMultiValue)
        {
            StringBuilder errorMessage = new StringBuilder();

            // Errors are collected rather than returned early, so a caller gets every problem with
            // the property at once. An empty string means the type is valid.
            if (!IsValidDataType(dataType))
                errorMessage.AppendLine($"Property: {name} Type:{dataType} is not a Valid Type. Valid Types: Text, Date, Integer");

            // Only Text may be multi-valued.
            if (isMultiValue && !validMultiValueTypes.Contains(dataType))
                errorMessage.AppendLine($"Property: {name} Type:{dataType} can not be Multi-Valued");

            switch (dataType)
            {
                case "Text":
                    // Both flags are always evaluated here, with the same result as &&.
                    if (isMultiValue & isSortable)
                        errorMessage.AppendLine($"Property: {name} Type:{dataType} MultiValue can not be Sortable");
                    break;
                case "Long":
                // "Date" is not one of the valid types, so a "Date" property has already got a
                // type error above.
                case "Date":
                    if (isSearchable)
                        errorMessage.AppendLine($"Property: {name} Type:{dataType} can not be Searchable");
                    break;
            }

            return errorMessage.ToString();
        }

        /// <summary>
        /// Make sure that a string value is at a valid length
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ValidateStringValue(string value)
        {
            // The value is cut to at most 2048 characters, counted as UTF-16 code units, not
            // bytes. A null value throws.
            if (value.Length > _maxStringLength)
                return value.Substring(0, _maxStringLength);
            else
                return value;
        }

        /// <summary>
        /// Make sure that the Multivalue List is within the constraints of being a valid count
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static List<string> ValidateStringValues(List<string> values)
        {
            // Extra values past the first 10 are dropped, not rejected. When the list is already
            // short enough, the same list instance is returned, not a copy.
            if (values.Count > _maxMultiValues)
                return values.Take(_maxMultiValues).ToList();
            else
                return values;
        }

        /// <summary>
        /// Return the RegionEndPoint given an AWS System Name
        /// </summary>
        /// <param name="regionSystemName"></param>
        /// <returns></returns>
        public static RegionEndpoint GetAWSRegion(string regionSystemName)
        {
            // The name is matched against the SDK's known regions, ignoring case. An unknown name
            // gives null, not an exception.
            return RegionEndpoint.EnumerableAllRegions
                    .Where(q => q.SystemName.Equals(
                                                     regionSystemName,
                                                     StringComparison.OrdinalIgnoreCase
                                                   )
                          )  
                    .FirstOrDefault();
        }

        /// <summary>
        /// Generate the Document Binary
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="_maxTextBuffer"></param>
        /// <param name="_logger"></param>
        /// <returns></returns>
        public static MemoryStream GenerateDocumentBinary(KendraDocument doc
                                                        , int _maxTextBuffer
                                                        , ILogger _logger) 
        {
            byte[] bytes = new byte[0];

            // When both Text and FullTextProperties are null or empty, an empty stream is
            // returned.
            if (!string.IsNullOrEmpty(doc.Text) || !string.IsNullOrEmpty(doc.FullTextProperties))
            {
                byte[] docBinary = Encoding.UTF8.GetBytes(doc.Text ?? "");

                // A single space separates the body text from the full text properties, and that
                // space counts toward the byte limit.
                byte[] fullText = Encoding.UTF8.GetBytes(!string.IsNullOrEmpty(doc.FullTextProperties) ? " " + doc.FullTextProperties : "");

                // The limit is in UTF-8 bytes. Cutting at a byte count can split a multi-byte
                // character.
                if ((docBinary.Length + fullText.Length) > _maxTextBuffer)
                {
                    //Should never happend because it should be truncated when Added To KendraIndex
                    _logger.Warn("[{0}]Document Text Combined with Full Text Properties is to large and will be Truncated: {1}", "[AddUpdateDocument]", doc.DocumentId);

                    if (docBinary.Length > _maxTextBuffer)
                    {
                        _logger.Warn("[{0}]Document Text is to large and will be Truncated: {1}", "[AddUpdateDocument]", doc.DocumentId);
                        // Keeps only the first bytes of the body.
                        docBinary = docBinary.Take(_maxTextBuffer).ToArray();
                    }

                    if (fullText.Length > _maxTextBuffer)
                    {
                        _logger.Warn("[{0}]Full Text Properties is to large and will be Truncated: {1}", "[AddUpdateDocument]", doc.DocumentId);
                        // The full text properties may themselves fill the whole buffer, and then
                        // no body text is left.
                        fullText = fullText.Take(_maxTextBuffer).ToArray();
                    }

                    // When over the limit, the output is always exactly _maxTextBuffer bytes long,
                    // with the body first and the full text properties last.
                    bytes = new byte[ ( _maxTextBuffer - fullText.Length ) + fullText.Length];

                    // The body is cut to make room for the full text properties, which take
                    // priority. For example, with a limit of 100, a body of 90 and full text of 30
                    // give 70 body bytes plus 30 full text bytes.
                    Buffer.BlockCopy( docBinary.Take( _maxTextBuffer - fullText.Length).ToArray()
                                    , 0
                                    , bytes
                                    , 0
                                    , (_maxTextBuffer - fullText.Length));
                    Buffer.BlockCopy( fullText
                                    , 0
                                    , bytes
                                    , (_maxTextBuffer - fullText.Length)
                                    , fullText.Length);
                }
                else
                {
                    // Under the limit, the body is followed directly by the full text bytes, which
                    // include the leading space.
                    bytes = new byte[docBinary.Length + fullText.Length];
                    Buffer.BlockCopy(docBinary, 0, bytes, 0, docBinary.Length);
                    Buffer.BlockCopy(fullText, 0, bytes, docBinary.Length, fullText.Length);

                }
            }

            MemoryStream ms = new MemoryStream(bytes);

            return ms;
        }

    }
}
