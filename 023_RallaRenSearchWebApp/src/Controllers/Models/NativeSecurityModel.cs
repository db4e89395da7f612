/*
 * Request and response shapes for native security lookups: user identifiers in, per-level
 * restrictions (a connection id plus identity strings) or error details out.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RallaRen.Search.WebApp.Controllers.Models
{
    public class NativeSecurityModel
    {
        /// <summary>
        /// Model validation rejects a request that leaves this list unset.
        /// </summary>
        [Required]
        public IEnumerable < string > UserTargetDirectoryIds { get; set; }
        public IEnumerable <string> SearchedIndexes { get; set; }
        public bool TargetDirectoryLookup { get; set; } = false;

        public int SecurityLevel { get; set; } = 0;
    }

    public class NativeSecurityResponse
    {
        /// <summary>
        /// Set when building restrictions failed; Restrictions may then be null.
        /// </summary>
        public ErrorDetails ErrorDetails { get; set; }
        public IEnumerable <Restriction> Restrictions { get; set; }
    }

    public class Restriction
    {
        /// <summary>
        /// Restriction level, starting at 0.
        /// </summary>
        public int Level;
        public SecurityToken Token;
    }
    public class SecurityToken
    {
        public int ConnectionId;
        public List<string> Identities;
    }

    public class ErrorDetails
    {
        /// <summary>
        /// The parameterless form means no error; the message form always sets HasError to true.
        /// </summary>
        public ErrorDetails()
        {
            this.ErrorMessage = "";
            this.HasError = false;
        }
        public ErrorDetails(string errorMessage)
        {
            this.ErrorMessage = errorMessage;
            this.HasError = true;
        }
        public string ErrorMessage { get; set; }
        public bool HasError { get; set; }
    }
}
