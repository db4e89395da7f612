/*
 * Compares two JSON object texts and reports where they differ, as JsonDiffResult entries or as
 * readable text. GetDifferences parses both strings and hands them to GetDifferencesRecursive.
 * That method walks the union of property names of two matching objects, records added and removed
 * properties directly, and recurses where both sides have the property. Any other unequal pair of
 * tokens, arrays included, is reported as one entry at its dotted path. GetDifferencesAsString
 * formats that list, one block per difference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorbeRex.Search.DataAccess.AuditLogging
{
    /// <summary>
    /// One difference: the dotted path, plus the old and new tokens, where null means that side had
    /// no such property.
    /// </summary>
    public class JsonDiffResult
    {
        public string PropertyPath { get; set; }

        public JToken OldValue { get; set; }

        public JToken NewValue { get; set; }
    }

    public static class JsonAuditHelper
    {
        /// <summary>
        /// Both inputs must be JSON objects, because JObject.Parse throws on an array, on a scalar
        /// or on malformed text.
        /// </summary>
        public static List<JsonDiffResult> GetDifferences(string oldJsonStr, string newJsonStr)
        {
            var oldJson = JObject.Parse(oldJsonStr);
            var newJson = JObject.Parse(newJsonStr);

            var diffs = GetDifferencesRecursive(oldJson, newJson);
            return diffs;
        }

        /// <summary>
        /// Returns an empty list when the tokens are deep-equal, which also ends the recursion for
        /// unchanged branches.
        /// </summary>
        private static List<JsonDiffResult> GetDifferencesRecursive(JToken oldToken, JToken newToken, string path = "")
        {
            var diffs = new List<JsonDiffResult>();

            // If both tokens are identical, there's no difference to report
            if (JToken.DeepEquals(oldToken, newToken))
            {
                return diffs;
            }

            if (oldToken is JObject oldObj && newToken is JObject newObj)
            {
                // Gather all unique property names from both old and new objects
                var allPropertyNames = new HashSet<string>();
                foreach (var prop in oldObj.Properties()) allPropertyNames.Add(prop.Name);
                foreach (var prop in newObj.Properties()) allPropertyNames.Add(prop.Name);

                foreach (var propName in allPropertyNames)
                {
                    // The indexer yields C# null only for a missing property. An explicit JSON
                    // null is a token, so null versus a value is recursed into and reported as a
                    // change, not as an add or remove.
                    var oldChild = oldObj[propName];
                    var newChild = newObj[propName];
                    // Builds dotted paths, for example "address" under "customer" becomes
                    // "customer.address".
                    var childPath = string.IsNullOrEmpty(path) ? propName : path + "." + propName;

                    // If either child is null, we know they differ (property added or removed)
                    if (oldChild == null)
                    {
                        // Property was added in the new object
                        diffs.Add(new JsonDiffResult
                        {
                            PropertyPath = childPath,
                            OldValue = null,
                            NewValue = newChild
                        });
                    }
                    else if (newChild == null)
                    {
                        // Property was removed in the new object
                        diffs.Add(new JsonDiffResult
                        {
                            PropertyPath = childPath,
                            OldValue = oldChild,
                            NewValue = null
                        });
                    }
                    else
                    {
                        // Recurse to handle nested objects/arrays/primitives
                        diffs.AddRange(GetDifferencesRecursive(oldChild, newChild, childPath));
                    }
                }
            }
            else
            {
                // Arrays, scalars and type changes land here and are reported whole, so [1,2]
                // versus [1,3] at "tags" gives a single entry for "tags" rather than one per
                // element.
                diffs.Add(new JsonDiffResult()
                {
                    PropertyPath = path,
                    OldValue = oldToken,
                    NewValue = newToken
                });
            }

            return diffs;
        }

        public static string GetDifferencesAsString(string oldJsonStr, string newJsonStr)
        {
            var allDifferences = GetDifferences(oldJsonStr, newJsonStr);
            // An empty difference list yields this fixed text instead of an empty string.
            if (allDifferences.Count == 0)
                return "No differences found.";

            var sb = new StringBuilder();
            foreach (var diff in allDifferences)
            {
                sb.AppendLine($"Property: {diff.PropertyPath}");
                // A missing side prints the word null; object and array tokens print as their JSON
                // text.
                sb.AppendLine($"Old Value: {diff.OldValue ?? "null"}");
                sb.AppendLine($"New Value: {diff.NewValue ?? "null"}");
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
