/*
 * Builds view models for configuring a web-service connector from a DiscoveryInfo description. The
 * constructor that takes DiscoveryInfo does five things: it copies flags and texts, serializes the
 * whole description into DiscoveryXml, creates a login parameter only when login is advertised,
 * wraps each standard item field as an editable flag plus a default value, and asks
 * CreateCustomParameters for the list of enabled custom parameters. CreateCustomParameters turns
 * each enabled numbered slot into a CustomParameterModel and then rewrites every Id to include its
 * category and type. WsConnectorDiscoverRequest carries the URL and credentials for the discovery
 * call itself.
 */
using System;
using System.Collections.Generic;
using System.Web;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.WebApp.Models
{
    public class WsConnectorModel
    {
        #region Constructors
        /// <summary>
        /// Creates only Extension, ItemContainerUrl and ItemUrl; ItemTitle, ItemAuthor, ItemData,
        /// CustomParameters and LoginPasswordParameter stay null until assigned, so code reading a
        /// model built this way must cope with null.
        /// </summary>
        public WsConnectorModel()
        {
            this.Extension = new ConnectorStandardParameterModel();
            this.ItemContainerUrl = new ConnectorStandardParameterModel();
            this.ItemUrl = new ConnectorStandardParameterModel();
        }

        /// <summary>
        /// Fills the model from a discovery result; wsDiscoveryInfo must not be null because its
        /// members are read at once, and url is stored as passed rather than taken from the
        /// discovery data.
        /// </summary>
        public WsConnectorModel(DiscoveryInfo wsDiscoveryInfo,
            string url)
        {
            this.Title       = wsDiscoveryInfo.ConnectorTitle;
            this.Version     = wsDiscoveryInfo.CurrentVersion;
            this.CustomParameters = CreateCustomParameters(wsDiscoveryInfo);
            // DiscoveryXml keeps the complete discovery description as text, so members this model
            // does not copy remain available from it.
            this.DiscoveryXml = SerializationHelpers.Serialize(wsDiscoveryInfo);

            this.Url              = url;
            // SupportsRepositories is taken from DataStores and SupportsDatastoresSync from
            // MailBoxes; keep this mapping when touching either side.
            this.SupportsRepositories   = wsDiscoveryInfo.DataStores;
            this.SupportsDatastoresSync = wsDiscoveryInfo.MailBoxes;
            this.TypesFilter            = wsDiscoveryInfo.TypesFilter;

            this.DisableWizard   = wsDiscoveryInfo.DisableWizard ? wsDiscoveryInfo.DisableWizard
                                                           : false;

                       
            // When login is not advertised LoginPasswordParameter stays null; when it is, the
            // parameter is always required, uses a custom editor in the Repository category, and
            // PasswordOnly follows LoginPasswordOnly.
            if (wsDiscoveryInfo.Login)
            {
                LoginPasswordParameter = new AuthParameterModel
                                         {
                                             Category          = CustomParamCategory.Repository,
                                             Type              = CustomParameterType.CustomEditor,
                                             Title             = wsDiscoveryInfo.LoginPrompt,
                                             PasswordPrompt    = wsDiscoveryInfo.PasswordPrompt,
                                             Description       = wsDiscoveryInfo.LoginDesc,
                                             IsRequired        = true,
                                             PasswordOnly      = wsDiscoveryInfo.LoginPasswordOnly
                                         };
            }

            // Extension's default is a fixed bracketed token written here, not a discovery value;
            // only its editability comes from discovery.
            this.Extension = new ConnectorStandardParameterModel
                {
                    IsEditable   = wsDiscoveryInfo.ExtensionEditable,
                    DefaultValue = "[SPW_FILEEXTENSION]"
                };

            // Container URL, URL, title and author all follow one pattern: the discovery editable
            // flag paired with the matching discovery default field value.
            this.ItemContainerUrl = new ConnectorStandardParameterModel
                {
                    IsEditable   = wsDiscoveryInfo.ContainerURLEditable,
                    DefaultValue = wsDiscoveryInfo.DefaultContainerURLField
                };
            
            this.ItemUrl = new ConnectorStandardParameterModel
                {
                    IsEditable   = wsDiscoveryInfo.URLEditable,
                    DefaultValue = wsDiscoveryInfo.DefaultURLField
                };

            this.ItemTitle = new ConnectorStandardParameterModel
                {
                    IsEditable   = wsDiscoveryInfo.TitleEditable,
                    DefaultValue = wsDiscoveryInfo.DefaultTitleField
                };

            this.ItemAuthor = new ConnectorStandardParameterModel
                {
                    IsEditable   = wsDiscoveryInfo.AuthorEditable,
                    DefaultValue = wsDiscoveryInfo.DefaultAuthorField
                };

            // ItemData is editable in every case; only its default value comes from
            // DefaultFileField.
            this.ItemData = new ConnectorStandardParameterModel
                                {
                                    IsEditable = true,
                                    DefaultValue = wsDiscoveryInfo.DefaultFileField
                                };
            
        }
        #endregion

        #region Public Properties
        public string Title { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Produced by CreateCustomParameters, so every Id here has the category-type-slot form,
        /// not a bare slot number.
        /// </summary>
        public List<CustomParameterModel> CustomParameters { get; set; }
        public string DiscoveryXml { get; set; }
        public bool SupportsRepositories { get; set; }
        public bool DisableWizard { get; set; }
        public bool SupportsDatastoresSync { get; set; }
        public bool TypesFilter { get; set; }

        /// <summary>
        /// Special property to describe repo login/password parameter
        /// can only be of custom editor type
        /// </summary>
        public AuthParameterModel LoginPasswordParameter { get; set; }

        //standard connector parameters
        public ConnectorStandardParameterModel Extension { get; set; }
        public ConnectorStandardParameterModel ItemContainerUrl { get; set; }
        public ConnectorStandardParameterModel ItemUrl { get; set; }
        public ConnectorStandardParameterModel ItemTitle { get; set; }
        public ConnectorStandardParameterModel ItemAuthor { get; set; }
        public ConnectorStandardParameterModel ItemData { get; set; }
        
        /// <summary>
        /// Neither constructor sets this or GroupLoadScript; both stay null until assigned
        /// elsewhere.
        /// </summary>
        public string UserLoadScript { get; set; }
        public string GroupLoadScript { get; set; }
        #endregion

        /// <summary>
        /// Checks fixed slots in a set order: text 1-2, checkbox 1-2, text 3-4, checkbox 3-4,
        /// drop-down 1-4, mailbox filters 1-3, then the content filter. It adds one model for each
        /// slot whose flag is set, and the returned list keeps that order. The list is empty, not
        /// null, when no flag is set.
        /// </summary>
        private static List<CustomParameterModel> CreateCustomParameters(DiscoveryInfo Discovery)
        {
            List<CustomParameterModel> list = new List<CustomParameterModel>();

            //connector parameters
            if (Discovery.ConnParam)
                            {
                                // Connector text parameters do not set Category, so they keep
                                // whatever category CustomParameterModel starts with; IsRequired
                                // and DefaultValue come straight from the slot's discovery
                                // members.
                                list.Add(new CustomParameterModel
                                             {
                                                Type = CustomParameterType.TextBox,
                                                Title = Discovery.ConnParamPrompt,
                                                Description = Discovery.ConnParamDesc,
                                                DefaultValue = Discovery.ConnParamDefault,
                                                IsRequired = Discovery.ConnParamRequired,
                                                Id = "1"
                                             });
                            }

            if (Discovery.ConnParam2)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.TextBox,
                    Title = Discovery.ConnParamPrompt2,
                    Description = Discovery.ConnParamDesc2,
                    DefaultValue = Discovery.ConnParamDefault2,
                    IsRequired = Discovery.ConnParamRequired2,
                    Id = "2"
                });
            }

            if (Discovery.ConnBoolParam)
                            {
                                // Checkbox slots use the prompt as both Title and CheckBoxPrompt
                                // and set no IsRequired, so that keeps its starting value.
                                list.Add(new CustomParameterModel
                                             {
                                                 Type = CustomParameterType.CheckBox,
                                                 Title = Discovery.ConnBoolParamPrompt,
                                                 Description = Discovery.ConnBoolParamDesc,
                                                 CheckBoxPrompt = Discovery.ConnBoolParamPrompt,
                                                 DefaultValue = Discovery.ConnBoolParamDefault,
                                                 Id = "1"
                                             });
                            }
            if (Discovery.ConnBoolParam2)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.CheckBox,
                    Title = Discovery.ConnBoolParamPrompt2,
                    Description = Discovery.ConnBoolParamDesc2,
                    CheckBoxPrompt = Discovery.ConnBoolParamPrompt2,
                    DefaultValue = Discovery.ConnBoolParamDefault2,
                    Id = "2"
                });
            }
            // Text slots 3 and 4 come after checkbox slots 1 and 2, so the list is not grouped by
            // kind or slot number; code relying on position must follow this order.
            if (Discovery.ConnParam3)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.TextBox,
                    Title = Discovery.ConnParamPrompt3,
                    Description = Discovery.ConnParamDesc3,
                    DefaultValue = Discovery.ConnParamDefault3,
                    IsRequired = Discovery.ConnParamRequired3,
                    Id = "3"
                });
            }
            if (Discovery.ConnParam4)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.TextBox,
                    Title = Discovery.ConnParamPrompt4,
                    Description = Discovery.ConnParamDesc4,
                    DefaultValue = Discovery.ConnParamDefault4,
                    IsRequired = Discovery.ConnParamRequired4,
                    Id = "4"
                });
            }
            if (Discovery.ConnBoolParam3)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.CheckBox,
                    Title = Discovery.ConnBoolParamPrompt3,
                    Description = Discovery.ConnBoolParamDesc3,
                    CheckBoxPrompt = Discovery.ConnBoolParamPrompt3,
                    DefaultValue = Discovery.ConnBoolParamDefault3,
                    Id = "3"
                });
            }
            if (Discovery.ConnBoolParam4)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.CheckBox,
                    Title = Discovery.ConnBoolParamPrompt4,
                    Description = Discovery.ConnBoolParamDesc4,
                    CheckBoxPrompt = Discovery.ConnBoolParamPrompt4,
                    DefaultValue = Discovery.ConnBoolParamDefault4,
                    Id = "4"
                });
            }

            if (Discovery.ConnChoiceParam)
            {
                // Drop-down options come from CommonServiceMethods.ParseChoiceString applied to
                // the slot's choices string; DefaultValue is copied as given and not compared with
                // the parsed options.
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.DropDownList,
                    Title = Discovery.ConnChoiceParamPrompt,
                    Description = Discovery.ConnChoiceParamDesc,
                    DropDownValues = CommonServiceMethods.ParseChoiceString(Discovery.ConnChoiceParamChoices),
                    DefaultValue = Discovery.ConnChoiceParamDefault,
                    IsRequired = Discovery.ConnChoiceParamRequired,
                    Id = "1"
                });
            }
            if (Discovery.ConnChoiceParam2)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.DropDownList,
                    Title = Discovery.ConnChoiceParamPrompt2,
                    Description = Discovery.ConnChoiceParamDesc2,
                    DropDownValues = CommonServiceMethods.ParseChoiceString(Discovery.ConnChoiceParamChoices2),
                    DefaultValue = Discovery.ConnChoiceParamDefault2,
                    IsRequired = Discovery.ConnChoiceParamRequired2,
                    Id = "2"
                });
            }
            if (Discovery.ConnChoiceParam3)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.DropDownList,
                    Title = Discovery.ConnChoiceParamPrompt3,
                    Description = Discovery.ConnChoiceParamDesc3,
                    DropDownValues = CommonServiceMethods.ParseChoiceString(Discovery.ConnChoiceParamChoices3),
                    DefaultValue = Discovery.ConnChoiceParamDefault3,
                    IsRequired = Discovery.ConnChoiceParamRequired3,
                    Id = "3"
                });
            }
            if (Discovery.ConnChoiceParam4)
            {
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.DropDownList,
                    Title = Discovery.ConnChoiceParamPrompt4,
                    Description = Discovery.ConnChoiceParamDesc4,
                    DropDownValues = CommonServiceMethods.ParseChoiceString(Discovery.ConnChoiceParamChoices4),
                    DefaultValue = Discovery.ConnChoiceParamDefault4,
                    IsRequired = Discovery.ConnChoiceParamRequired4,
                    Id = "4"
                });
            }

            //mailbox parameters
            if (Discovery.MBFilter1)
                            {
                                // Mailbox filters start with an empty default and carry the
                                // Mailbox category, which sets their final Ids apart from
                                // connector text parameters with the same slot number.
                                list.Add(new CustomParameterModel
                                             {
                                                 Type = CustomParameterType.TextBox,
                                                 Title = Discovery.MBFilter1Prompt,
                                                 Description = Discovery.MBFilter1Desc,
                                                 DefaultValue = "",
                                                 IsRequired = Discovery.MBFilter1Required,
                                                 Id = "1",
                                                 Category = CustomParamCategory.Mailbox
                                            });
                            }

            if (Discovery.MBFilter2)
                            {
                                list.Add(new CustomParameterModel
                                             {
                                                 Type = CustomParameterType.TextBox,
                                                 Title = Discovery.MBFilter2Prompt,
                                                 Description = Discovery.MBFilter2Desc,
                                                 DefaultValue = "",
                                                 IsRequired = Discovery.MBFilter2Required,
                                                 Id = "2",
                                                 Category = CustomParamCategory.Mailbox
                                             });
                            }

            if (Discovery.MBFilter3)
                            {
                                list.Add(new CustomParameterModel
                                             {
                                                 Type = CustomParameterType.TextBox,
                                                 Title = Discovery.MBFilter3Prompt,
                                                 Description = Discovery.MBFilter3Desc,
                                                 DefaultValue = "",
                                                 IsRequired = Discovery.MBFilter3Required,
                                                 Id = "3",
                                                 Category = CustomParamCategory.Mailbox
                                             });
                            }

            //Content parameters
            if (Discovery.ContentFilter)
            {
                // The single content filter has the same shape as a mailbox filter but is tagged
                // with the Content category.
                list.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.TextBox,
                    Title = Discovery.ContentFilterPrompt,
                    Description = Discovery.ContentFilterDesc,
                    DefaultValue = "",
                    IsRequired = Discovery.ContentFilterRequired,
                    Id = "1",
                    Category = CustomParamCategory.Content
                });
            }

            // Slot numbers repeat across kinds, so text, checkbox and drop-down parameters can
            // each have Id "1". Each Id is rewritten as Category-Type-slot to tell them apart; for
            // example the content filter's "1" becomes its formatted Content category, a hyphen,
            // its formatted TextBox type, a hyphen, then 1. The loop runs after all adds, so any
            // slot added above also gets the prefix.
            foreach (CustomParameterModel parameter in list)
            {
                parameter.Id = string.Format("{0}-{1}-{2}", parameter.Category, parameter.Type, parameter.Id);
            }

            return list;
        }
    }

    /// <summary>
    /// Pairs a standard item field's default value with whether the user may change it.
    /// </summary>
    public class ConnectorStandardParameterModel
    {
        public bool IsEditable { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// Params for discovery request
    /// </summary>
    public class WsConnectorDiscoverRequest
    {
        /// <summary>
        /// ServiceAuthInfo starts as an empty LoginInformation rather than null, so callers can set
        /// its members directly.
        /// </summary>
        public WsConnectorDiscoverRequest()
        {
            this.ServiceAuthInfo = new LoginInformation();
        }

        public string Url { get; set; }
        public DorbeRex.Search.DataAccess.LoginInformation ServiceAuthInfo { get; set; }
    }
}
