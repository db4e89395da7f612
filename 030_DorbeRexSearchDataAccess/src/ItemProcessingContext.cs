/*
 * Collects per-thread results for the item being processed: warnings, errors, the source asking
 * for a recrawl, a cancellation token, expanded groups and unmapped content properties. Every
 * field is ThreadStatic, so each thread has its own copy that starts at default values. Reset
 * prepares a thread for the next item, and the Add methods append Message records; the Recrawl
 * variants also set RecrawlReason. Values set on one thread are not seen on another, including
 * after an await resumes on a different thread.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public static class ItemProcessingContext
    {
        [ThreadStatic]
        public static Source RecrawlReason;

        [ThreadStatic]
        public static List<Message> Warnings;

        [ThreadStatic]
        public static List<Message> Errors;

        [ThreadStatic]
        public static System.Threading.CancellationToken CancellationToken;

        [ThreadStatic]
        public static string[] ExpandedGroups;

        [ThreadStatic]
        public static Dictionary<string, string> UnmappedContentProperties;

        /// <summary>
        /// Call this before each item, because a pooled thread otherwise keeps the previous item's
        /// values. CancellationToken is not touched here, so it keeps whatever was last assigned on
        /// this thread.
        /// </summary>
        public static void Reset()
        {
            RecrawlReason = Source.None;
            Warnings = new List<Message>();
            Errors = new List<Message>();
            ExpandedGroups = null;
            UnmappedContentProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Records the warning, then makes source the recrawl reason. A later call on the same
        /// thread overwrites it, so the last reason wins.
        /// </summary>
        public static void AddWarningAndRecrawl(Source source, string message, string parameters = "")
        {
            AddWarning(source, message, parameters);
            RecrawlReason = source;
        }

        public static void AddWarning(Source source, string message, string parameters = "")
        {
            // Creating the list here lets this work on a thread where Reset was never called,
            // since ThreadStatic fields start null there.
            if (Warnings == null)
                Warnings = new List<Message>();

            Warnings.Add(new Message
            {
                Source = source,
                Text = message,
                Parameters = parameters
            });
        }

        public static void AddErrorAndRecrawl(Source source, string message, string parameters = "")
        {
            AddError(source, message, parameters);
            RecrawlReason = source;
        }

        public static void AddError(Source source, string message, string parameters = "")
        {
            if (Errors == null)
                Errors = new List<Message>();

            Errors.Add(new Message
            {
                Source = source,
                Text = message,
                Parameters = parameters
            });
        }

        public class Message
        {
            public string Text { get; set; }
            public string Parameters { get; set; }
            public Source Source { get; set; }
        }

    }
}
