/*
 * Turns a connector's discovery description into a form model that a UI can show as settings. The
 * constructor copies the title and version and keeps a serialized copy of the whole discovery
 * object. It then asks CreateCustomParameters to turn each enabled parameter slot into a
 * CustomParameterModel. That helper checks a fixed series of flags for text, check box, drop-down
 * and content-filter slots and appends one entry per enabled slot. It then rewrites every Id so
 * that entries of different kinds are told apart. A login/password entry is built separately and
 * exists only when the discovery info asks for a login.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.WebApp.Models
{
    public class WsDsConnectorModel
    {
        /// <summary>
        /// Leaves every property null, including CustomParameters and LoginPasswordParameter; model
        /// binding and serializers use this form to create an instance before setting its
        /// properties.
        /// </summary>
        public WsDsConnectorModel() { }

        /// <summary>
        /// Reads wsDiscoveryInfo without a null check, so a null argument throws at the first
        /// property access; url is stored as given.
        /// </summary>
        public WsDsConnectorModel(DSDiscoveryInfo wsDiscoveryInfo, string url)
        {
            Title = wsDiscoveryInfo.ConnectorTitle;
            Version = wsDiscoveryInfo.CurrentVersion;
            CustomParameters = CreateCustomParameters(wsDiscoveryInfo);
            // The serialized copy covers the whole discovery object, including fields that the
            // parameter list does not expose.
            DiscoveryXml = SerializationHelpers.Serialize(wsDiscoveryInfo);
            Url = url;

            // When Login is false this property stays null, so consumers must check it before
            // showing a login field; when it is true, the entry is always required and copies its
            // password-only flag from the discovery info.
            if (wsDiscoveryInfo.Login)
            {
                LoginPasswordParameter = new AuthParameterModel()
                {
                    Category = CustomParamCategory.ConnectorParam,
                    Type = CustomParameterType.CustomEditor,
                    Title = wsDiscoveryInfo.LoginPrompt,
                    PasswordPrompt = wsDiscoveryInfo.PasswordPrompt,
                    Description = wsDiscoveryInfo.LoginDesc,
                    IsRequired = true,
                    PasswordOnly = wsDiscoveryInfo.LoginPasswordOnly
                };
            }
        }

        public string Title { get; set; }

        public string Version { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// List order is the order of the checks in CreateCustomParameters.
        /// </summary>
        public List<CustomParameterModel> CustomParameters { get; set; }

        public string DiscoveryXml { get; set; }

        public AuthParameterModel LoginPasswordParameter { get; set; }

        /// <summary>
        /// Builds the list in a fixed order: text 1, text 2, check box 1, check box 2, text 3, text
        /// 4, check box 3, check box 4, drop-downs 1 to 4, then the content filter. A slot whose
        /// flag is off is skipped entirely, so a discovery info with no flags set yields an empty
        /// list, never null.
        /// </summary>
        private static List<CustomParameterModel> CreateCustomParameters(DSDiscoveryInfo Discovery)
        {
            var model = new List<CustomParameterModel>();

            if (Discovery.ConnParam)
            {
                // The Id here is only the slot number; check box, drop-down and content-filter
                // entries reuse the same numbers, and the loop at the end tells them apart.
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                // Check boxes use the prompt as both Title and CheckBoxPrompt and set no
                // IsRequired, so that flag keeps the model's default.
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.CheckBox,
                    Title = Discovery.ConnBoolParamPrompt2,
                    Description = Discovery.ConnBoolParamDesc2,
                    CheckBoxPrompt = Discovery.ConnBoolParamPrompt2,
                    DefaultValue = Discovery.ConnBoolParamDefault2,
                    Id = "2"
                });
            }
            if (Discovery.ConnParam3)
            {
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                // The raw choices text goes through ParseChoiceString to become the drop-down's
                // value list; the default is copied as given and is not checked against that list.
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
                model.Add(new CustomParameterModel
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
            if (Discovery.ContentFilter)
            {
                // The content filter is the only entry given an explicit Category, and it always
                // starts empty whatever the discovery info holds; every other entry keeps the
                // model's default Category.
                model.Add(new CustomParameterModel
                {
                    Type = CustomParameterType.TextBox,
                    Title = Discovery.ContentFilterPrompt,
                    Description = Discovery.ContentFilterDesc,
                    DefaultValue = "",
                    IsRequired = Discovery.ContentFilterRequired,
                    Id = "1",
                    Category = CustomParamCategory.ContentFilter
                });
            }

            // Prefixes each slot number with its Category and Type, joined by hyphens. For
            // example, text slot 1 and check box slot 1 both start as "1" but end up with
            // different Type parts, while the content filter and text slot 1 differ only in their
            // Category part. This must run after every Add, since an entry added later would keep
            // its bare number.
            foreach (var param in model)
                param.Id = $"{param.Category}-{param.Type}-{param.Id}";

            return model;
        }
    }
}
