/*
 * Collects the result of a test-bench run as one object tree: generic name/value information,
 * folders and items, and run-level errors, warnings and diagnostic text. Nested classes shape the
 * parts: a Folder lists its child folders and items by id, and an Item carries properties,
 * permission properties, extracted name/value pairs, content, timings, chunk sub-items and an
 * optional permission check result. The top-level lists and each Folder's lists are created in
 * constructors behind private setters, so callers add to them but cannot swap them out.
 */
using System.Collections.Generic;
using DorbeRex.Toolkit.Common;

namespace RallaRen.Search.WebApp.Models
{
    public class TestBenchOutput
    {
        /// <summary>
        /// Setters are private, so a pair is fixed once constructed.
        /// </summary>
        public class NameValuePair
        {
            public NameValuePair(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }
            public string Value { get; private set; }
        }

        public class Item
        {
            /// <summary>
            /// Every list, Content and Trace start non-null so writers can append without checks;
            /// Id, Title and PermissionValidationResult stay null until assigned.
            /// </summary>
            public Item()
            {
                Properties = new List<Property>();
                PermissionProperties = new List<Property>();
                ContentExtractedProperties = new List<NameValuePair>();
                Content = new Content();
                Trace = "";
                // Chunks nests further Item objects, so each chunk carries its own properties,
                // content and errors; ChunkCount is a separate number and is not computed from
                // this list.
                Chunks = new List<Item>();
                Errors = new List<string>();
                Warnings = new List<string>();
            }

            public int Index { get; set; }

            public CrawlItemId Id { get; set; }
            public string Title { get; set; }

            /// <summary>
            /// Unlike Errors and Warnings, these lists and Content have public setters and can be
            /// replaced, including with null.
            /// </summary>
            public List<Property> Properties { get; set; }
            public List<Property> PermissionProperties { get; set; }
            public List<NameValuePair> ContentExtractedProperties { get; set; }
            public Content Content { get; set; }
            public string Trace { get; set; }

            //Diagnostic information
            public long ItemProcessingTime { get; set; }
            public long TextExtractionTime { get; set; }
            public long ExternalProcessingTime { get; set; }
            public bool Deleted { get; set; }
            public List<Item> Chunks { get; set; }
            public int ChunkCount { get; set; }
            public PermissionValidationResult PermissionValidationResult { get; set; }

            /// <summary>
            /// Collection of error messages if something goes wrong.
            /// </summary>
            public List<string> Errors { get; private set; }

            /// <summary>
            /// Collection of warning messages if something goes wrong.
            /// </summary>
            public List<string> Warnings { get; private set; }

        }

        public class Folder
        {
            /// <summary>
            /// Creates the id lists and message lists; Url and Trace stay null until assigned.
            /// </summary>
            public Folder()
            {
                Items = new List<CrawlItemId>();
                Folders = new List<CrawlItemId>();
                Errors = new List<string>();
                Warnings = new List<string>();
            }

            public int Index { get; set; }

            public CrawlItemId Id { get; set; }
            public string Url { get; set; }

            /// <summary>
            /// True when Id is null, because each ?. then yields null, or when all four id parts
            /// are empty; for example, an Id with only FolderId "f1" is not a root.
            /// </summary>
            public bool IsRoot => string.IsNullOrEmpty(Id?.Id) && string.IsNullOrEmpty(Id?.SubId) && string.IsNullOrEmpty(Id?.FolderId) && string.IsNullOrEmpty(Id?.FolderSubId);

            public string Trace { get; set; }
            /// <summary>
            /// Children are CrawlItemId values, not nested Folder or Item objects.
            /// </summary>
            public List<CrawlItemId> Folders { get; private set; }
            public List<CrawlItemId> Items { get; private set; }

            /// <summary>
            /// Collection of error messages if something goes wrong.
            /// </summary>
            public List<string> Errors { get; private set; }

            /// <summary>
            /// Collection of warning messages if something goes wrong.
            /// </summary>
            public List<string> Warnings { get; private set; }
        }

        public class Property
        {
            public int Index { get; set; }

            public string Name { get; set; }
            public string Mode { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }
            public bool Truncated { get; set; }

            public string GrantedPrincipals { get; set; }
            public string DeniedPrincipals { get; set; }
        }

        public class Content
        {
            /// <summary>
            /// Length is a separate value and is not derived from Text.
            /// </summary>
            public int Length { get; set; }
            public string Text { get; set; }
            public bool Truncated { get; set; }
            public string TempFilePath { get; set; }
        }

        public class PermissionValidationResult
        {
            public bool HasAccess { get; set; }
            public string TargetDirectoryUser { get; set; }
            public string SourceSystemUser { get; set; }
            public string Info { get; set; }
            public string Error { get; set; }
        }


        /// <summary>
        /// All five lists are created here, so these getters never return null; ProcessingServer
        /// and TargetDiagnosticInformation stay null until set.
        /// </summary>
        public TestBenchOutput()
        {
            GenericInformation = new List<NameValuePair>();
            Folders = new List<Folder>();
            Items = new List<Item>();
            Errors = new List<string>();
            Warnings = new List<string>();
        }

        public List<NameValuePair> GenericInformation { get; private set; }
        public List<Folder> Folders { get; private set; }
        public List<Item> Items { get; private set; }
        public string ProcessingServer { get; set; }

        /// <summary>
        /// Collection of error messages if something goes wrong.
        /// </summary>
        public List<string> Errors { get; private set; }
        
        /// <summary>
        /// Collection of warning messages if something goes wrong.
        /// </summary>
        public List<string> Warnings { get; private set; }

        /// <summary>
        /// Extra information available for troubleshooting specific item level errors.
        /// </summary>
        public string TargetDiagnosticInformation { get; set; }
    }
}
