/*
 * Defines the data shapes that the admin web app passes between its pages and the search service:
 * request and response objects, settings holders and display models. TargetModel converts one of
 * two destination discovery interfaces into a list of security model names, a list of
 * CustomParameterModel entries and a login prompt. CustomParameterModel turns a typed parameter
 * into one UI entry by checking its runtime type. JobModel computes display text and action flags
 * from its stored status and schedule. After JSON deserialization it also rebuilds time-span
 * parameter values. Most other classes only hold values, and their constructors set some
 * collections to empty so that views can enumerate them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DorbeRex.Search;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Common.DynamicUi;
using static DorbeRex.Search.Common.ScriptingMethods;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using LogLevel = DorbeRex.Search.Logging.LogLevel;
using DorbeRex.Search.Service.Interfaces.V4;
using ChoiceParameter = DorbeRex.Search.Common.DynamicUi.ChoiceParameter;

namespace RallaRen.Search.WebApp.Models
{
    /// <summary>
    /// Extends a destination item with what the UI needs to set it up: the allowed security models,
    /// the custom parameter inputs and the login prompt.
    /// </summary>
    public class TargetModel : DestinationItem
    {
        /// <summary>
        /// Leaves Login null and the three lists empty. The discovery constructors below fill Login
        /// and two of the lists.
        /// </summary>
        public TargetModel()
        {
            AvailableContentSources = new List<ContentTitle>();
            SecurityModelList = new List<string>();
            CustomParameters = new List<CustomParameterModel>();
        }

        /// <summary>
        /// Because udi has the static type iDestinationExtensibleUI, the compiler picks the
        /// CreateCustomParameterModels overload that reads the typed parameter collections.
        /// AvailableContentSources starts empty in this constructor and in the other two.
        /// </summary>
        public TargetModel(iDestinationExtensibleUI udi)
        {
            AvailableContentSources = new List<ContentTitle>();
            SecurityModelList = PopulateSecurityModelList(udi);
            CustomParameters = CreateCustomParameterModels(udi);
            Login = GetAuthenticationParameter(udi);
        }

        /// <summary>
        /// With this static type, the compiler picks the overload that reads the fixed TextParam
        /// and BoolParam slots. Both discovery interfaces compile where
        /// iDestinationUIDiscoveryInfoBase is expected, so the security and login helpers serve
        /// both constructors.
        /// </summary>
        public TargetModel(iDestinationUIDiscoveryInfo udi)
        {
            AvailableContentSources = new List<ContentTitle>();
            SecurityModelList = PopulateSecurityModelList(udi);
            CustomParameters = CreateCustomParameterModels(udi);
            Login = GetAuthenticationParameter(udi);
        }

        public List<ContentTitle> AvailableContentSources { get; set; }
        public List<string> SecurityModelList { get; set; }
        public List<CustomParameterModel> CustomParameters { get; set; }
        public AuthParameterModel Login { get; set; }

        /// <summary>
        /// Returns enum names, not enum values. TargetDirectoryAcl is added first and CustomAcl
        /// second, so when both flags are set the list is ["TargetDirectoryAcl", "CustomAcl"]. When
        /// neither flag is set the list is empty.
        /// </summary>
        private static List<string> PopulateSecurityModelList(iDestinationUIDiscoveryInfoBase discovery)
        {
            var securityModelList = new List<string>();
            if (discovery.allowADOption)
            {
                securityModelList.Add(DestinationSecurityModel.TargetDirectoryAcl.ToString());
            }
            if (discovery.allowNativeOption)
            {
                securityModelList.Add(DestinationSecurityModel.CustomAcl.ToString());
            }

            return securityModelList;
        }

        /// <summary>
        /// Uses no instance state. IsRequired is taken from the discovery's Login flag.
        /// PasswordPrompt replaces the "Password" default set by the AuthParameterModel
        /// constructor, while Id stays "Auth".
        /// </summary>
        private AuthParameterModel GetAuthenticationParameter(iDestinationUIDiscoveryInfoBase udi)
        {
            return new AuthParameterModel()
            {
                Type = CustomParameterType.CustomEditor,
                Title = udi.LoginPrompt,
                PasswordPrompt = udi.PasswordPrompt,
                Description = udi.LoginDesc,
                IsRequired = udi.Login
            };
        }

        /// <summary>
        /// Adds string parameters first, then boolean parameters, then choice parameters, keeping
        /// each collection's own order. The resulting list order is therefore grouped by kind and
        /// does not follow any declared position.
        /// </summary>
        private static List<CustomParameterModel> CreateCustomParameterModels(iDestinationExtensibleUI discovery)
        {
            var models = new List<CustomParameterModel>();

            // Each CustomParameterModel constructor checks the parameter's runtime type and sets
            // Type, DefaultValue and the type-specific fields.
            models.AddRange(discovery.StringParameters.Select(parameter => new CustomParameterModel(parameter)));
            models.AddRange(discovery.BooleanParameters.Select(parameter => new CustomParameterModel(parameter)));
            models.AddRange(discovery.ChoiceParameters.Select(parameter => new CustomParameterModel(parameter)));

            return models;
        }

        /// <summary>
        /// Each enabled slot adds one entry whose Id is the slot's name. For example, if only
        /// TextParam1 and BoolParam2 are set, the list has two entries with Ids "TextParam1" and
        /// "BoolParam2". The entries follow the order of the checks below: text 1 and 2, bool 1 and
        /// 2, text 3 to 5, then bool 3 to 5.
        /// </summary>
        private static List<CustomParameterModel> CreateCustomParameterModels(iDestinationUIDiscoveryInfo discovery)
        {
            var param = new List<CustomParameterModel>();

            if (discovery.TextParam1)
            {
                // A text slot that is not multiline gets CustomParameterType.Undefined.
                // StringParameter models are mapped the same way in InitFromStringParameter.
                param.Add(new CustomParameterModel()
                {
                    Type = discovery.TextParam1IsMultiline ? CustomParameterType.TextArea : CustomParameterType.Undefined,
                    Title = discovery.TextParam1Prompt,
                    Description = discovery.TextParam1Desc,
                    IsRequired = discovery.TextParam1Required,
                    Id = "TextParam1"
                });
            }

            if (discovery.TextParam2)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = discovery.TextParam2IsMultiline ? CustomParameterType.TextArea : CustomParameterType.Undefined,
                    Title = discovery.TextParam2Prompt,
                    Description = discovery.TextParam2Desc,
                    IsRequired = discovery.TextParam2Required,
                    Id = "TextParam2"
                });
            }

            // Boolean slots reuse the prompt as both Title and CheckBoxPrompt. They set no
            // IsRequired, so it stays false.
            if (discovery.BoolParam1)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = CustomParameterType.CheckBox,
                    Title = discovery.BoolParam1Prompt,
                    Description = discovery.BoolParam1Desc,
                    CheckBoxPrompt = discovery.BoolParam1Prompt,
                    Id = "BoolParam1"
                });
            }

            if (discovery.BoolParam2)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = CustomParameterType.CheckBox,
                    Title = discovery.BoolParam2Prompt,
                    Description = discovery.BoolParam2Desc,
                    CheckBoxPrompt = discovery.BoolParam2Prompt,
                    Id = "BoolParam2"
                });
            }

            // Text slot 3 comes after bool slot 2 in the list, because the list order follows
            // these checks and not the slot numbers.
            if (discovery.TextParam3)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = discovery.TextParam3IsMultiline ? CustomParameterType.TextArea : CustomParameterType.Undefined,
                    Title = discovery.TextParam3Prompt,
                    Description = discovery.TextParam3Desc,
                    IsRequired = discovery.TextParam3Required,
                    Id = "TextParam3"
                });
            }

            if (discovery.TextParam4)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = discovery.TextParam4IsMultiline ? CustomParameterType.TextArea : CustomParameterType.Undefined,
                    Title = discovery.TextParam4Prompt,
                    Description = discovery.TextParam4Desc,
                    IsRequired = discovery.TextParam4Required,
                    Id = "TextParam4"
                });
            }

            if (discovery.TextParam5)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = discovery.TextParam5IsMultiline ? CustomParameterType.TextArea : CustomParameterType.Undefined,
                    Title = discovery.TextParam5Prompt,
                    Description = discovery.TextParam5Desc,
                    IsRequired = discovery.TextParam5Required,
                    Id = "TextParam5"
                });
            }

            if (discovery.BoolParam3)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = CustomParameterType.CheckBox,
                    Title = discovery.BoolParam3Prompt,
                    Description = discovery.BoolParam3Desc,
                    CheckBoxPrompt = discovery.BoolParam3Prompt,
                    Id = "BoolParam3"
                });
            }

            if (discovery.BoolParam4)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = CustomParameterType.CheckBox,
                    Title = discovery.BoolParam4Prompt,
                    Description = discovery.BoolParam4Desc,
                    CheckBoxPrompt = discovery.BoolParam4Prompt,
                    Id = "BoolParam4"
                });
            }

            if (discovery.BoolParam5)
            {
                param.Add(new CustomParameterModel()
                {
                    Type = CustomParameterType.CheckBox,
                    Title = discovery.BoolParam5Prompt,
                    Description = discovery.BoolParam5Desc,
                    CheckBoxPrompt = discovery.BoolParam5Prompt,
                    Id = "BoolParam5"
                });
            }

            // Returns an empty list when no slot flag is set.
            return param;
        }
    }
    public class TargetDiscoverRequest
    {
        public string Handler { get; set; }
    }

    public class TestQueryResponse
    {
        public ICollection<string> CompilationErrors { get; set; }
        public ICollection<string> Metadata { get; set; }
        public string QueryText { get; set; }
    }

    /// <summary>
    /// QueryMode says which kind of query QueryText holds. ConnectionId selects the stored
    /// connection it is meant for.
    /// </summary>
    public class SqlQueryRequest
    {
        public enum QueryType { Enumeration, Item, AdditionalChanges, MetadataGeneration };
        public string QueryText { get; set; }
        public int ConnectionId { get; set; }
        public QueryType QueryMode { get; set; }
        public string RelatedQuery { get; set; }
    }

    public class CompileScriptRequest
    {
        public string ScriptText { get; set; }
        public ScriptFunction ScriptType { get; set; }
        public string ExtraScript { get; set; }
        public string CrawlSourceType { get; set; }
    }

    public class CompileScriptResponse
    {
        public ICollection<string> CompilationResult { get; set; }
        public bool IsScriptValid { get; set; }
    }

    /// <summary>
    /// Only TargetDirectory is created in the constructor. The other reference-type settings,
    /// including AvailableCacheDatabases, stay null until they are assigned.
    /// </summary>
    public class ConfigurationModel : ItemBase
    {
        public ConfigurationModel()
        {
            TargetDirectory = new TargetDirectorySettings();
        }

        public string CommonScriptLibrary { get; set; }
        public string CustomErrorPage { get; set; }
        public string SmartHubAddress { get; set; }
        public string SmartHubAuth { get; set; }
        public string ProductVersion { get; set; }
        public string AllowAccessRule { get; set; }
        public string LicenseState { get; set; }
        public string SmtpServerAddress { get; set; }
        public string SmtpEmailAddress { get; set; }
        /// <summary>
        /// SmtpEmailPassword is the only property in this class that carries the SensitiveData
        /// attribute.
        /// </summary>
        [SensitiveData]
        public string SmtpEmailPassword { get; set; }
        public bool SmtpSecuredConnection { get; set; }
        public string AdminSitePublicUrl { get; set; }
        public AlertLevel AlertLevel { get; set; }
        public string DefaultAlertRecipients { get; set; }
        public TargetDirectorySettings TargetDirectory { get; set; }
        public LogLevelModel AdminSiteLogLevel { get; set; }
        public LogLevelModel SchedulerServiceLogLevel { get; set; }
        public LogLevelModel CrawlServiceLogLevel { get; set; }
        public string LoadBalancedUrl { get; set; }
        public int AuditCacheDatabaseConnectionId { get; set; }
        public bool EnableAuditLogging { get; set; }
        public ICollection<DatabaseConnectionItem> AvailableCacheDatabases { get; set; }
    }

    /// <summary>
    /// The prefix starts as an empty string, not null, so it can be joined to a name without a null
    /// check.
    /// </summary>
    public class GenerateMetadataActionModel
    {
        public GenerateMetadataActionModel()
        {
            CreateTargetSystemProperties = false;
            TargetSystemPropertyPrefix = "";
        }

        public bool CreateTargetSystemProperties { get; set; }
        public string TargetSystemPropertyPrefix { get; set; }
    }

    public class JobModel
    {
        public JobModel()
        {
            CustomParameterValues = new Dictionary<string, object>();
        }

        public string Id { get; set; }
        public int? LastJobHistoryId { get; set; }
        public int? ContentId {get; set;}

        public string Title { get; set; }
        public int JobDefinitionId { get; set; }
        public JobType Type { get; set; }
        public int? ParentItemId { get; set; }
        public string ScopeId { get; set; }


        public JobStatus Status { get; set; }
        public DisplayJobStatus DisplayStatus { get; set; }
        /// <summary>
        /// Appends the suffix only when the schedule is disabled. A DisplayStatus of Running with
        /// Enabled false gives "Running (schedule disabled)", and the non-breaking space keeps
        /// "schedule disabled" together when the text wraps.
        /// </summary>
        public string StatusText => DisplayStatus.ToString() + (Enabled ? "" : " (schedule\u00A0disabled)");

        public string ErrorMessage { get; set; }
        public DateTime? NextRunTime { get; set; }
        public LogLevel LogLevel { get; set; }

        public string ScheduleDescription { get; set; }
        public JobSchedule Schedule { get; set; }
        public string SpJobName { get; set; }
        public string Alerts { get; set; }
        public string AlertRecipients { get; set; }
        public int RunCount { get; set; }
        public int ErrorCount { get; set; }
        public DateTime? LastRunTime { get; set; }
        public TimeSpan LastDuration { get; set; }
        /// <summary>
        /// Hours come from the floor of TotalHours, so durations of a day or more are not wrapped.
        /// For example, 1 day, 2 h, 3 min and 4 s gives TotalHours 26.05 and the text "26:03:04".
        /// D2 pads to at least two digits, so 100 hours or more shows three hour digits.
        /// </summary>
        public string LastDurationText => $"{(int)Math.Floor(LastDuration.TotalHours):D2}:{LastDuration.Minutes:D2}:{LastDuration.Seconds:D2}";
        public string ShortScheduleDescription { get; set; }
        public bool Enabled { get; set; }

        public Dictionary<string, object> CustomParameterValues { get; set; }
        /// <summary>
        /// Delete, disable and edit need a schedule of type Scheduled. A null Schedule makes all
        /// three false.
        /// </summary>
        public bool SupportsDelete => Schedule != null && Schedule.Type == JobScheduleType.Scheduled;
        public bool SupportsStop => Status == JobStatus.Running || Status == JobStatus.Paused;
        public bool SupportsDisable => Schedule != null && Schedule.Type == JobScheduleType.Scheduled;
        public bool SupportsEdit => Schedule != null && Schedule.Type == JobScheduleType.Scheduled;

        public bool Pausable { get; set; }
        /// <summary>
        /// Pause needs a pausable job that is Running. Resume needs a pausable job that is Paused.
        /// </summary>
        public bool SupportsPause => Pausable && Status == JobStatus.Running;
        public bool SupportsResume => Pausable && Status == JobStatus.Paused;

        /// <summary>
        /// Newtonsoft materializes dictionary values typed as object as JObject, so this hook turns
        /// each non-null JObject value into a TimeSpanParameterValue. Primitive values such as
        /// strings, numbers and booleans stay as they were deserialized. Every JObject is read as a
        /// time span with "value" and "unit" fields. For example, {"value":5,"unit":U} becomes
        /// TimeSpanParameterValue(5, U parsed as TimeUnit).
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // replace JObject parameters with actual typed objects due to deserialization issue
            var jObjParameters = CustomParameterValues.Where(x => x.Value != null && x.Value is JObject).ToList();
            // The loop walks the list that ToList copied, not the dictionary itself. Assigning
            // into CustomParameterValues while enumerating it directly could invalidate the
            // enumerator.
            foreach (var objParam in jObjParameters)
            {
                JObject jObj = (JObject)objParam.Value;
                // A missing "value" field gives a null token, and Convert.ToInt32 turns null into
                // 0.
                CustomParameterValues[objParam.Key] = new TimeSpanParameterValue(Convert.ToInt32(jObj["value"]), EnumHelper.Parse<TimeUnit>(Convert.ToString(jObj["unit"])));
            }
        }
    }

    public class JobSchedule
    {
        public JobScheduleType Type { get; set; }
        public string ScheduleExpression { get; set; }
    }

    /// <summary>
    /// Jobs and AvailableScopes start empty so they can be enumerated right away. ErrorMessages and
    /// DefaultAlertRecipients stay null until they are set.
    /// </summary>
    public class JobsCollection
    {
        public JobsCollection()
        {
            Jobs = new List<JobModel>();
            AvailableScopes = new JobScope[0];
        }

        public List<JobModel> Jobs { get; set; }
        public JobScope[] AvailableScopes { get; set; }
        public string[] ErrorMessages { get; set; }
        public string DefaultAlertRecipients { get; set; }
    }

    public class JobScope
    {
        public JobType Type { get; set; }
        public string JobTypeTitle {get; set; }
        public string Title { get; set; }
        public string Id { get; set; }
        public int? ParentItemId { get;set; }
        public JobDefinitionModel[] JobDefinitions { get; set; }
    }

    /// <summary>
    /// Holds one input for the UI. Type selects the kind of input, and DropDownValues pairs a
    /// submitted key with its display text.
    /// </summary>
    public class CustomParameterModel
    {
        public CustomParameterModel()
        {
        }

        /// <summary>
        /// Id, Title, Description and IsRequired are copied for every parameter, and then the first
        /// matching type check adds the type-specific fields. A parameter of none of the four types
        /// keeps the default Type and a null DefaultValue.
        /// </summary>
        public CustomParameterModel(CustomParameter param)
        {
            Id = param.Id;
            Title = param.Prompt;
            Description = param.Description;
            IsRequired = param.Required;

            if (param is BooleanParameter booleanParameter)
            {
                InitFromBooleanParameter(booleanParameter);
            }
            else if (param is StringParameter stringParameter)
            {
                InitFromStringParameter(stringParameter);
            }
            else if (param is ChoiceParameter choiceParameter)
            {
                InitFromChoiceParameter(choiceParameter);
            }
            else if (param is TimeSpanParameter timeSpanParameter)
            {
                InitFromTimeSpanParameter(timeSpanParameter);
            }
        }

        /// <summary>
        /// Boolean parameters are shown as a checkbox labelled with their own CheckboxPrompt.
        /// </summary>
        private void InitFromBooleanParameter(BooleanParameter param)
        {
            DefaultValue = param.DefaultValue;
            CheckBoxPrompt = param.CheckboxPrompt;
            Type = CustomParameterType.CheckBox;
        }

        /// <summary>
        /// Multiline strings become a TextArea. Single-line strings keep Undefined, which matches
        /// the single-line text slots in TargetModel.
        /// </summary>
        private void InitFromStringParameter(StringParameter param)
        {
            DefaultValue = param.DefaultValue;
            Type = param.IsMultiLine ? CustomParameterType.TextArea : CustomParameterType.Undefined;
        }

        /// <summary>
        /// Each choice becomes a pair of (Value, Text), so a choice with Value "a" and Text "Alpha"
        /// becomes ("a", "Alpha"). The key is the choice's Value and the pair's value is its
        /// display Text.
        /// </summary>
        private void InitFromChoiceParameter(ChoiceParameter param)
        {
            DefaultValue = param.DefaultValue;
            Type = CustomParameterType.DropDownList;
            DropDownValues = param.Choices.Select(x => new KeyValuePair<string, string>(x.Value, x.Text)).ToList();
        }

        /// <summary>
        /// Each supported unit's enum name is used as both key and text, so a drop-down entry
        /// submits the same name it shows.
        /// </summary>
        private void InitFromTimeSpanParameter(TimeSpanParameter param)
        {
            DefaultValue = param.DefaultValue;
            Type = CustomParameterType.TimeSpan;
            DropDownValues = param.SupportedTimeUnits.Select(x => new KeyValuePair<string, string>(x.ToString(), x.ToString())).ToList();
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public CustomParameterType Type { get; set; }
        public object DefaultValue { get; set; }
        public IEnumerable<KeyValuePair<string, string>> DropDownValues { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public string CheckBoxPrompt { get; set; }
        public CustomParamCategory Category { get; set; }
    }

    /// <summary>
    /// Starts with Id "Auth" and PasswordPrompt "Password". TargetModel.GetAuthenticationParameter
    /// replaces the prompt, and PasswordOnly stays false unless it is set.
    /// </summary>
    public class AuthParameterModel : CustomParameterModel
    {
        public AuthParameterModel()
        {
            Id = "Auth";
            PasswordPrompt = "Password";
        }

        public string PasswordPrompt { get; set; }

        public bool PasswordOnly { get; set; }
    }

    public class SqlConnectionModel : SqlConnectionItem
    {
        public SqlConnectionModel()
        {
            AvailableMasterSecurityConnections = new List<BasicInfoConnectionItem>();
        }

        /// <summary>
        /// Builds a new list of every DbProviderType name each time it is read.
        /// </summary>
        public List<string> AvailableProviders => Enum.GetNames(typeof(DbProviderType)).ToList();
        /// <summary>
        /// Computed from ConnectionString and has no setter. A null or empty string gives Basic,
        /// and any other value, even whitespace, gives Advanced.
        /// </summary>
        public ConnectivityMode ConnectionMode
        {
            get
            {
                if (string.IsNullOrEmpty(ConnectionString))
                {
                    return ConnectivityMode.Basic;
                }
                else
                {
                    return ConnectivityMode.Advanced;
                }
            }
        }

        public ICollection<string> AvailableItemExtensionFields { get; set; }

        public List<BasicInfoConnectionItem> AvailableMasterSecurityConnections { get; set; }
    }

    /// <summary>
    /// The content list starts empty. Output stays null until something assigns it.
    /// </summary>
    public class TestBenchModel
    {
        public TestBenchModel()
        {
            AvailableContentsList = new List<ContentItem>();
        }
        public List<ContentItem> AvailableContentsList { get; set; }
        public int SelectedContentId { get; set; }
        public int MaxDisplayedResults { get; set; }
        public bool LeaveTempFiles { get; set; }
        public bool SkipSecurityStages { get; set; }
        public bool SkipMetadataStages { get; set; }
        public bool SkipFileDataStages { get; set; }
        public string AccessValidationUser { get; set; }
        public string ItemUrl { get; set; }
        public bool OnlyEnumeration { get; set; }
        public TestBenchOutput Output { get; set; }
    }

    public class GroupMappingModel : GroupMappingItem
    {
        public string ConfirmationMessage { get; set; }
        public bool ConfirmUpdate { get; set; }
    }

    public class TroubleshootingModel
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class UserMappingModel : UserMappingItem
    {
        public string ConfirmationMessage { get; set; }
        public bool ConfirmUpdate { get; set; }
    }
    public class WebServiceInfoModel
    {
        public List<KeyValuePair<string, string>> Services { get; set; }
    }

    /// <summary>
    /// Sets DataStores, ConnectorContentTypes and AvailableItemFields to empty collections.
    /// AvailableItemExtensionFields, AvailableMasterSecurityConnections and ConnectorDiscoveryData
    /// stay null.
    /// </summary>
    public class WsConnectionModel : WsConnectionItem
    {
        public WsConnectionModel()
        {
            DataStores = new DataStoreInfo[0];
            ConnectorContentTypes = new List<ConnectorContentType>();
            AvailableItemFields = new string[0];
        }

        public WsConnectorModel ConnectorDiscoveryData { get; set; }

        public List<ConnectorContentType> ConnectorContentTypes { get; set; }
        public DataStoreInfo[] DataStores { get; set; }

        public ICollection<string> AvailableItemFields { get; set; }

        public ICollection<string> AvailableItemExtensionFields { get; set; }

        public List<BasicInfoConnectionItem> AvailableMasterSecurityConnections { get; set; }
    }

    /// <summary>
    /// Forms a tree, because each node lists child nodes of the same type in Items. A new node
    /// starts with no children.
    /// </summary>
    public class ConnectorContentType
    {
        public ConnectorContentType()
        {
            Items = new List<ConnectorContentType>();
        }
        public string Id { get; set; }
        public string Title { get; set; }
        public List<ConnectorContentType> Items { get; set; }
    }

    /// <summary>
    /// The log level starts at TraceLevel.Error unless the caller sets it.
    /// </summary>
    public class WsConnectorGetRepositoriesRequest
    {
        public WsConnectorGetRepositoriesRequest()
        {
            LogLevel = TraceLevel.Error;
        }
        public WsConnectionModel ConnectionInfo { get; set; }
        public TraceLevel LogLevel { get; set; }
    }
}
