using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Values are set explicitly, so a new member should take the next unused number rather than
    /// shift existing ones.
    /// </summary>
    public enum Source
    {
        /// <summary>
        /// This is used by Tests, Factory methods, etc. It is a none business case operatation
        /// </summary>
        None = 0,

        /// <summary>
        /// This is used when making changes from within the connector itself.
        /// </summary>
        Connector = 1,

        /// <summary>
        /// Some component within the Web App
        /// </summary>
        Target = 2,

        /// <summary>
        /// This is used when making changes to the data stored relating to content enrichement, for example testing content plugins
        /// </summary>
        ContentEnrichment = 3,

        /// <summary>
        /// This is used internally within the Connectivity Hub eg Testing and refetching and user assignments
        /// </summary>
        ConnectivityHub = 4,

        /// <summary>
        /// Offline Processing
        /// </summary>
        OfflineProcessing = 5,

        /// <summary>
        /// Text Extraction remote module
        /// </summary>
        TextExtraction = 6,
    }

    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting or reordering
    /// changes the value of every later member.
    /// </summary>
    public enum JobType
    {
        Application,
        Target,
        Connection,
        ContentSource
    }

    /// <summary>
    /// Implicit values from zero: Scheduled is 0 and is also the value a default-initialised status
    /// takes.
    /// </summary>
    public enum JobStatus
    {
        Scheduled,
        Running,
        Paused,
        Stopped,
        Completed,
        Failed,
        Skipped,
        Interrupted,
        Stopping,
        Deleting,
        CrawlCompleted,
        PostProcessing,
        Warning,
        CompletedWithErrors,
        Pending,
        Error,
        NeverRan,
        Undefined
    }

    public enum MetadataPropertyType
    {
        ContentSource,
        Dataset
    }

    public enum MetadataValueDataType
    {
        Text,
        Integer,
        Numeric,
        DateTime,
        Boolean,
        Table,
        Object,
        Array
    }

    public enum MetadataCalculationMode
    {
        Template,
        Script,
        EnrichmentPipeline,
        Content,
        None,
        Extracted,
        Dynamic,
        CombineValue
    }

    /// <summary>
    /// Serialised by Newtonsoft.Json as member names, so renaming a member changes the JSON it
    /// writes and reads.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SemanticLabel
    {
        Authors,
        CreatedBy,
        CreatedDateTime,
        FileExtension,
        FileName,
        LastModifiedBy,
        LastModifiedDateTime,
        Title,
        Url
    }

    public enum SiteHealthStatus
    {
        NotVerified,
        Passed,
        Failed
    }

    public enum SiteStatus
    {
        Ready,
        Failed,
        Restoring,
        Initializing
    }

    /// <summary>
    /// NotConfigured is first, so a default-initialised value reads as not configured.
    /// </summary>
    public enum TargetDirectoryType
    {
        NotConfigured,
        ActiveDirectory,
        AzureActiveDirectory,
        MicrosoftSearchDirectory,
        OktaDirectory,
        ScriptDirectory,
        NullDirectory
    }

    /// <summary>
    /// None is first, so a default-initialised value means no group creation.
    /// </summary>
    public enum TargetGroupCreationMode
    {
        None,
        Automatic,
        Manual,
    }

    public enum PostProcessingMethod
    {
        /// <summary>
        /// Numbering starts at 1, so a default-initialised value of 0 matches no member.
        /// </summary>
        NoPostProcessing = 1,
        Cews,
        WebAPI
    }

    public enum PluginType
    {
        AuthenticationProvider
    }
}
