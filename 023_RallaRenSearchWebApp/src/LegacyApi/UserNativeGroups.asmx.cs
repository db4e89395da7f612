/*
 * Exposes two SOAP web methods that turn user accounts into group strings or security-level
 * strings. Each public method first checks the license, then times a call to a private helper
 * inside a try/catch, folds any exception into the error flag and message of the return object,
 * and logs one summary line at Error or Info level. Group lookups go through a
 * NativeSecurityHelper built on the same target-directory reader that the class keeps for
 * display-name lookups. The constructor chain resolves a DAL factory from the service provider and
 * builds the reader when none is given, and it refuses the Microsoft Search directory type.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Services;
using RallaRen.Licensing.Shared;
using RallaRen.Search.Common;
using RallaRen.Search.WebApp.Controllers;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.WebApp.LegacyApi.Models;
using Microsoft.Extensions.DependencyInjection;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;

#endregion

namespace RallaRen.Search.WebApp.LegacyApi
{
    [WebService(Namespace = "http://services.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class UserNativeGroups : WebService
    {

        /// <summary>
        /// Static, so one logger serves all service instances.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof (UserNativeGroups));
        private readonly NativeSecurityHelper _nativeSecurityHelper;
        private readonly ITargetDirectoryReader _targetDirectory;
        private const string MSSEARCH_INVALID_CONFIG_MESSAGE = "Invalid configuration of target directory. Advanced Security Module is not compatible with Microsoft Search target directory.";
        /// <summary>
        /// ASP.NET creates .asmx services through the parameterless constructor, so the DAL factory
        /// comes from the shared service provider; GetRequiredService throws if no factory is
        /// registered.
        /// </summary>
        public UserNativeGroups()
            : this(ConnectivityHubServiceProvider.Instance.GetRequiredService<IDalServiceFactory>())
        {
        }

        /// <summary>
        /// Builds the target-directory reader from the factory when the caller supplies only the
        /// factory.
        /// </summary>
        public UserNativeGroups(IDalServiceFactory dalFactory)
            : this(dalFactory, TargetDirectoryFactory.Create(dalFactory, null))
        {
        }

        /// <summary>
        /// The type check runs before any field is set, so a Microsoft Search directory makes
        /// construction throw and no web method on this instance can run.
        /// </summary>
        public UserNativeGroups(IDalServiceFactory dalFactory, ITargetDirectoryReader targetDirectory)
        {
            //check if the configured target directory is MSSearch target directory. If yes, throw an exception that it is not compatible
            if (targetDirectory is RallaRen.Search.Security.AzureActiveDirectory.MSSearchTargetDirectory)
                throw new Exception(MSSEARCH_INVALID_CONFIG_MESSAGE);


            _targetDirectory = targetDirectory;
            // The helper gets the same reader kept in _targetDirectory, so group expansion and
            // display-name lookups query one directory.
            _nativeSecurityHelper = new NativeSecurityHelper(dalFactory, _targetDirectory);
        }

        /// <summary>
        /// Gets the security level maps for the given user accounts
        /// </summary>
        [WebMethod]
        public UserNativeGroupsReturn GetUserSecurityRestictions(string[] users, int securityLevels)
        {
            // The license check sits outside the try block, so an Unknown state reaches the SOAP
            // caller as an exception rather than as the error fields of the return object.
            var licenseInfo = ProductVersionUtilities.GetLicenseInfo();
            if (licenseInfo.State == LicenseState.Unknown)
            {
                throw new ApplicationException(LicenseInfoMessages.GetLicenseExpiredMessage());
            }
            // Taken after the license check; the summary logs it beside the IIS request timestamp
            // and the finish time, so the three stamps show where the time went.
            var requestUtcTime = DateTime.UtcNow;

            var sw = new Stopwatch();
            sw.Start();
            UserNativeGroupsReturn ret = null;

            try
            {
                // The helper reports its own failures through error and errorMessage, so this
                // catch only sees exceptions that escape it, and it builds a fresh error return
                // for them.
                ret = GetSecurityRestrictionForUsers(users, securityLevels);
            }
            catch (Exception e)
            {
                Logger.Error("Unhandled exception in GetUserSecurityRestictions.", e);
                if (ret == null)
                    ret = new UserNativeGroupsReturn();

                ret.error = true;
                ret.errorMessage = "Exception:" + e.Message;
            }

            sw.Stop();

            var processedUtcTime = DateTime.UtcNow;
            // users must be non-null and a request context must exist, because string.Join and
            // HttpContext.Current are outside any try block; a null groups array prints as an
            // empty count.
            var report = string.Format("Summary: User: {0} | Took: {1} | Has Error: {2} | Returned: {3} user maps | IIS Request received UTC: {4} | CH Request received UTC: {5} | CH Request finished UTC: {6} | Error: {7}",
                                                                                              string.Join(", ", users),
                                                                                              sw.ElapsedMilliseconds,
                                                                                              ret?.error,
                                                                                              ret?.groups?.Length,
                                                                                              HttpContext.Current.Timestamp.ToString("o"),
                                                                                              requestUtcTime.ToString("o"),
                                                                                              processedUtcTime.ToString("o"),
                                                                                              string.IsNullOrEmpty(ret?.errorMessage) ? "<none>" : ret?.errorMessage);
            // Failed calls log the summary at Error level, and successful ones at Info.
            if (ret == null || ret.error)
                Logger.Error(report);
            else
                Logger.Info(report);

            return ret;
        }


        /// <summary>
        /// Gets all the groups for all the connections at a site.
        /// </summary>
        [WebMethod]
        public UserNativeGroupsReturn GetGroupsExpandedAuto(List<string> users, bool debug, bool enableSidSecurity, string licenseFolderPath = "", List<int> connectionIds = null)
        {
            // Same license gate as the other web method, but the license is read from
            // licenseFolderPath, which defaults to empty.
            var licenseInfo = ProductVersionUtilities.GetLicenseInfo(licenseFolderPath);
            if (licenseInfo.State == LicenseState.Unknown)
            {
                throw new ApplicationException(LicenseInfoMessages.GetLicenseExpiredMessage());
            }

            var requestUtcTime = DateTime.UtcNow;
            var sw = new Stopwatch();
            sw.Start();
            UserNativeGroupsReturn ret = null;

            try
            {
                // connectionIds goes to the helper unchanged, null included.
                ret = GetGroupsForUsers(users, connectionIds);
            }
            catch (Exception e)
            {
                Logger.Error("Unhandled exception in GetGroupsExpandedAuto.", e);
                if (ret == null)
                    ret = new UserNativeGroupsReturn();

                ret.error = true;
                ret.errorMessage = "Exception:" + e.Message;
            }

            sw.Stop();

            var processUtcTime = DateTime.UtcNow;
            // HttpContext.Current?. lets this summary print an empty IIS timestamp when there is
            // no request context; a null users list still throws in string.Join.
            var report = string.Format("Summary: User: {0}  | Took: {1} | Has Error: {2} | Returned: {3} groups | IIS Request received UTC: {4} | CH Request received UTC: {5} | CH Request finished UTC: {6} | Error: {7}",
                                                                                                string.Join(", ", users),
                                                                                                sw.ElapsedMilliseconds,
                                                                                                ret?.error,
                                                                                                ret?.groups?.Length,
                                                                                                HttpContext.Current?.Timestamp.ToString("o"),
                                                                                                requestUtcTime.ToString("o"),
                                                                                                processUtcTime.ToString("o"),
                                                                                                string.IsNullOrEmpty(ret?.errorMessage) ? "<none>" : ret?.errorMessage);

            if (ret == null || ret.error)
                Logger.Error(report);
            else
                Logger.Info(report);

            return ret;
        }

        /// <summary>
        /// Gets all the groups for all the connections at a site.
        /// </summary>
        private UserNativeGroupsReturn GetGroupsForUsers(List<string> users, List<int> connectionIds = null)
        {
            // On success, groups holds one UniqueId per returned UserGroup, for example
            // "5:12:0,1"; on failure, groups stays null while error and errorMessage are set.
            var response = new UserNativeGroupsReturn();

            var targetUsersGroups = new List<UserGroup>();
            try
            {
                // The second argument is always an empty list here; users and connectionIds are
                // passed as received.
                targetUsersGroups = _nativeSecurityHelper.GetGroupsForUsers(users, new List<string>(), connectionIds);
                response.groups = targetUsersGroups.Select(ug => ug.UniqueId).ToArray();

            }
            catch (Exception e)
            {
                Logger.Error("Unhandled exception in GetGroupsExpandedAuto.", e);
                response.error = true;
                response.errorMessage = "Exception:" + e.Message;
            }
            return response;
        }


        /// <summary>
        /// Gets the display names of accounts from the target directory.
        /// </summary>
        /// <param name="users">List of incoming users. Can be in any format that AD supports looking up, UPN, Domain/User, or AD UniqueId.</param>
        private List<string> GetInternalDisplayIdentifier(IEnumerable<string> users)
        {
            // Keeps input order but drops any user whose display-name lookup returns null, so the
            // result can be shorter than the input; a null users sequence throws in the foreach.
            var actualUsersCollection = new List<string>();
            foreach (string user in users)
            {
                string res = _targetDirectory.GetUserDisplayName(user);

                if (res != null)
                {
                    actualUsersCollection.Add(res);
                }
            }

            return actualUsersCollection;
        }

        /// <summary>
        /// Gets the User to Security Level info for the users passed in.
        /// </summary>
        private UserNativeGroupsReturn GetSecurityRestrictionForUsers(IEnumerable<string> users, int securityLevels)
        {
            // Every resolved account is granted the full range of levels from 0 up to
            // securityLevels.
            var response = new UserNativeGroupsReturn();

            try
            {
                var accounts = GetInternalDisplayIdentifier(users);
                // For example, display name "UserA" with securityLevels 2 gives "usera:0,1,2", and
                // -1 gives "usera:" because the range is empty. Below -1, or at int.MaxValue, the
                // count becomes invalid and the computation throws, which the catch reports as an
                // error.
                response.groups = accounts.Select(account => account.ToLowerInvariant() + ":" + string.Join(",", Enumerable.Range(0, securityLevels + 1))).ToArray();
            }
            catch (Exception e)
            {
                Logger.Error("Unhandled exception in GetSecurityRestrictionForUsers.", e);
                response.error = true;
                response.errorMessage = "Exception:" + e.Message;
            }

            return response;
        }
    }
}
