/*
 * Turns Elasticsearch bulk results into the caller's result types. MergeBulkResponses folds the
 * per-batch responses of a split bulk request into one. GetProcessResultFromBulkResponse flattens
 * a bulk response into one ProcessResult per item, plus an overall error flag and message.
 */
using DorbeRex.Search.Common;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.ElasticSearch.Indexing
{
    public static class ElasticSearchInteractionHelper
    {
        /// <summary>
        /// Merges bulk responses.
        /// </summary>
        /// <param name="intermediateResponses">The intermediate responses.</param>
        /// <returns></returns>
        public static BulkResponse MergeBulkResponses(IEnumerable<BulkResponse> intermediateResponses)
        {
            // A null or empty sequence is rejected outright rather than yielding an empty valid
            // response.
            if (intermediateResponses == null || !intermediateResponses.Any())
            {
                throw new ArgumentException("No intermediate responses to merge.", nameof(intermediateResponses));
            }

            // Starts valid with empty lists, and item lists are appended in input order, so the
            // items of batch 1 come before those of batch 2.
            var finalResponse = new BulkResponse
            {
                BulkItems = new List<Dictionary<string, BulkItem>>(),
                BulkItemsWithErrors = new List<Dictionary<string, BulkItem>>(),
                IsValid = true
            };

            foreach (var response in intermediateResponses)
            {
                if (response?.BulkItems != null)
                {
                    finalResponse.BulkItems.AddRange(response.BulkItems);
                }

                if (response?.BulkItemsWithErrors != null)
                {
                    finalResponse.BulkItemsWithErrors.AddRange(response.BulkItemsWithErrors);
                }

                // One invalid batch makes the merged response invalid, and validity is never set
                // back to true.
                if (!response.IsValid)
                {
                    finalResponse.IsValid = false;
                }
            }

            return finalResponse;
        }

        public static ProcessResultWrapper GetProcessResultFromBulkResponse(BulkResponse bulkResponse, string documentId)
        {
            var result = new ProcessResultWrapper { originalDocumentId = documentId };

            var list = new List<ProcessResult>();

            foreach (var bulkItem in bulkResponse.BulkItems)
            {
                // Each dictionary maps an operation key to its item; the key is only checked for a
                // case-insensitive "delete".
                foreach (var item in bulkItem)
                {
                    var response = item.Value;

                    // Every item gets the same elapsed time, the total of the whole bulk call,
                    // since no per-item timing is read.
                    var processResult = new ProcessResult
                    {
                        remoteID
                            = response.Id,
                        errorFlag
                            = !response.IsValid || response.Error != null,
                        errorMSG
                            = response.Error != null ? response.Error.ToString() : "",
                        elapsedtime
                            = (int)bulkResponse.TotalTimeMilliseconds
                    };

                    // A delete answered with 404 marks the document as already absent; errorFlag
                    // is still decided only by IsValid and Error.
                    if (item.Key.ToLowerInvariant() == "delete" && response.Status == 404)
                    {
                        processResult.noExists = true;
                    }

                    // When there is an error, the message becomes the short Reason, replacing the
                    // initial ToString text, and the full error text goes to trace.
                    if (response.Error != null)
                    {
                        processResult.errorMSG = response.Error.Reason;
                        processResult.trace = response.Error.ToString();
                    }

                    list.Add(processResult);
                }
            }

            result.pr = list.ToArray();

            result.errorFlag = result.pr.Any(r => r.errorFlag);

            // Only the messages of failed items are joined, so reasons A and B give "A; B"; with
            // no failures errorMSG is left unset.
            if (result.errorFlag)
                result.errorMSG = string.Join("; ", result.pr.Where(r => r.errorFlag).Select(r => r.errorMSG));

            return result;
        }
    }
}
