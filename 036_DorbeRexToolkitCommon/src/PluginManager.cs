using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace DorbeRex.Toolkit.Common{
    /// <summary>
    /// Public class for managing plugins
    /// </summary>
    public sealed class PluginManager
    {
        /// <summary>
        /// Load a plugin from stored data
        /// </summary>
        /// <typeparam name="T">Any type that inherits IDocument, IFolder or ISecurity</typeparam>
        /// <param name="pluginData">A plugin data from data source</param>
        /// <returns></returns>
        public T LoadPlugin<T>(PluginItem pluginData) where T : IPlugin
        {
            // AssemblyName and ClassName come from stored data; the class must have a public
            // parameterless constructor.
            Assembly pluginAssembly = Assembly.Load(pluginData.AssemblyName);
            // CreateInstance returns null when the class is not found, and the cast then gives a
            // null plugin.
            T plugin = (T)pluginAssembly.CreateInstance(pluginData.ClassName);

            // Every loaded plugin is initialized with the current logging context and its stored
            // parameters before it is returned.
            plugin.Initialize(new PluginContext(LoggingContext.Current), pluginData.Parameters);

            return plugin;
        }

        /// <summary>
        /// Load a plugin from stored data
        /// </summary>
        /// <param name="pluginData">A plugin data from data source</param>
        /// <returns></returns>
        public IPlugin LoadPlugin(PluginItem pluginData)
        {
            Assembly pluginAssembly = Assembly.Load(pluginData.AssemblyName);
            IPlugin plugin = (IPlugin)pluginAssembly.CreateInstance(pluginData.ClassName);

            plugin.Initialize(new PluginContext(LoggingContext.Current), pluginData.Parameters);

            return plugin;
        }

        /// <summary>
        /// Discover plugin types under specific assembly
        /// </summary>
        /// <param name="assemblyName">The assembly name specified</param>
        /// <returns></returns>
        public List<Type> DiscoverAssembly(string assemblyName)
        {
            Assembly pluginAssembly = Assembly.Load(assemblyName);

            // Only public, concrete types that implement IPlugin directly or through an inherited
            // interface are returned.
            return pluginAssembly.GetExportedTypes().Where(
                x => !x.IsAbstract && !x.IsInterface && x.GetInterfaces().Contains(typeof(IPlugin))).ToList();            
        }

        /// <summary>
        /// Returns a list of regulated parameter definitions for the specified plugin
        /// </summary>
        /// <param name="assemblyName">
        /// The containing assembly name for the specified plugin,
        /// it should follow the standardized format as:
        /// <code>Namespace.Class Name (Whitespace) Assembly Info</code>
        /// </param>
        /// <param name="pluginType">The name of the specified plugin</param>
        /// <returns></returns>
        public IEnumerable<ParameterInfo> GetPluginParameters(string assemblyName, string pluginType)
        {
            // Forms an assembly-qualified name, "Type, Assembly", which Type.GetType needs to find
            // a type outside this assembly.
            string typeName = string.Format("{0}, {1}", pluginType, assemblyName);
            Type type = Type.GetType(typeName);

            // Creates a throwaway instance only to read its parameter definitions; Initialize is
            // not called.
            IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
            return plugin.ParameterDefinitions;
        }
    }
}
