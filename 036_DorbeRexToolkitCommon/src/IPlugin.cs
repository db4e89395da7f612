using System.Collections.Generic;


namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// The base interface for all add-in pieces, including
    /// IDocument, IFolder, ISecurity, IAuthenticationProvider
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// A list of paramters that are needed for initializing the plugin
        /// </summary>
        IEnumerable<ParameterInfo> ParameterDefinitions { get; }

        /// <summary>
        /// Initialize the pluging, including its context and
        /// parameters that are passed along with the call
        /// </summary>
        /// <param name="pluginContext">The plugin context</param>
        /// <param name="parameters"></param>
        void Initialize(PluginContext pluginContext, IDictionary<string, object> parameters);
    }
}
