/*
 * Describes one content source: crawl scripts, schedules, target and destination references,
 * pipeline-service settings, scriptable per-item properties and many generic custom slots. The
 * constructor creates two empty schedules, six empty ScriptableProperty objects, an empty mapping
 * array and an empty pipeline login, so these are non-null on a new item. DataDefinition,
 * CewsOutputProperties and TargetSpecificParameters start as null. ConnectionTitle,
 * CacheDatabaseConnectionId, IsIdCaseSensitive and ModifiedAt carry DoNotExport and DoNotBackup.
 * TargetSpecificParameters is serialized with Json.NET type names so derived parameter types keep
 * their type.
 */
using System;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess.ExportAndImport;
using DorbeRex.Search.DataAccess.ListImpl;

namespace DorbeRex.Search.DataAccess
{
    public class ContentItem : ItemBase
    {
        public ContentItem()
        {
            // Both schedules start as empty ScheduleSettings objects, so reading
            // FullCrawlSchedule.Schedule on a new item returns null instead of throwing.
            FullCrawlSchedule = new ScheduleSettings();
            IncrementalCrawlSchedule = new ScheduleSettings();

            // A fixed early UTC date is used instead of DateTime.MinValue; CrawlStartDateString is
            // a separate property and is not derived from this value here.
            CrawlStartDate = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Each scriptable property starts empty; DataDefinition is not among them and stays
            // null until assigned.
            ItemAuthor = new ScriptableProperty();
            ScriptableData = new ScriptableProperty();
            ItemExtension = new ScriptableProperty();
            ItemTitle = new ScriptableProperty();
            ItemUrl = new ScriptableProperty();
            ItemContainerUrl = new ScriptableProperty();
        
            // An empty array, not null, lets callers enumerate DatasetMappings on a new item
            // without a null check.
            DatasetMappings = new DatasetMappingModel[0];
            PipelineServiceAuthInfo = new LoginInformation();
        }

        public string Title { get; set; }
        public string Status { get; set; }
        public string ContentType { get; set; }

        public string ExtraScript { get; set; }
        public string FilterScript { get; set; }
        public string SecurityAclScript { get; set; }
        public string TemplateSubcode { get; set; }
        /// <summary>
        /// The custom dates are non-nullable, so an unset one reads as DateTime.MinValue.
        /// </summary>
        public DateTime CustomDate1 { get; set; }
        public DateTime CustomDate2 { get; set; }
        public DateTime CustomDate3 { get; set; }
        public DateTime CustomDate4 { get; set; }

        /// <summary>
        /// Title of the target, set in exported data in place of its id.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string TargetTitle { get; set; }
        public double CustomNumber2 { get; set; }
        public double CustomNumber3 { get; set; }
        public double CustomNumber4 { get; set; }
        public string CustomText2 { get; set; }
        public string CustomText3 { get; set; }
        public string CustomText4 { get; set; }
        public bool CustomBool1 { get; set; }
        public bool CustomBool2 { get; set; }
        public bool CustomBool3 { get; set; }
        public bool CustomBool4 { get; set; }

        /// <summary>
        /// Stores a Jg6ConnectionId reference
        /// </summary>
        public int ConnectionId { get; set; }

        /// <summary>
        /// Stores the search engine to which the data is pushed. This is the Id of a JgDestinationId.
        /// </summary>
        public int DestinationId { get; set; }

        public string TargetIndex { get; set; }

        /// <summary>
        /// The attributes exclude this from export and backup, as they do for
        /// CacheDatabaseConnectionId, IsIdCaseSensitive and ModifiedAt.
        /// </summary>
        [DoNotExport]
        [DoNotBackup]
        public string ConnectionTitle { get; set; }

        #region Services Tab

        public string Datasets { get; set; }
        public string Target { get; set; }

        /// <summary>
        /// Nullable, so null means no troubleshooting start is set; CrawlStartDate beside it can
        /// never be null.
        /// </summary>
        public DateTime? TroubleshootStartDate { get; set; }
        public bool FullCrawlNeeded { get; set; }
        public bool EnableIndexing { get; set; }

        public DateTime CrawlStartDate { get; set; }

        public string CrawlStartDateString { get; set; }

        public ScheduleSettings FullCrawlSchedule { get; set; } 

