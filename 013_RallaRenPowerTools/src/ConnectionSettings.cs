/*
 * Holds connection settings as plain settable properties, with text, boolean and choice parameters
 * kept in lists of two small prompt-and-value types.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RallaRen.PowerTools
{
    /// <summary>
    /// No property has an initializer, so a new instance has null strings and lists, false flags
    /// and zero numbers until a caller sets them.
    /// </summary>
    public class ConnectionSettings
    {
        #region properties
        public bool AllUsersGroup { get; set; }
        public string GroupCreationMode { get; set; }
        public bool ExpandedGroupChangeHandling { get; set; }
        public double SecurityMasterId { get; set; }
        public string GroupNamingFormat { get; set; }
        public string WebServiceUrl { get; set; }
        public string LoginName { get; set; }
        public bool BasicAuthenticationEnabled { get; set; }
        public string BasicAuthenticationUser { get; set; }
        public string BasicAuthenticationPassword { get; set; }
        /// <summary>
        /// These lists start null, so a caller must create one before adding items.
        /// </summary>
        public List<ConnectionWsTextParameter> TextParameters { get; set; }
        public List<ConnectionWsBoolParameter> BoolParameters { get; set; }
        /// <summary>
        /// Choice entries reuse the text parameter type, so a chosen option is held as a string.
        /// </summary>
        public List<ConnectionWsTextParameter> ChoiceParameters { get; set; }
        public bool MailBoxes { get; set; }
        public bool DataStores { get; set; }
        public string LoginPassword { get; set; }
        public int ConnectionId { get; set; }
        public string Title { get; set; }
        public List<DataStore> DataStoreList { get; set; }
        public bool DisableIncrementalCrawlSimulation { get; set; }
        public bool SupportsMaxPageSizeParameter { get; set; }
        #endregion
    }

    /// <summary>
    /// Same shape as the text parameter except that Value is a bool.
    /// </summary>
    public class ConnectionWsBoolParameter
    {
        public bool Enabled { get; set; }
        public string Prompt { get; set; }
        public bool Value { get; set; }
    }

    public class ConnectionWsTextParameter
    {
        public bool Enabled { get; set; }
        public string Prompt { get; set; }
        public string Value { get; set; }
    }
}
