using DorbeRex.Search.Logging;


namespace DorbeRex.Toolkit.Common{
    /// <summary>
    /// A class that encapsulates the context of a plugin
    /// </summary>
    public sealed class PluginContext
    {
        /// <summary>
        /// Internal, so only this assembly creates contexts, as PluginManager does when loading a
        /// plugin.
        /// </summary>
        internal PluginContext(LoggingContext loggingContext)
        {
            LoggingContext = loggingContext;
        }

        /// <summary>
        /// The context for logging
        /// </summary>
        public LoggingContext LoggingContext { get; private set; }
    }
}
