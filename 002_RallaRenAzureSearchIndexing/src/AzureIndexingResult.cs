using System.Collections.Generic;
using System.Linq;

namespace RallaRen.AzureSearch.Indexing
{
    /// <summary>
    /// Represents the result of an indexing operation when updating storage.
    /// Created to overcome SDK limitations in returning indexing operation results.
    /// </summary>
    public class AzureIndexingResult
    {
        /// <summary>
        /// Gets or sets the key of the Item on which the operation was performed.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the update operation was successful.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets or set the error message related to a failed operation.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the warning messages emitted during the indexing operation.
        /// </summary>
        public List<string> WarningMessages { get; set; }
    }

    /// <summary>
    /// Folds many per-item indexing results into one summary result for the whole batch.
    /// </summary>
    public static class AzureIndexResultExtensions
    {
        /// <summary>
        /// Merges a collection of indexing results.
        /// </summary>
        /// <param name="results">The collection of results to merge.</param>
        public static AzureIndexingResult MergeResults(this IEnumerable<AzureIndexingResult> results)
        {
            // An empty input yields Succeeded true, a null Key, an empty ErrorMessage and an empty
            // warning list.
            AzureIndexingResult consolidatedResult = new AzureIndexingResult();

            //falgs if the entire operation is considered successful or not
            //initialized to true, re-set when appliying an AND opertation with whatever comes next from each individual result in the collection
            bool operationSucceeded = true;
            //all error messages to be aggregated up
            List<string> errorMessages = new List<string>();
            //all warning messages to be aggregated up
            List<string> warningMessages = new List<string>();

            //loop through the collection and process each result
            foreach (AzureIndexingResult indexResult in results)
            {
                // Once any item has failed, the outcome stays failed; later successes never reset
                // it.
                if (operationSucceeded &&
                    !indexResult.Succeeded)
                    operationSucceeded = false;

                // A failed item with no message adds nothing here, so Succeeded can be false while
                // ErrorMessage is empty.
                if (!string.IsNullOrEmpty(indexResult.ErrorMessage))
                    errorMessages.Add($"Item with key [{indexResult.Key}] failed with error: {indexResult.ErrorMessage}");

                // Items with a null warning list are skipped rather than throwing.
                if(indexResult.WarningMessages != null)
                    warningMessages.AddRange(indexResult.WarningMessages);
            }

            //populate the result to be returned
            consolidatedResult.Key = results.FirstOrDefault()?.Key;
            // The results sequence is enumerated twice, once in the loop and once by
            // FirstOrDefault, so a one-shot sequence gives a null Key here.
            consolidatedResult.Succeeded = operationSucceeded;
            // Two failures with keys a and b give "Item with key [a] failed with error: x; Item
            // with key [b] failed with error: y".
            consolidatedResult.ErrorMessage = string.Join("; ", errorMessages);
            consolidatedResult.WarningMessages = warningMessages;

            return consolidatedResult;
        }
    }
}
