/*
 * Converts objects between the older DorbeRex.Search.Service.Interfaces contract types and the V4
 * types of this namespace. UpgradeVersion overloads turn older result objects into V4 ones, and
 * DowngradeVersion overloads turn V4 request objects into the older shape. Nested objects and
 * arrays are converted by calling the matching overload on each element, so one call on a
 * top-level result converts the whole object graph. Enum helpers map members by name and throw
 * NotSupportedException for any value they do not list. Sync tokens cross between versions only
 * through their string form. The class keeps no state, and every call builds new objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// Contains commonly used extension methods
    /// </summary>
    public static class VersionConverter
    {
        #region Upgrade methods
        /// <summary>
        /// Copies Address, Description and Name one to one. The argument is read without a null
        /// check, so callers must pass a non-null instance.
        /// </summary>
        internal static ConnectorDetails UpgradeVersion(this DorbeRex.Search.Service.Interfaces.ConnectorDetails connectorDetails)
        {
            return new ConnectorDetails
            {
                Address = connectorDetails.Address,
                Description = connectorDetails.Description,
                Name = connectorDetails.Name,
            };
        }

        /// <summary>
        /// Flat copy of CanRecover and ErrorMessage. The crawl-return upgrades call this through
        /// ?., so a missing error detail stays null instead of becoming an empty object.
        /// </summary>
        internal static CrawlErrorDetails UpgradeVersion(this DorbeRex.Search.Service.Interfaces.CrawlErrorDetails crawlErrorDetails)
        {
            return new CrawlErrorDetails
            {
                CanRecover = crawlErrorDetails.CanRecover,
                ErrorMessage = crawlErrorDetails.ErrorMessage,
            };
        }

        /// <summary>
        /// Builds a V4 CrawlReturn from a CrawlReturn3 by copying the paging flags and trace text,
        /// converting the error details, items and sync token, and fixing ReCrawl. The sync token
        /// has no null guard, so a CrawlReturn3 whose NextSyncToken is null cannot be converted.
        /// </summary>
        internal static CrawlReturn UpgradeVersion(this CrawlReturn3 crawlReturn)
        {
            var returnValue = new CrawlReturn();
            // With ?. a null ErrorDetails gives a null result; the conversion runs only when error
            // details exist.
            returnValue.ErrorDetails = crawlReturn.ErrorDetails?.UpgradeVersion();
            returnValue.FolderDeleted = crawlReturn.FolderDeleted;
            // A null Items array stays null, and null elements stay null at the same index. For
            // example, [a, null, b] becomes [a', null, b'], where each primed element comes from
            // the CrawlReturnItem overload. Array length and positions are kept.
            returnValue.Items = crawlReturn.Items?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.MoreExist = crawlReturn.MoreExist;
            // There is no ?. here, unlike ErrorDetails and Items. The token is rebuilt from its
            // ToString text by the overload near the end of the class, so NextSyncToken must be
            // non-null.
            returnValue.NextSyncToken = crawlReturn.NextSyncToken.UpgradeVersion();
            // Every upgraded result reports ReCrawl as false. Nothing in the input is read for
            // this value.
            returnValue.ReCrawl = false;
            returnValue.TraceInfo = crawlReturn.TraceInfo;
            return returnValue;
        }

        /// <summary>
        /// Same conversion as the CrawlReturn3 overload, plus a second sync token for the
        /// additional-changes phase. Both tokens are converted without null guards, so both must be
        /// non-null on the input.
        /// </summary>
        internal static FullCrawlFirstPageReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.FullCrawlFirstPageReturn crawlReturn)
        {
            var returnValue = new FullCrawlFirstPageReturn();
            returnValue.ErrorDetails = crawlReturn.ErrorDetails?.UpgradeVersion();
            returnValue.FolderDeleted = crawlReturn.FolderDeleted;
            returnValue.Items = crawlReturn.Items?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.MoreExist = crawlReturn.MoreExist;
            returnValue.NextSyncToken = crawlReturn.NextSyncToken.UpgradeVersion();
            returnValue.ReCrawl = false;
            returnValue.TraceInfo = crawlReturn.TraceInfo;
            // This token also goes through the string-based SyncToken upgrade. A null
            // AdditionalChangesFirstSyncToken fails the same way as a null NextSyncToken.
            returnValue.AdditionalChangesFirstSyncToken = crawlReturn.AdditionalChangesFirstSyncToken.UpgradeVersion();
            return returnValue;
        }

        /// <summary>
        /// Maps the lowercase members of the older item to their PascalCase V4 counterparts.
        /// ChangeIndicator is derived from lastUpdate.ToString(), so two items with the same
        /// lastUpdate get the same indicator text, and the indicator changes only when lastUpdate
        /// changes.
        /// </summary>
        internal static CrawlReturnItem UpgradeVersion(this DorbeRex.Search.Service.Interfaces.CrawlReturnItem crawlReturnItem)
        {
            return new CrawlReturnItem
            {
                DataForDelta = crawlReturnItem.dataForDelta,
                DataStoreTypeId = crawlReturnItem.datastoretypeid,
                Deleted = crawlReturnItem.deleted,
                Encodeid = crawlReturnItem.encodeid,
                Extension = crawlReturnItem.extension,
                FileChanged = crawlReturnItem.fileChanged,
                FolderSubId = crawlReturnItem.foldersubid,
                Id = crawlReturnItem.id,
                IsFolder = crawlReturnItem.isFolder,
                LastUpdate = crawlReturnItem.lastUpdate,
                MetadataChanged = crawlReturnItem.metadataChanged,
                SecurityChanged = crawlReturnItem.securityChanged,
                SubId = crawlReturnItem.subid,
                ChangeIndicator = crawlReturnItem.lastUpdate.ToString(),
            };
        }

        /// <summary>
        /// Copies key and value unchanged. The same lowercase member names appear on both sides.
        /// </summary>
        internal static CustomPair UpgradeVersion(this DorbeRex.Search.Service.Interfaces.CustomPair customPair)
        {
            return new CustomPair
            {
                key = customPair.key,
                value = customPair.value,
            };
        }

        /// <summary>
        /// Rebuilds a parameter pair by choosing the V4 parameter class that matches the runtime
        /// type of Value. Value must be non-null, because its type name is read before any branch.
        /// Each branch copies the shared descriptive fields, and a type that is not handled ends in
        /// NotSupportedException.
        /// </summary>
        internal static CustomParameterPair UpgradeVersion(this DorbeRex.Search.Service.Interfaces.CustomParameterPair customParameterPair)
        {
            // The match uses the simple class name from GetType().Name, compared with nameof. A
            // subclass of one of these parameter types has a different name, so it falls through
            // to the default branch and throws.
            switch (customParameterPair.Value.GetType().Name)
            {
                // String parameters are the only kind whose Mode is carried across. The bool and
                // choice branches copy the other shared fields but not Mode.
                case nameof(DorbeRex.Search.Service.Interfaces.StringParameter):
                    var stringValue = (DorbeRex.Search.Service.Interfaces.StringParameter)customParameterPair.Value;
                    return new CustomParameterPair
                    {
                        Key = customParameterPair.Key,
                        Value = new StringParameter
                        {
                            DefaultValue = stringValue.DefaultValue,
                            Description = stringValue.Description,
                            Disabled = stringValue.Disabled,
                            Enabled = stringValue.Enabled,
                            Id = stringValue.Id,
                            Mode = stringValue.Mode,
                            Prompt = stringValue.Prompt,
                            Required = stringValue.Required,
                            Tab = stringValue.Tab,
                            ValidationExpression = stringValue.ValidationExpression,
                        },
                    };
                case nameof(DorbeRex.Search.Service.Interfaces.BoolParameter):
                    var boolValue = (DorbeRex.Search.Service.Interfaces.BoolParameter)customParameterPair.Value;
                    return new CustomParameterPair
                    {
                        Key = customParameterPair.Key,
                        Value = new BoolParameter
                        {
                            DefaultValue = boolValue.DefaultValue,
                            Description = boolValue.Description,
                            Disabled = boolValue.Disabled,
                            Enabled = boolValue.Enabled,
                            Id = boolValue.Id,
                            Prompt = boolValue.Prompt,
                            Required = boolValue.Required,
                            Tab = boolValue.Tab,
                            ValidationExpression = boolValue.ValidationExpression,
                        }
                    };
                // Choices is read without ?., so a choice parameter with a null Choices array
                // cannot be converted. Each entry becomes a new ChoiceValue with the same Text and
                // Value, in the original order.
                case nameof(DorbeRex.Search.Service.Interfaces.ChoiceParameter):
                    var choiceValue = (DorbeRex.Search.Service.Interfaces.ChoiceParameter)customParameterPair.Value;
                    return new CustomParameterPair
                    {
                        Key = customParameterPair.Key,
                        Value = new ChoiceParameter
                        {
                            DefaultValue = choiceValue.DefaultValue,
                            Description = choiceValue.Description,
                            Disabled = choiceValue.Disabled,
                            Enabled = choiceValue.Enabled,
                            Id = choiceValue.Id,
                            Prompt = choiceValue.Prompt,
                            Required = choiceValue.Required,
                            Tab = choiceValue.Tab,
                            ValidationExpression = choiceValue.ValidationExpression,
                            Choices = choiceValue.Choices.Select(choice =>
                            {
                                return new ChoiceValue
                                {
                                    Text = choice.Text,
                                    Value = choice.Value,
                                };
                            })
                            .ToArray(),
                        }
                    };
                // Reached for any Value whose type name matches none of the three cases. The whole
                // conversion fails instead of dropping that one pair.
                default:
                    throw new NotSupportedException("Invalid parameter type");
            }
        }

        /// <summary>
        /// Field-for-field copy from the lowercase older members to PascalCase V4 members.
        /// MBFlagValue has the same name on both sides. The downgrade overload of DataStoreInfo
        /// performs the reverse mapping.
        /// </summary>
        internal static DataStoreInfo UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DataStoreInfo dataStoreInfo)
        {
            return new DataStoreInfo()
            {
                Alert = dataStoreInfo.alert,
                DefaultViewId = dataStoreInfo.defaultviewid,
                DefaultViewName = dataStoreInfo.defaultviewname,
                Desc = dataStoreInfo.desc,
                Id = dataStoreInfo.id,
                MBFlagValue = dataStoreInfo.MBFlagValue,
                Name = dataStoreInfo.name,
                Owner = dataStoreInfo.owner,
                Server = dataStoreInfo.server,
                TemplateDesc = dataStoreInfo.templatedesc,
                TemplateId = dataStoreInfo.templateid,
            };
        }

        /// <summary>
        /// TraceInfo is set in the initializer, and the data stores, error flag and message are set
        /// afterwards. A null datastores array leaves DataStores null, and null entries stay null
        /// in place.
        /// </summary>
        internal static DataStoreInfoReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DataStoreInfoReturn dataStoreInfoReturn)
        {
            var returnValue = new DataStoreInfoReturn()
            {
                TraceInfo = dataStoreInfoReturn.traceInfo
            };
            // Each non-null entry goes through the DataStoreInfo overload, so [s1, null] becomes
            // [s1', null].
            returnValue.DataStores = dataStoreInfoReturn.datastores?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.Error = dataStoreInfoReturn.error;
            returnValue.ErrorMsg = dataStoreInfoReturn.errorMsg;

            return returnValue;
        }

        /// <summary>
        /// Copies id, name, parentid and system, then converts typedata element by element through
        /// the overload for its element type. A null typedata array leaves TypeData null.
        /// </summary>
        internal static DataStoreType UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DataStoreType dataStoreType)
        {
            var returnValue = new DataStoreType()
            {
                Id = dataStoreType.id,
                Name = dataStoreType.name,
                ParentId = dataStoreType.parentid,
                System = dataStoreType.system,
            };
            returnValue.TypeData = dataStoreType.typedata?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            return returnValue;
        }

        /// <summary>
        /// Same shape as the DataStoreInfoReturn upgrade, with each data store type converted by
        /// the DataStoreType overload above.
        /// </summary>
        internal static DataStoreTypeReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DataStoreTypeReturn dataStoreTypeReturn)
        {
            var returnValue = new DataStoreTypeReturn()
            {
                TraceInfo = dataStoreTypeReturn.traceInfo,
            };
            returnValue.DataStoreTypes = dataStoreTypeReturn.datastoretypes?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.Error = dataStoreTypeReturn.error;
            returnValue.ErrorMsg = dataStoreTypeReturn.errorMsg;

            return returnValue;
        }

        /// <summary>
        /// Copies the discovery description of a connector into V4 form. The object initializer
        /// sets the editability flags and the four numbered bool and choice parameter slots, and
        /// the lambda given to Is sets the rest. Only ConnectionParams and ContentParams are
        /// converted element by element. Every other member is assigned as is, without conversion.
        /// </summary>
        internal static DiscoveryInfo UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DiscoveryInfo discoveryInfo)
        {
            return new DiscoveryInfo
            {
                AuthorEditable = discoveryInfo.AuthorEditable,
                ContainerURLEditable = discoveryInfo.ContainerURLEditable,
                ExtensionEditable = discoveryInfo.ExtensionEditable,
                TitleEditable = discoveryInfo.TitleEditable,
                URLEditable = discoveryInfo.URLEditable,
                AllUsersGroup = discoveryInfo.AllUsersGroup,
                AuthorByDataStore = discoveryInfo.AuthorByDataStore,
                CheckForChangeBasedOnIDOnly = discoveryInfo.CheckForChangeBasedOnIDOnly,
                ConnBoolParam = discoveryInfo.ConnBoolParam,
                ConnBoolParam2 = discoveryInfo.ConnBoolParam2,
                ConnBoolParam3 = discoveryInfo.ConnBoolParam3,
                ConnBoolParam4 = discoveryInfo.ConnBoolParam4,
                ConnBoolParamDefault = discoveryInfo.ConnBoolParamDefault,
                ConnBoolParamDefault2 = discoveryInfo.ConnBoolParamDefault2,
                ConnBoolParamDefault3 = discoveryInfo.ConnBoolParamDefault3,
                ConnBoolParamDefault4 = discoveryInfo.ConnBoolParamDefault4,
                ConnBoolParamDesc = discoveryInfo.ConnBoolParamDesc,
                ConnBoolParamDesc2 = discoveryInfo.ConnBoolParamDesc2,
                ConnBoolParamDesc3 = discoveryInfo.ConnBoolParamDesc3,
                ConnBoolParamDesc4 = discoveryInfo.ConnBoolParamDesc4,
                ConnBoolParamPrompt = discoveryInfo.ConnBoolParamPrompt,
                ConnBoolParamPrompt2 = discoveryInfo.ConnBoolParamPrompt2,
                ConnBoolParamPrompt3 = discoveryInfo.ConnBoolParamPrompt3,
                ConnBoolParamPrompt4 = discoveryInfo.ConnBoolParamPrompt4,
                ConnChoiceParam = discoveryInfo.ConnChoiceParam,
                ConnChoiceParam2 = discoveryInfo.ConnChoiceParam2,
                ConnChoiceParam3 = discoveryInfo.ConnChoiceParam3,
                ConnChoiceParam4 = discoveryInfo.ConnChoiceParam4,
                ConnChoiceParamChoices = discoveryInfo.ConnChoiceParamChoices,
                ConnChoiceParamChoices2 = discoveryInfo.ConnChoiceParamChoices2,
                ConnChoiceParamChoices3 = discoveryInfo.ConnChoiceParamChoices3,
                ConnChoiceParamChoices4 = discoveryInfo.ConnChoiceParamChoices4,
                ConnChoiceParamDefault = discoveryInfo.ConnChoiceParamDefault,
                ConnChoiceParamDefault2 = discoveryInfo.ConnChoiceParamDefault2,
                ConnChoiceParamDefault3 = discoveryInfo.ConnChoiceParamDefault3,
                ConnChoiceParamDefault4 = discoveryInfo.ConnChoiceParamDefault4,
                ConnChoiceParamDesc = discoveryInfo.ConnChoiceParamDesc,
                ConnChoiceParamDesc2 = discoveryInfo.ConnChoiceParamDesc2,
                ConnChoiceParamDesc3 = discoveryInfo.ConnChoiceParamDesc3,
                ConnChoiceParamDesc4 = discoveryInfo.ConnChoiceParamDesc4,
                ConnChoiceParamPrompt = discoveryInfo.ConnChoiceParamPrompt,
                ConnChoiceParamPrompt2 = discoveryInfo.ConnChoiceParamPrompt2,
                ConnChoiceParamPrompt3 = discoveryInfo.ConnChoiceParamPrompt3,
                ConnChoiceParamPrompt4 = discoveryInfo.ConnChoiceParamPrompt4,
                ConnChoiceParamRequired = discoveryInfo.ConnChoiceParamRequired,
                ConnChoiceParamRequired2 = discoveryInfo.ConnChoiceParamRequired2,
                ConnChoiceParamRequired3 = discoveryInfo.ConnChoiceParamRequired3,
                ConnChoiceParamRequired4 = discoveryInfo.ConnChoiceParamRequired4,
            }.Is(returnValue =>
            {
                // Connection parameters go through the CustomParameterPair overload. Any entry
                // whose Value type is not a string, bool or choice parameter makes the whole
                // discovery upgrade throw NotSupportedException.
                returnValue.ConnectionParams = discoveryInfo.ConnectionParams?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.UpgradeVersion();
                }).ToArray();
                returnValue.ConnectorTitle = discoveryInfo.ConnectorTitle;
                returnValue.ConnParam = discoveryInfo.ConnParam;
                returnValue.ConnParam2 = discoveryInfo.ConnParam2;
                returnValue.ConnParam3 = discoveryInfo.ConnParam3;
                returnValue.ConnParam4 = discoveryInfo.ConnParam4;
                returnValue.ConnParamDefault = discoveryInfo.ConnParamDefault;
                returnValue.ConnParamDefault2 = discoveryInfo.ConnParamDefault2;
                returnValue.ConnParamDefault3 = discoveryInfo.ConnParamDefault3;
                returnValue.ConnParamDefault4 = discoveryInfo.ConnParamDefault4;
                returnValue.ConnParamDesc = discoveryInfo.ConnParamDesc;
                returnValue.ConnParamDesc2 = discoveryInfo.ConnParamDesc2;
                returnValue.ConnParamDesc3 = discoveryInfo.ConnParamDesc3;
                returnValue.ConnParamDesc4 = discoveryInfo.ConnParamDesc4;
                returnValue.ConnParamPrompt = discoveryInfo.ConnParamPrompt;
                returnValue.ConnParamPrompt2 = discoveryInfo.ConnParamPrompt2;
                returnValue.ConnParamPrompt3 = discoveryInfo.ConnParamPrompt3;
                returnValue.ConnParamPrompt4 = discoveryInfo.ConnParamPrompt4;
                returnValue.ConnParamRequired = discoveryInfo.ConnParamRequired;
                returnValue.ConnParamRequired2 = discoveryInfo.ConnParamRequired2;
                returnValue.ConnParamRequired3 = discoveryInfo.ConnParamRequired3;
                returnValue.ConnParamRequired4 = discoveryInfo.ConnParamRequired4;
                returnValue.ContentFilter = discoveryInfo.ContentFilter;
                returnValue.ContentFilterDesc = discoveryInfo.ContentFilterDesc;
                returnValue.ContentFilterPrompt = discoveryInfo.ContentFilterPrompt;
                returnValue.ContentFilterRequired = discoveryInfo.ContentFilterRequired;
                // Content parameters follow the same rule as connection parameters: null array
                // stays null, null entries stay null, and each other entry needs a supported
                // parameter type.
                returnValue.ContentParams = discoveryInfo.ContentParams?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.UpgradeVersion();
                }).ToArray();
                // From here on, every member is assigned directly from the source, with no null
                // checks or transformation.
                returnValue.CurrentVersion = discoveryInfo.CurrentVersion;
                returnValue.DataStores = discoveryInfo.DataStores;
                returnValue.DataStoresDesc = discoveryInfo.DataStoresDesc;
                returnValue.DataStoresMultiSelect = discoveryInfo.DataStoresMultiSelect;
                returnValue.DataStoresPrompt = discoveryInfo.DataStoresPrompt;
                returnValue.DefaultAuthorField = discoveryInfo.DefaultAuthorField;
                returnValue.DefaultContainerURLField = discoveryInfo.DefaultContainerURLField;
                returnValue.DefaultExtensionField = discoveryInfo.DefaultExtensionField;
                returnValue.DefaultFileField = discoveryInfo.DefaultFileField;
                returnValue.DefaultSecurityScripts = discoveryInfo.DefaultSecurityScripts;
                returnValue.DefaultTitleField = discoveryInfo.DefaultTitleField;
                returnValue.DefaultURLField = discoveryInfo.DefaultURLField;
                returnValue.DefaultValueForOverridableFields = discoveryInfo.DefaultValueForOverridableFields;
                returnValue.DisableWizard = discoveryInfo.DisableWizard;
                returnValue.FileEditable = discoveryInfo.FileEditable;
                returnValue.GroupGroupsLoad = discoveryInfo.GroupGroupsLoad;
                returnValue.GroupLoad = discoveryInfo.GroupLoad;
                returnValue.GroupLoadAdditionalColumns = discoveryInfo.GroupLoadAdditionalColumns;
                returnValue.GroupLoadAdditionalDesc = discoveryInfo.GroupLoadAdditionalDesc;
                returnValue.GroupLoadAdditionalPrompt = discoveryInfo.GroupLoadAdditionalPrompt;
                returnValue.GroupUsersLoad = discoveryInfo.GroupUsersLoad;
                returnValue.ImpersonateUser = discoveryInfo.ImpersonateUser;
                returnValue.Login = discoveryInfo.Login;
                returnValue.LoginDesc = discoveryInfo.LoginDesc;
                returnValue.LoginPasswordOnly = discoveryInfo.LoginPasswordOnly;
                returnValue.LoginPrompt = discoveryInfo.LoginPrompt;
                returnValue.MailBoxes = discoveryInfo.MailBoxes;
                returnValue.MailboxOwnersIgnore = discoveryInfo.MailboxOwnersIgnore;
                returnValue.MBFilter1 = discoveryInfo.MBFilter1;
                returnValue.MBFilter1Desc = discoveryInfo.MBFilter1Desc;
                returnValue.MBFilter1Prompt = discoveryInfo.MBFilter1Prompt;
                returnValue.MBFilter1Required = discoveryInfo.MBFilter1Required;
                returnValue.MBFilter2 = discoveryInfo.MBFilter2;
                returnValue.MBFilter2Desc = discoveryInfo.MBFilter2Desc;
                returnValue.MBFilter2Prompt = discoveryInfo.MBFilter2Prompt;
                returnValue.MBFilter2Required = discoveryInfo.MBFilter2Required;
                returnValue.MBFilter3 = discoveryInfo.MBFilter3;
                returnValue.MBFilter3Desc = discoveryInfo.MBFilter3Desc;
                returnValue.MBFilter3Prompt = discoveryInfo.MBFilter3Prompt;
                returnValue.MBFilter3Required = discoveryInfo.MBFilter3Required;
                returnValue.MBSegmentation = discoveryInfo.MBSegmentation;
                returnValue.MetaDataByType = discoveryInfo.MetaDataByType;
                returnValue.MultiLoginDelimiter = discoveryInfo.MultiLoginDelimiter;
                returnValue.MultiLoginEnabled = discoveryInfo.MultiLoginEnabled;
                returnValue.MultipleWebServiceOption = discoveryInfo.MultipleWebServiceOption;
                returnValue.Password = discoveryInfo.Password;
                returnValue.PasswordPrompt = discoveryInfo.PasswordPrompt;
                returnValue.PrasswordDesc = discoveryInfo.PrasswordDesc;
                returnValue.RealTimeSecurity = discoveryInfo.RealTimeSecurity;
                returnValue.RealTimeSecurityDesc = discoveryInfo.RealTimeSecurityDesc;
                returnValue.RealTimeSecurityMultiUser = discoveryInfo.RealTimeSecurityMultiUser;
                returnValue.ScrubDataAlways = discoveryInfo.ScrubDataAlways;
                returnValue.Servers = discoveryInfo.Servers;
                returnValue.ServersAutoLoad = discoveryInfo.ServersAutoLoad;
                returnValue.ServersDesc = discoveryInfo.ServersDesc;
                returnValue.ServersMultiSelect = discoveryInfo.ServersMultiSelect;
                returnValue.ServersPrompt = discoveryInfo.ServersPrompt;
                returnValue.SubLicenseCode = discoveryInfo.SubLicenseCode;
                returnValue.SupportsChangeOnlyUpdate = discoveryInfo.SupportsChangeOnlyUpdate;
                returnValue.SupportsIncrementalCrawling = discoveryInfo.SupportsIncrementalCrawling;
                returnValue.SupportsMaxPageSizeParameter = discoveryInfo.SupportsMaxPageSizeParameter;
                returnValue.SupportsNativeACL = discoveryInfo.SupportsNativeACL;
                returnValue.SupportsSecurityOnlyUpdate = discoveryInfo.SupportsSecurityOnlyUpdate;
                returnValue.SupportsTemplates = discoveryInfo.SupportsTemplates;
                returnValue.SupportsTokenBasedEnumeration = discoveryInfo.SupportsTokenBasedEnumeration;
                returnValue.TitleByDataStore = discoveryInfo.TitleByDataStore;
                returnValue.Types = discoveryInfo.Types;
                returnValue.TypesDesc = discoveryInfo.TypesDesc;
                returnValue.TypesFilter = discoveryInfo.TypesFilter;
                returnValue.TypesPrompt = discoveryInfo.TypesPrompt;
                returnValue.UseDeltaForIncremental = discoveryInfo.UseDeltaForIncremental;
                returnValue.UseFullFolderCrawlModel = discoveryInfo.UseFullFolderCrawlModel;
                returnValue.UserLoad = discoveryInfo.UserLoad;
                returnValue.UserLoadAdditionalColumns = discoveryInfo.UserLoadAdditionalColumns;
                returnValue.UserLoadAdditionalDesc = discoveryInfo.UserLoadAdditionalDesc;
                returnValue.UserLoadAdditionalPrompt = discoveryInfo.UserLoadAdditionalPrompt;
            });
        }

        /// <summary>
        /// Copies only ErrorMessage into a new V4 ErrorDetails.
        /// </summary>
        internal static ErrorDetails UpgradeVersion(this DorbeRex.Search.Service.Interfaces.ErrorDetails errorDetails)
        {
            return new ErrorDetails()
            {
                ErrorMessage = errorDetails.ErrorMessage,
            };
        }

        /// <summary>
        /// ErrorDetails is created from errorMsg only when the error flag is set, so a successful
        /// item has a null ErrorDetails.
        /// </summary>
        internal static ItemReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.ItemReturn itemReturn)
        {
            // FileRetType goes through UpgradeEnum, so a fileRetType other than BinaryObject or
            // NoFile throws NotSupportedException before the result is returned.
            var returnValue = new ItemReturn()
            {
                ErrorDetails = itemReturn.error ? new ErrorDetails(itemReturn.errorMsg) : null,
                TraceInfo = itemReturn.traceInfo,
                Author = itemReturn.author,
                Container = itemReturn.container,
                DataStoreTypeID = itemReturn.dataStoreTypeID,
                DataStoreTypeName = itemReturn.dataStoreTypeName,
                FileData = itemReturn.fileData,
                FileExtension = itemReturn.fileExtension,
                FileRetType = UpgradeEnum(itemReturn.fileRetType),
                IsPublic = itemReturn.isPublic,
                LastUpdateDate = itemReturn.lastUpdateDate,
            };
            // Metadata entries are converted through the MetaData overload. Null array and null
            // entries are kept as null.
            returnValue.Metadata = itemReturn.metadata?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.NotFound = itemReturn.notFound;
            // Permissions are built from the four grant and deny lists on the item. The result is
            // never null, even when all four lists are null.
            returnValue.Permissions = UpgradePermissions(itemReturn);
            returnValue.Title = itemReturn.title;
            returnValue.Url = itemReturn.url;

            return returnValue;
        }

        /// <summary>
        /// DataType goes through UpgradeEnum, which throws on unmapped values. SubValues are
        /// converted element by element through their own overload. A null SubValues stays null.
        /// </summary>
        internal static MetaData UpgradeVersion(this DorbeRex.Search.Service.Interfaces.MetaData metaData)
        {
            var returnValue = new MetaData()
            {
                DataType = UpgradeEnum(metaData.DataType),
                Description = metaData.Description,
                IsMultiValue = metaData.IsMultiValue,
                PropertyName = metaData.PropertyName,
            };
            returnValue.SubValues = metaData.SubValues?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            return returnValue;
        }

        /// <summary>
        /// DataType is mapped through UpgradeEnum. Each non-null SubValues entry is upgraded
        /// through the matching overload, so nested values are converted to whatever depth the
        /// input has.
        /// </summary>
        internal static MetaDataValue UpgradeVersion(this DorbeRex.Search.Service.Interfaces.MetaDataValue metaDataValue)
        {
            var returnValue = new MetaDataValue()
            {
                DataType = UpgradeEnum(metaDataValue.DataType),
                Description = metaDataValue.Description,
                DirectCrawlProp = metaDataValue.DirectCrawlProp,
                IsMultiValue = metaDataValue.IsMultiValue,
                PropertyGUID = metaDataValue.PropertyGUID,
                PropertyName = metaDataValue.PropertyName,
            };
            returnValue.SubValues = metaDataValue.SubValues?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            // Value and Values are assigned as is, with no conversion of their contents.
            returnValue.Value = metaDataValue.Value;
            returnValue.Values = metaDataValue.Values;
            return returnValue;
        }

        /// <summary>
        /// Copies traceInfo, error and errorMsg into the PascalCase V4 members.
        /// </summary>
        internal static ReturnInterface UpgradeVersion(this DorbeRex.Search.Service.Interfaces.ReturnInterface returnInterface)
        {
            return new ReturnInterface
            {
                TraceInfo = returnInterface.traceInfo,
                Error = returnInterface.error,
                ErrorMsg = returnInterface.errorMsg
            };
        }

        /// <summary>
        /// Same as the ReturnInterface upgrade, plus the data payload, which is assigned as is.
        /// </summary>
        internal static DataSetReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DataSetReturn returnInterface)
        {
            return new DataSetReturn
            {
                TraceInfo = returnInterface.traceInfo,
                Error = returnInterface.error,
                ErrorMsg = returnInterface.errorMsg,
                Data = returnInterface.data,
            };
        }

        /// <summary>
        /// contentid is set in the initializer, and the remaining identifiers are copied
        /// afterwards. The data store is converted through its own overload only when present; a
        /// null datastore stays null.
        /// </summary>
        internal static SecurityItem UpgradeVersion(this DorbeRex.Search.Service.Interfaces.SecurityItem securityItem)
        {
            var returnValue = new SecurityItem()
            {
                ContentId = securityItem.contentid,
            };
            returnValue.DataStore = securityItem.datastore?.UpgradeVersion();
            returnValue.FolderSubid = securityItem.foldersubid;
            returnValue.Id = securityItem.id;
            returnValue.IndexPos = securityItem.indexpos;
            returnValue.SubId = securityItem.subid;
            returnValue.Validated = securityItem.validated;

            return returnValue;
        }

        /// <summary>
        /// Copies the status members, the flags failed, notEnabled and writetoLog, and the message.
        /// Each non-null security item goes through the SecurityItem overload above.
        /// </summary>
        internal static SecurityItemReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.SecurityItemReturn securityItemReturn)
        {
            var returnValue = new SecurityItemReturn()
            {
                TraceInfo = securityItemReturn.traceInfo,
                Error = securityItemReturn.error,
                ErrorMsg = securityItemReturn.errorMsg,
                Failed = securityItemReturn.failed,
            };
            returnValue.Items = securityItemReturn.items?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.Msg = securityItemReturn.msg;
            returnValue.NotEnabled = securityItemReturn.notEnabled;
            returnValue.WritetoLog = securityItemReturn.writetoLog;

            return returnValue;
        }

        /// <summary>
        /// Copies the trace, error flag, message and values array. The array itself is assigned,
        /// not rebuilt.
        /// </summary>
        internal static StringArrayReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.StringArrayReturn stringArrayReturn)
        {
            return new StringArrayReturn
            {
                TraceInfo = stringArrayReturn.traceInfo,
                Error = stringArrayReturn.error,
                ErrorMsg = stringArrayReturn.errorMsg,
                Values = stringArrayReturn.values,
            };
        }

        /// <summary>
        /// Turns the older identity-info result into a single V4 page. MoreExists is always false
        /// and NextSyncToken is always SyncToken.Empty, so a caller paging on this result stops
        /// after this one page. ErrorDetails is created from errorMsg only when error is set;
        /// otherwise it is null.
        /// </summary>
        internal static SystemIdentityInfoPageReturn UpgradeVersion(this DorbeRex.Search.Service.Interfaces.SystemIdentityInfoReturn systemIdentityInfoReturn)
        {
            var returnValue = new SystemIdentityInfoPageReturn
            {
                ErrorDetails = systemIdentityInfoReturn.error ? new ErrorDetails(systemIdentityInfoReturn.errorMsg) : null,
                MoreExists = false,
                NextSyncToken = SyncToken.Empty,
                TraceInfo = systemIdentityInfoReturn.traceInfo,
            };
            // Items are collected into a List rather than an array. Unlike the other element
            // conversions, there is no null check per element, so every entry of items must be
            // non-null. A null items array leaves Items null.
            returnValue.Items = systemIdentityInfoReturn.items?.Select(item =>
            {
                // Active and ActiveDirectoryId are set in the initializer. Info, Name and UniqueId
                // are assigned in the lambda given to Is.
                return new SystemIdentityInfo
                {
                    Active = item.Active,
                    ActiveDirectoryId = item.ActiveDirectoryId,
                }.Is(returnItem =>
                {
                    // Each non-null info entry is upgraded through its own overload, and null
                    // entries stay null in place.
                    returnItem.Info = item.info?.Select(p =>
                    {
                        if (p == null)
                            return null;
                        else
                            return p.UpgradeVersion();
                    }).ToArray();
                    returnItem.Name = item.Name;
                    returnItem.UniqueId = item.UniqueId;
                });
            }).ToList();
            return returnValue;
        }

        /// <summary>
        /// Converts both detailedServices and services element by element, each through the
        /// overload for its element type. A null array stays null, and a null element stays null at
        /// its index.
        /// </summary>
        internal static WebServiceInfo UpgradeVersion(this DorbeRex.Search.Service.Interfaces.WebServiceInfo webServiceInfo)
        {
            var returnValue = new WebServiceInfo()
            {
                TraceInfo = webServiceInfo.traceInfo,
            };
            returnValue.DetailedServices = webServiceInfo.detailedServices?.Select(x => 
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();
            returnValue.Error = webServiceInfo.error;
            returnValue.ErrorMsg = webServiceInfo.errorMsg;
            returnValue.Services = webServiceInfo.services?.Select(x => 
            {
                if (x == null)
                    return null;
                else
                    return x.UpgradeVersion();
            }).ToArray();

            return returnValue;
        }
        #endregion Upgrade methods

        #region Upgrade helper methods
        /// <summary>
        /// Counterpart of the DiscoveryInfo upgrade for data-store-level discovery. It uses the
        /// same split between the object initializer and the Is lambda. It copies the numbered
        /// connector parameter slots, connection and content parameters, content filter, login and
        /// password prompts, server and data store prompts, and a few flags such as DisableWizard
        /// and SupportsTemplates.
        /// </summary>
        internal static DSDiscoveryInfo UpgradeVersion(this DorbeRex.Search.Service.Interfaces.DSDiscoveryInfo discoveryInfo)
        {
            return new DSDiscoveryInfo
            {
                ConnBoolParam = discoveryInfo.ConnBoolParam,
                ConnBoolParam2 = discoveryInfo.ConnBoolParam2,
                ConnBoolParam3 = discoveryInfo.ConnBoolParam3,
                ConnBoolParam4 = discoveryInfo.ConnBoolParam4,
                ConnBoolParamDefault = discoveryInfo.ConnBoolParamDefault,
                ConnBoolParamDefault2 = discoveryInfo.ConnBoolParamDefault2,
                ConnBoolParamDefault3 = discoveryInfo.ConnBoolParamDefault3,
                ConnBoolParamDefault4 = discoveryInfo.ConnBoolParamDefault4,
                ConnBoolParamDesc = discoveryInfo.ConnBoolParamDesc,
                ConnBoolParamDesc2 = discoveryInfo.ConnBoolParamDesc2,
                ConnBoolParamDesc3 = discoveryInfo.ConnBoolParamDesc3,
                ConnBoolParamDesc4 = discoveryInfo.ConnBoolParamDesc4,
                ConnBoolParamPrompt = discoveryInfo.ConnBoolParamPrompt,
                ConnBoolParamPrompt2 = discoveryInfo.ConnBoolParamPrompt2,
                ConnBoolParamPrompt3 = discoveryInfo.ConnBoolParamPrompt3,
                ConnBoolParamPrompt4 = discoveryInfo.ConnBoolParamPrompt4,
                ConnChoiceParam = discoveryInfo.ConnChoiceParam,
                ConnChoiceParam2 = discoveryInfo.ConnChoiceParam2,
                ConnChoiceParam3 = discoveryInfo.ConnChoiceParam3,
                ConnChoiceParam4 = discoveryInfo.ConnChoiceParam4,
                ConnChoiceParamChoices = discoveryInfo.ConnChoiceParamChoices,
                ConnChoiceParamChoices2 = discoveryInfo.ConnChoiceParamChoices2,
                ConnChoiceParamChoices3 = discoveryInfo.ConnChoiceParamChoices3,
                ConnChoiceParamChoices4 = discoveryInfo.ConnChoiceParamChoices4,
                ConnChoiceParamDefault = discoveryInfo.ConnChoiceParamDefault,
                ConnChoiceParamDefault2 = discoveryInfo.ConnChoiceParamDefault2,
                ConnChoiceParamDefault3 = discoveryInfo.ConnChoiceParamDefault3,
                ConnChoiceParamDefault4 = discoveryInfo.ConnChoiceParamDefault4,
                ConnChoiceParamDesc = discoveryInfo.ConnChoiceParamDesc,
                ConnChoiceParamDesc2 = discoveryInfo.ConnChoiceParamDesc2,
                ConnChoiceParamDesc3 = discoveryInfo.ConnChoiceParamDesc3,
                ConnChoiceParamDesc4 = discoveryInfo.ConnChoiceParamDesc4,
                ConnChoiceParamPrompt = discoveryInfo.ConnChoiceParamPrompt,
                ConnChoiceParamPrompt2 = discoveryInfo.ConnChoiceParamPrompt2,
                ConnChoiceParamPrompt3 = discoveryInfo.ConnChoiceParamPrompt3,
                ConnChoiceParamPrompt4 = discoveryInfo.ConnChoiceParamPrompt4,
                ConnChoiceParamRequired = discoveryInfo.ConnChoiceParamRequired,
                ConnChoiceParamRequired2 = discoveryInfo.ConnChoiceParamRequired2,
                ConnChoiceParamRequired3 = discoveryInfo.ConnChoiceParamRequired3,
                ConnChoiceParamRequired4 = discoveryInfo.ConnChoiceParamRequired4,
            }.Is(returnValue =>
            {
                // Connection parameters need a Value type the CustomParameterPair overload
                // handles. Otherwise the whole DSDiscoveryInfo upgrade throws.
                returnValue.ConnectionParams = discoveryInfo.ConnectionParams?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.UpgradeVersion();
                }).ToArray();
                returnValue.ConnectorTitle = discoveryInfo.ConnectorTitle;
                returnValue.ConnParam = discoveryInfo.ConnParam;
                returnValue.ConnParam2 = discoveryInfo.ConnParam2;
                returnValue.ConnParam3 = discoveryInfo.ConnParam3;
                returnValue.ConnParam4 = discoveryInfo.ConnParam4;
                returnValue.ConnParamDefault = discoveryInfo.ConnParamDefault;
                returnValue.ConnParamDefault2 = discoveryInfo.ConnParamDefault2;
                returnValue.ConnParamDefault3 = discoveryInfo.ConnParamDefault3;
                returnValue.ConnParamDefault4 = discoveryInfo.ConnParamDefault4;
                returnValue.ConnParamDesc = discoveryInfo.ConnParamDesc;
                returnValue.ConnParamDesc2 = discoveryInfo.ConnParamDesc2;
                returnValue.ConnParamDesc3 = discoveryInfo.ConnParamDesc3;
                returnValue.ConnParamDesc4 = discoveryInfo.ConnParamDesc4;
                returnValue.ConnParamPrompt = discoveryInfo.ConnParamPrompt;
                returnValue.ConnParamPrompt2 = discoveryInfo.ConnParamPrompt2;
                returnValue.ConnParamPrompt3 = discoveryInfo.ConnParamPrompt3;
                returnValue.ConnParamPrompt4 = discoveryInfo.ConnParamPrompt4;
                returnValue.ConnParamRequired = discoveryInfo.ConnParamRequired;
                returnValue.ConnParamRequired2 = discoveryInfo.ConnParamRequired2;
                returnValue.ConnParamRequired3 = discoveryInfo.ConnParamRequired3;
                returnValue.ConnParamRequired4 = discoveryInfo.ConnParamRequired4;
                returnValue.ContentFilter = discoveryInfo.ContentFilter;
                returnValue.ContentFilterDesc = discoveryInfo.ContentFilterDesc;
                returnValue.ContentFilterPrompt = discoveryInfo.ContentFilterPrompt;
                returnValue.ContentFilterRequired = discoveryInfo.ContentFilterRequired;
                // Content parameters are handled the same way as connection parameters. Null
                // arrays and null entries pass through as null.
                returnValue.ContentParams = discoveryInfo.ContentParams?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.UpgradeVersion();
                }).ToArray();
                returnValue.CurrentVersion = discoveryInfo.CurrentVersion;
                returnValue.DataStores = discoveryInfo.DataStores;
                returnValue.DataStoresDesc = discoveryInfo.DataStoresDesc;
                returnValue.DataStoresPrompt = discoveryInfo.DataStoresPrompt;
                returnValue.DisableWizard = discoveryInfo.DisableWizard;
                returnValue.ImpersonateUser = discoveryInfo.ImpersonateUser;
                returnValue.Login = discoveryInfo.Login;
                returnValue.LoginDesc = discoveryInfo.LoginDesc;
                returnValue.LoginPasswordOnly = discoveryInfo.LoginPasswordOnly;
                returnValue.LoginPrompt = discoveryInfo.LoginPrompt;
                returnValue.MultiLoginDelimiter = discoveryInfo.MultiLoginDelimiter;
                returnValue.MultiLoginEnabled = discoveryInfo.MultiLoginEnabled;
                returnValue.Password = discoveryInfo.Password;
                returnValue.PasswordPrompt = discoveryInfo.PasswordPrompt;
                returnValue.PrasswordDesc = discoveryInfo.PrasswordDesc;
                returnValue.ScrubDataAlways = discoveryInfo.ScrubDataAlways;
                returnValue.Servers = discoveryInfo.Servers;
                returnValue.ServersAutoLoad = discoveryInfo.ServersAutoLoad;
                returnValue.ServersDesc = discoveryInfo.ServersDesc;
                returnValue.ServersPrompt = discoveryInfo.ServersPrompt;
                returnValue.SubLicenseCode = discoveryInfo.SubLicenseCode;
                returnValue.SupportsTemplates = discoveryInfo.SupportsTemplates;
            });
        }

        /// <summary>
        /// Maps each of the eight listed older members to the V4 member of the same name. Any other
        /// value, such as an integer cast to the enum, throws NotSupportedException. MetaData and
        /// MetaDataValue upgrades depend on this.
        /// </summary>
        internal static MetaDataTypeEnum UpgradeEnum(DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum metaDataTypeEnum)
        {
            switch (metaDataTypeEnum)
            {
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.String:
                    return MetaDataTypeEnum.String;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Bool:
                    return MetaDataTypeEnum.Bool;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Double:
                    return MetaDataTypeEnum.Double;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Integer:
                    return MetaDataTypeEnum.Integer;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Date:
                    return MetaDataTypeEnum.Date;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Table:
                    return MetaDataTypeEnum.Table;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.Row:
                    return MetaDataTypeEnum.Row;
                case DorbeRex.Search.Service.Interfaces.MetaDataTypeEnum.File:
                    return MetaDataTypeEnum.File;
                default:
                    throw new NotSupportedException("Unsupported enum value");
            }
        }

        /// <summary>
        /// Handles only BinaryObject and NoFile. Every other value throws, which makes the
        /// ItemReturn upgrade that calls it fail.
        /// </summary>
        internal static FileReturnType UpgradeEnum(DorbeRex.Search.Service.Interfaces.FileReturnType fileReturnType)
        {
            switch (fileReturnType)
            {
                case DorbeRex.Search.Service.Interfaces.FileReturnType.BinaryObject:
                    return FileReturnType.BinaryObject;
                case DorbeRex.Search.Service.Interfaces.FileReturnType.NoFile:
                    return FileReturnType.NoFile;
                default:
                    throw new NotSupportedException("Unsupported enum value");
            }
        }

        /// <summary>
        /// Flattens the four identity lists into one list of Permission entries, all with
        /// AccessLevel.ViewItemContent. Order is user grants, user denies, group grants, group
        /// denies. For example, grantUsers ["a","b"] with denyGroups ["g"] and the other two null
        /// gives three entries: Grant/User "a", Grant/User "b", Deny/Group "g". Duplicates are
        /// kept, and an empty list adds nothing.
        /// </summary>
        internal static List<Permission> UpgradePermissions(DorbeRex.Search.Service.Interfaces.ItemReturn itemReturn)
        {
            var returnValue = new List<Permission>();
            // Each list is added only when non-null, so a missing list contributes no entries
            // instead of throwing inside AddRange.
            if (itemReturn.grantUsers != null)
            {
                returnValue.AddRange(itemReturn.grantUsers?.Select(u =>
                {
                    return new Permission
                    {
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Grant,
                        IdentityType = IdentityType.User,
                        IdentityId = u,
                    };
                }));
            }
            // Deny entries for users keep the same access level as grants; only AccessType
            // differs.
            if (itemReturn.denyUser != null)
            {
                returnValue.AddRange(itemReturn.denyUser?.Select(u =>
                {
                    return new Permission
                    {
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Deny,
                        IdentityType = IdentityType.User,
                        IdentityId = u,
                    };
                }));
            }
            // Group identities are marked IdentityType.Group, so the same identifier string in a
            // user list and a group list yields two distinct permissions.
            if (itemReturn.grantGroups != null)
            {
                returnValue.AddRange(itemReturn.grantGroups?.Select(g =>
                {
                    return new Permission
                    {
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Grant,
                        IdentityType = IdentityType.Group,
                        IdentityId = g,
                    };
                }));
            }
            // Group denies are appended last, after all grants and user denies.
            if (itemReturn.denyGroups != null)
            {
                returnValue.AddRange(itemReturn.denyGroups?.Select(g =>
                {
                    return new Permission
                    {
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Deny,
                        IdentityType = IdentityType.Group,
                        IdentityId = g,
                    };
                }));
            }
            return returnValue;
        }
        #endregion Upgrade helper methods

        #region Downgrade methods
        /// <summary>
        /// Downgrades the request filter for additional changes. CustomFilter and LastUpdateFilter
        /// are copied directly, and DataStoreTypeFilter is converted only when present. Its
        /// FilterAction must be one of the three values DowngradeEnum accepts.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.AdditionalChangesRequestFilters DowngradeVersion(this AdditionalChangesRequestFilters additionalChangesRequestFilters)
        {
            return new DorbeRex.Search.Service.Interfaces.AdditionalChangesRequestFilters
            {
                CustomFilter = additionalChangesRequestFilters.CustomFilter,
                DataStoreTypeFilter = additionalChangesRequestFilters.DataStoreTypeFilter?.DowngradeVersion(),
                LastUpdateFilter = additionalChangesRequestFilters.LastUpdateFilter,
            };
        }

        /// <summary>
        /// Copies both the lowercase key/value and the PascalCase Key/Value members. Both pairs are
        /// carried across independently.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.BoolPair DowngradeVersion(this BoolPair boolPair)
        {
            return new DorbeRex.Search.Service.Interfaces.BoolPair
            {
                key = boolPair.key,
                Key = boolPair.Key,
                value = boolPair.value,
                Value = boolPair.Value,
            };
        }

        /// <summary>
        /// Same as the BoolPair downgrade: both spellings of key and value are copied
        /// independently.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.ChoicePair DowngradeVersion(this ChoicePair choicePair)
        {
            return new DorbeRex.Search.Service.Interfaces.ChoicePair
            {
                key = choicePair.key,
                Key = choicePair.Key,
                value = choicePair.value,
                Value = choicePair.Value,
            };
        }

        /// <summary>
        /// TraceLevel is assigned directly here rather than through the TraceLevel DowngradeEnum
        /// helper.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.CommonRequestParameters DowngradeVersion(this CommonRequestParameters commonRequestParameters)
        {
            return new DorbeRex.Search.Service.Interfaces.CommonRequestParameters
            {
                TraceLevel = commonRequestParameters.TraceLevel,
            };
        }

        /// <summary>
        /// Builds the older connection object from the V4 one. All assignments happen inside the Is
        /// lambda. BoolParameter, ChoiceParameter and StringParameter arrays are converted element
        /// by element, keeping null arrays and null entries. The numbered custom parameters,
        /// credentials, servers and site are copied from PascalCase to the lowercase older members.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.ConnectionInfo DowngradeVersion(this ConnectionInfo connectionInfo)
        {
            return new DorbeRex.Search.Service.Interfaces.ConnectionInfo().Is(returnValue =>
            {
                returnValue.BoolParameter = connectionInfo.BoolParameter?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.DowngradeVersion();
                }).ToArray();
                returnValue.ChoiceParameter = connectionInfo.ChoiceParameter?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.DowngradeVersion();
                }).ToArray();
                returnValue.customboolparam = connectionInfo.CustomBoolParam;
                returnValue.customboolparam2 = connectionInfo.CustomBoolParam2;
                returnValue.customboolparam3 = connectionInfo.CustomBoolParam3;
                returnValue.customboolparam4 = connectionInfo.CustomBoolParam4;
                returnValue.customchoiceval = connectionInfo.CustomChoiceVal;
                returnValue.customchoiceval2 = connectionInfo.CustomChoiceVal2;
                returnValue.customchoiceval3 = connectionInfo.CustomChoiceVal3;
                returnValue.customchoiceval4 = connectionInfo.CustomChoiceVal4;
                returnValue.customparam = connectionInfo.CustomParam;
                returnValue.customparam2 = connectionInfo.CustomParam2;
                returnValue.customparam3 = connectionInfo.CustomParam3;
                returnValue.customparam4 = connectionInfo.CustomParam4;
                returnValue.StringParameter = connectionInfo.StringParameter?.Select(x =>
                {
                    if (x == null)
                        return null;
                    else
                        return x.DowngradeVersion();
                }).ToArray();
                returnValue.account = connectionInfo.Account;
                returnValue.connectionId = connectionInfo.ConnectionId;
                returnValue.password = connectionInfo.Password;
                returnValue.scrubAllData = connectionInfo.ScrubAllData;
                returnValue.servers = connectionInfo.Servers;
                returnValue.sourceSite = connectionInfo.SourceSite;
            });
        }

        /// <summary>
        /// Connection and DataStore are downgraded only when present. CustomParameters entries go
        /// through the CustomPair downgrade, keeping null arrays and null entries. The remaining
        /// identifiers and PreviousCrawlStartTime are copied directly.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.CrawlRequestDetails DowngradeVersion(this CrawlRequestDetails crawlRequestDetails)
        {
            var returnValue = new DorbeRex.Search.Service.Interfaces.CrawlRequestDetails()
            {
                Connection = crawlRequestDetails.Connection?.DowngradeVersion(),
                ContentSourceId = crawlRequestDetails.ContentSourceId,
                Crawler = crawlRequestDetails.Crawler,
                CrawlId = crawlRequestDetails.CrawlId,
            };
            returnValue.CustomParameters = crawlRequestDetails.CustomParameters?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.DowngradeVersion();
            }).ToArray();
            returnValue.DataStore = crawlRequestDetails.DataStore?.DowngradeVersion();
            returnValue.FolderSubId = crawlRequestDetails.FolderSubId;
            returnValue.PreviousCrawlStartTime = crawlRequestDetails.PreviousCrawlStartTime;

            return returnValue;
        }

        /// <summary>
        /// AllowedExtensions and CustomFilter are set in the initializer. DataStoreTypeFilter,
        /// LastUpdateFilter and MaxFileSize are set in the Is lambda. A null DataStoreTypeFilter
        /// stays null.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.CrawlRequestFilters DowngradeVersion(this CrawlRequestFilters crawlRequestFilters)
        {
            return new DorbeRex.Search.Service.Interfaces.CrawlRequestFilters
            {
                AllowedExtensions = crawlRequestFilters.AllowedExtensions,
                CustomFilter = crawlRequestFilters.CustomFilter,
            }.Is(returnValue =>
            {
                returnValue.DataStoreTypeFilter = crawlRequestFilters.DataStoreTypeFilter?.DowngradeVersion();
                returnValue.LastUpdateFilter = crawlRequestFilters.LastUpdateFilter;
                returnValue.MaxFileSize = crawlRequestFilters.MaxFileSize;
            });
        }

        /// <summary>
        /// Reverse of the CustomPair upgrade, copying key and value unchanged.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.CustomPair DowngradeVersion(this CustomPair customPair)
        {
            return new DorbeRex.Search.Service.Interfaces.CustomPair
            {
                key = customPair.key,
                value = customPair.value,
            };
        }

        /// <summary>
        /// Reverse of the DataStoreInfo upgrade, mapping each PascalCase member back to its
        /// lowercase older name.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.DataStoreInfo DowngradeVersion(this DataStoreInfo dataStoreInfo)
        {
            return new DorbeRex.Search.Service.Interfaces.DataStoreInfo()
            {
                alert = dataStoreInfo.Alert,
                defaultviewid = dataStoreInfo.DefaultViewId,
                defaultviewname = dataStoreInfo.DefaultViewName,
                desc = dataStoreInfo.Desc,
                id = dataStoreInfo.Id,
                MBFlagValue = dataStoreInfo.MBFlagValue,
                name = dataStoreInfo.Name,
                owner = dataStoreInfo.Owner,
                server = dataStoreInfo.Server,
                templatedesc = dataStoreInfo.TemplateDesc,
                templateid = dataStoreInfo.TemplateId,
            };
        }

        /// <summary>
        /// The DataStoreTypes collection is assigned as is. FilterAction goes through
        /// DowngradeEnum, which throws for values other than IncludeAll, IncludeOnly and
        /// ExcludeOnly.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.DataStoreTypeFilter DowngradeVersion(this DataStoreTypeFilter dataStoreTypeFilter)
        {
            return new DorbeRex.Search.Service.Interfaces.DataStoreTypeFilter
            {
                dataStoreTypes = dataStoreTypeFilter.DataStoreTypes,
                filterAction = DowngradeEnum(dataStoreTypeFilter.FilterAction)
            };
        }

        /// <summary>
        /// Same steps as the CrawlRequestDetails downgrade, plus the item Id and Subid.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.ItemDataRequestDetails DowngradeVersion(this ItemDataRequestDetails itemDataRequestDetails)
        {
            var returnValue = new DorbeRex.Search.Service.Interfaces.ItemDataRequestDetails()
            {
                Connection = itemDataRequestDetails.Connection?.DowngradeVersion(),
                ContentSourceId = itemDataRequestDetails.ContentSourceId,
                Crawler = itemDataRequestDetails.Crawler,
                CrawlId = itemDataRequestDetails.CrawlId,
            };
            returnValue.CustomParameters = itemDataRequestDetails.CustomParameters?.Select(x =>
            {
                if (x == null)
                    return null;
                else
                    return x.DowngradeVersion();
            }).ToArray();
            returnValue.DataStore = itemDataRequestDetails.DataStore?.DowngradeVersion();
            returnValue.FolderSubId = itemDataRequestDetails.FolderSubId;
            returnValue.Id = itemDataRequestDetails.Id;
            returnValue.PreviousCrawlStartTime = itemDataRequestDetails.PreviousCrawlStartTime;
            returnValue.Subid = itemDataRequestDetails.Subid;

            return returnValue;
        }

        /// <summary>
        /// Copies both the lowercase and PascalCase key and value members, like the BoolPair and
        /// ChoicePair downgrades.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.StringPair DowngradeVersion(this StringPair stringPair)
        {
            return new DorbeRex.Search.Service.Interfaces.StringPair
            {
                key = stringPair.key,
                Key = stringPair.Key,
                value = stringPair.value,
                Value = stringPair.Value,
            };
        }

        /// <summary>
        /// The older token is built from the V4 token's ToString text, so only what that text holds
        /// is carried across. A null token is not checked for here; callers use ?. where the token
        /// is optional.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.SyncToken DowngradeVersion(this SyncToken syncToken)
        {
            return new DorbeRex.Search.Service.Interfaces.SyncToken(syncToken.ToString());
        }

        /// <summary>
        /// Reverse of the SecurityItem upgrade. The data store is downgraded only when present, and
        /// every other member is copied directly.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.SecurityItem DowngradeVersion(this SecurityItem securityItem)
        {
            var returnValue = new DorbeRex.Search.Service.Interfaces.SecurityItem()
            {
                contentid = securityItem.ContentId,
            };
            returnValue.datastore = securityItem.DataStore?.DowngradeVersion();
            returnValue.foldersubid = securityItem.FolderSubid;
            returnValue.id = securityItem.Id;
            returnValue.indexpos = securityItem.IndexPos;
            returnValue.subid = securityItem.SubId;
            returnValue.validated = securityItem.Validated;

            return returnValue;
        }

        /// <summary>
        /// Maps the three V4 filter actions to the older members of the same name. Any other value
        /// throws NotSupportedException.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.DataStoreTypeFilterEnum DowngradeEnum(DataStoreTypeFilterEnum dataStoreTypeFilterEnum)
        {
            switch (dataStoreTypeFilterEnum)
            {
                case DataStoreTypeFilterEnum.IncludeAll:
                    return DorbeRex.Search.Service.Interfaces.DataStoreTypeFilterEnum.IncludeAll;
                case DataStoreTypeFilterEnum.IncludeOnly:
                    return DorbeRex.Search.Service.Interfaces.DataStoreTypeFilterEnum.IncludeOnly;
                case DataStoreTypeFilterEnum.ExcludeOnly:
                    return DorbeRex.Search.Service.Interfaces.DataStoreTypeFilterEnum.ExcludeOnly;
                default:
                    throw new NotSupportedException("Unsupported enum value");
            }
        }

        /// <summary>
        /// Maps Error, Warning and Trace by name. Any other value throws NotSupportedException.
        /// </summary>
        internal static DorbeRex.Search.Service.Interfaces.TraceLevel DowngradeEnum(TraceLevel traceLevel)
        {
            switch (traceLevel)
            {
                case TraceLevel.Error:
                    return DorbeRex.Search.Service.Interfaces.TraceLevel.Error;
                case TraceLevel.Warning:
                    return DorbeRex.Search.Service.Interfaces.TraceLevel.Warning;
                case TraceLevel.Trace:
                    return DorbeRex.Search.Service.Interfaces.TraceLevel.Trace;
                default:
                    throw new NotSupportedException("Unsupported enum value");
            }
        }
        #endregion Downgrade methods

        #region Common helper methods
        /// <summary>
        /// Rebuilds a V4 token from the older token's ToString text. It is called without null
        /// guards by the crawl-return upgrades, so a null token fails when ToString is called.
        /// </summary>
        internal static SyncToken UpgradeVersion(this DorbeRex.Search.Service.Interfaces.SyncToken syncToken)
        {
            return new SyncToken(syncToken.ToString());
        }
        #endregion
    }
}
