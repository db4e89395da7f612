using System;
using System.Diagnostics;
using RallaRen.Licensing.Shared;
using RallaRen.Licensing.Validator;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Common
{
    /// <summary>
    /// Finds and validates the licence folder for the ConnectivityHub product.
    /// </summary>
    public static class ProductVersionUtilities
    {

        private static readonly ILogger logger = LogManager.GetLogger(typeof(ProductVersionUtilities));
        /// <summary>
        /// Calls the license validation component to see if the user has a valid license
        /// and gets the license status, expiration date and any issues the validation process found.
        /// </summary>
        /// <param name="licenseFolderPath"></param>
        /// <returns></returns>
        public static LicenseValidationResult GetLicenseInfo(string licenseFolderPath = "")
        {
            // Returned as is if any step throws, so callers get a default result instead of an
            // exception.
            LicenseValidationResult result = new LicenseValidationResult();

            string productFolderPath = licenseFolderPath;

            try
            {
                // With no path given, the search starts two levels above the base directory. For a
                // base of C:\App\Bin\ that gives C:\App\License, because GetParent of the
                // trailing-slash path returns Bin itself.
                if (string.IsNullOrWhiteSpace(licenseFolderPath))
                {
                    //Walk up the folders to find Root path that holds License/
                    string currentfolderPath = AppDomain.CurrentDomain.BaseDirectory;
                    string rootFolderPath = System.IO.Directory.GetParent(System.IO.Directory.GetParent(currentfolderPath).FullName).FullName;
                    productFolderPath = System.IO.Path.Combine(rootFolderPath, "License");

                    //If License isn't found, try to go up 1 folder
                    if (!System.IO.Directory.Exists(productFolderPath))
                    {
                        rootFolderPath = System.IO.Directory.GetParent(rootFolderPath).FullName;
                        productFolderPath = System.IO.Path.Combine(rootFolderPath, "License");
                    }
                }
                //Launch validation process
                Stopwatch timer = new Stopwatch();
                timer.Start();
                LicenseValidator licenseValidator = new LicenseValidator();
                result = licenseValidator.ValidateLicenseWithFolder(Product.ConnectivityHub, productFolderPath);
                timer.Stop();
                logger.Info($"Validating the license took {timer.ElapsedMilliseconds} milliseconds");
                logger.Debug($"License state: {result.State} - {result.Issues}");
            }
            catch (Exception ex)
            {
                logger.Error($"{ex.ToString()}");
            }

            return result;
        }

        /// <summary>
        /// Get states: Expired, Invalid, Valid, Grace, Warning 
        /// Note: License Removed are all considered invalid
        /// </summary>
        /// <returns></returns>
        public static string GetLicenseState(string licenseFolderPath = "")
        {
            LicenseValidationResult result = GetLicenseInfo(licenseFolderPath);
            // Without an expiration date, only the bare state name is returned.
            if (!result.ExpirationDate.HasValue)
                return result.State.ToString();

            // The date format is fixed and follows the current culture, for example "Fri, Mar 1,
            // 2024".
            return $"{result.State.ToString()} - {result.ExpirationDate.Value.ToString("ddd, MMM d, yyyy")}";
        }
    }

    /// <summary>
    /// Builds HTML messages that embed anchor tags, so they must be rendered as markup, not plain
    /// text.
    /// </summary>
    public static class LicenseInfoMessages
    {
        private const string Mailto = "<a href='mailto:support@vendor.example'>Product Support Team</a>";
        private const string CommunitySupport = "<a href='https://support.vendor.example' target='_blank'>Vendor Support</a>";

        public static string GetLicenseExpiredMessage()
        {
            return $"Your ConnectivityHub license expired or is invalid. Please contact the {Mailto} to renew your license or visit community {CommunitySupport}.";
        }
        /// <summary>
        /// expirationDate is inserted verbatim, so the caller controls its format.
        /// </summary>
        public static string GetLicenseWarningMessage(string expirationDate)
        {
            return $"Your ConnectivityHub license expires on {expirationDate}. Please contact the {Mailto} to renew your license or visit community {CommunitySupport}.";
        }
        public static string GetLicenseGracePeriodMessage(string expirationDate)
        {
            //Even though the license may have expired, it may contain an official grace period
            return $"Your ConnectivityHub license has expired and your software license is currently in a grace period ending {expirationDate}. Please contact the {Mailto} to renew your license or visit community {CommunitySupport}.";
        }
    }
}
