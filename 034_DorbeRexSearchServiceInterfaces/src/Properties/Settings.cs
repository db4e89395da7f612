using System.Collections.Specialized;
using System.Configuration;

namespace DorbeRex.Search.Service.Interfaces.Properties
{
    /// <summary>
    /// The library's settings (applicationSettings section
    /// DorbeRex.Search.Service.Interfaces.Properties.Settings of the site's config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The script files the scripting stage runs against each item, in order; none by default.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection ScriptingFilePath => (StringCollection)this["ScriptingFilePath"];
    }
}
