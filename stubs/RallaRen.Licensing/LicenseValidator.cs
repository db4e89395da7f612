// Stand-in for the maker's licence validator (RallaRen.Licensing, not served by any registry).
// It holds no way to validate a licence: every validation answers Unknown (the state the code's
// licence checks refuse), with the reason in Issues, so nothing behind a licence check passes it.
using System;

namespace RallaRen.Licensing.Shared
{
    public enum LicenseState
    {
        Unknown,
        ProductUnknown,
        Valid,
        Warning,
        Grace,
        Expired,
        Invalid
    }
}

namespace RallaRen.Licensing.Validator
{
    using RallaRen.Licensing.Shared;

    /// <summary>
    /// The products a licence can be for.
    /// </summary>
    public static class Product
    {
        public const string ConnectivityHub = "ConnectivityHub";
    }

    public class LicenseValidationResult
    {
        public LicenseState State { get; set; } = LicenseState.Unknown;
        public DateTime? ExpirationDate { get; set; }
        public string Issues { get; set; }
    }

    public class LicenseValidator
    {
        /// <summary>
        /// Always refuses: this build has no licence validator.
        /// </summary>
        public LicenseValidationResult ValidateLicenseWithFolder(string product, string licenseFolderPath)
        {
            return new LicenseValidationResult
            {
                State = LicenseState.Unknown,
                Issues = $"No licence validator is available for {product}; the licence in '{licenseFolderPath}' is not accepted."
            };
        }
    }
}
