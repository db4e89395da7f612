using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Search.WebApp.Controllers.Common
{
    /// <summary>
    /// The outcome of checking a mapping: warnings the user must confirm, and errors.
    /// </summary>
    public class ValidationResult
    {
        public List<string> ConfirmationMessages { get; } = new List<string>();

        public List<string> ErrorMessages { get; } = new List<string>();

        public bool RequiresConfirmation => ConfirmationMessages.Any();
    }
}
