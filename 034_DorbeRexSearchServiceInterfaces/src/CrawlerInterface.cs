/*
 * Declares the typed connection parameter kinds, each narrowing the inherited default value to its
 * own type, plus cacheData, a crawl result item holding a crawl id and string data.
 */
using System;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Contains information for parameters for a connection
    /// </summary>
    [Serializable]
    public class BoolParameter : CustomParameter<bool>
    {
        public override bool GetDefaultValue() { return (bool)this.DefaultValue; }
    }
    [Serializable]
    public class StringParameter : CustomParameter<string>
    {
        public override string GetDefaultValue() { return (string)this.DefaultValue; }

        public System.Web.UI.WebControls.TextBoxMode Mode { get; set; }
    }
    [Serializable]
    public class ChoiceParameter : CustomParameter<string>
    {
        public ChoiceValue[] Choices { get; set; }
        /// <summary>
        /// Convert.ToString turns a null default into an empty string, whereas the string cast in
        /// StringParameter returns null.
        /// </summary>
        public override string GetDefaultValue() { return Convert.ToString(this.DefaultValue); }
    }
    public class cacheData : CrawlReturnItem
    {
        public int crawlId;
        public string data = "";
    }
}
