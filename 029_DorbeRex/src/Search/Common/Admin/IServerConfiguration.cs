/*
 * Supplies the plugin base directory that PluginAssemblyResolver searches for assemblies.
 */
namespace DorbeRex.Search.Common.Admin {
    public interface IServerConfiguration {
        string GetPluginsBaseDir();
    }
}
