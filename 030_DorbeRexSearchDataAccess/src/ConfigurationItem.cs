/*
 * Holds the site-wide settings as one item derived from ItemBase, so it shares that base's
 * nullable id and IsNew check. The constructor sets a property prefix, an empty
 * TargetDirectorySettings and the Error alert level. As a result, a new item never starts with a
 * null TargetDirectory. Every other property keeps its type default until a caller or loader
 * assigns it. The SMTP password is the one property in this class marked with DoNotBackup and
 * SensitiveData.
 */
using System;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
    public class ConfigurationItem : ItemBase
    {
        public ConfigurationItem()
        {
            BasePropertyPrefix = "escbase_";

            // Because the settings object is created here, a new item's
            // TargetDirectory.AdditionalSettings is an empty case-insensitive dictionary rather
            // than null, unless a caller later assigns null.
            TargetDirectory = new TargetDirectorySettings();
            AlertLevel = AlertLevel.Error;
        }
        
        #region services

        public string SitePath { get; set; }
        public string IconPath { get; set; }
        public string HelpFilePath { get; set; }
        public string BasePropertyPrefix { get; set; }

        public string TemplateService { get; set; }
        public string MetaCode { get; set; }
        public SiteStatus SiteStatus { get; set; }
        public SiteHealthStatus SiteHealthStatus { get; set; }
        public double RestoreProgress { get; set; }

        public bool IsSiteHealthWarningAccepted { get; set; }

        /// <summary>
        /// Nullable, so null means no job server is recorded; LastRestoreJobId below is a plain int
        /// and reads 0 until set.
        /// </summary>
        public Guid? LastJobServerId { get; set; }

        public int LastRestoreJobId { get; set; }

        public bool AllowEvents { get; set; }

        #endregion

        #region global parameters

        public string CommonScriptLibrary { get; set; }
        public string CustomErrorPage { get; set; }
        public string SmartHubAddress { get; set; }
        public string SmartHubAuth { get; set; }

        #endregion

        #region email notification server

        public string SmtpServerAddress { get; set; }
        public string SmtpEmailAddress { get; set; }

        /// <summary>
        /// Only the password carries these attributes; the address, sender and connection flag
        /// around it do not.
        /// </summary>
        [DoNotBackup]
        [SensitiveData]
        public string SmtpEmailPassword { get; set; }

        public bool SmtpSecuredConnection { get; set; }

        #endregion

        #region administration site

        public string AdminSitePublicUrl { get; set; }

        #endregion

        #region notifications

        public AlertLevel AlertLevel { get; set; }
        public string DefaultAlertRecipients { get; set; }

        #endregion

        #region target directory

        public TargetDirectorySettings TargetDirectory { get; set; }

        #endregion

        #region content

        public string LoadBalancedUrl { get; set; }

        #endregion

        #region AuditLogging

        /// <summary>
        /// A plain int, so it reads 0 until a connection id is assigned.
        /// </summary>
        public int AuditCacheDatabaseConnectionId { get; set; }

        public bool EnableAuditLogging { get; set; }

        #endregion
    }
}