        public ScheduleSettings IncrementalCrawlSchedule { get; set; }

        #endregion

        #region DLP

        public int SsaContentSourceId { get; set; }
        public string SsaContentSourceName { get; set; }
        public string SsaContentSourceInternalName { get; set; }

        #endregion

        #region CEWS

        public string PipelineServiceUrl { get; set; }
        public LoginInformation PipelineServiceAuthInfo { get; set; }
        public int MaxPageSize { get; set; }
        public string PropertyPrefix { get; set; }
        public bool DefaultIsActive { get; set; }
        public bool DefaultIsRefinable { get; set; }
        public bool DefaultIsRetrievable { get; set; }
        public bool DefaultIsSearchable { get; set; }
        public bool DefaultIsFullTextIndex { get; set; }
        public bool DefaultIsExactMatch { get; set; }
        public bool DefaultIsSortable { get; set; }

        /// <summary>
        /// Stores a Jg6ConnectionCacheId reference (not stored in db for backup)
        /// </summary>
        [DoNotExport]
        [DoNotBackup]
        public int CacheDatabaseConnectionId { get; set; }

        /// <summary>
        /// SqlContentItem offers option texts from COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS in its
        /// UnstructuredDataOptions list. This property is a plain string, and nothing in this class
        /// checks it against those texts.
        /// </summary>
        public string UnstructuredDataOption { get; set; }

        #endregion

        #region Scriptable Properties

        public ScriptableProperty ScriptableData { get; set; }

        public ScriptableProperty ItemExtension { get; set; }
        public ScriptableProperty ItemAuthor { get; set; }
        public ScriptableProperty ItemUrl { get; set; }
        public ScriptableProperty ItemTitle { get; set; }
        public ScriptableProperty ItemContainerUrl { get; set; }


        public string IsPublicIndicator { get; set; }

        public ContentSecurityMode SecurityMode { get; set; }

        #endregion

        public int MaxFileSize { get; set; }
        public int MaxTextSize { get; set; }
        /// <summary>
        /// Nullable id of another content item; null until assigned.
        /// </summary>
        public int? MasterContentId { get; set; }
        public string ContentParametersXml { get; set; }
        public string PortalUrl { get; set; }

        public bool LaunchDynamicOption { get; set; }

        public ScriptableProperty DataDefinition { get; set; }

        #region Launchbar services

        public string WSCustomFilterValue { get; set; }
        public string WSAuthorValue { get; set; }
        public string WSTitleValue { get; set; }
        public string ExcludeFolderList { get; set; }
        public string WSContentParamsXml { get; set; }

        #endregion

        public string PostProcessingMethod { get; set; }

        /// <summary>
        /// The constructor does not create this array, so it is null on a new item.
        /// </summary>
        public OutputPropertyDefinition[] CewsOutputProperties { get; set; }

        /// <summary>
        /// Allows to preview datastore items.
        /// </summary>
        public string DataStoreTitle { get; set; }

        /// <summary>
        /// Allows to preview datastore items.
        /// </summary>
        public string DataStoreAuthor { get; set; }

        public DatasetMappingModel[] DatasetMappings { get; set; }

        public bool PushIncrementalCrawlMode { get; set; }

        /// <summary>
        /// Whether the source tells item ids apart by letter case; then the ids in an item's crawl
        /// address are encoded so their case survives. Not stored: false unless a caller sets it.
        /// </summary>
        [DoNotExport]
        [DoNotBackup]
        public bool IsIdCaseSensitive { get; set; }

        public bool IsCloned { get; set; }
        public int ClonedContentId { get; set; }

        [DoNotExport]
        [DoNotBackup]
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// With TypeNameHandling.Auto, Json.NET writes a type name whenever the runtime object is a
        /// subclass of SpecificParameters. That lets a derived parameters object deserialize as its
        /// own type. The property is null on a new item.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public SpecificParameters TargetSpecificParameters { get; set; }

        /// <summary>
        /// Nested holder for one schedule: a description text and the schedule string, both null
        /// when created.
        /// </summary>
        public class ScheduleSettings
        {
            public ScheduleSettings()
            {
            }

            public string ScheduleDescription { get; set; }
            public string Schedule { get; set; }
        }
    }
}
