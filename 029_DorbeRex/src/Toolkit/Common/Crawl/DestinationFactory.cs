/*
 * Creates destination instances from a handler class name. The name must match a plugin registered
 * with the resolver, ignoring case, and that plugin's Handler text must resolve to a type
 * implementing IDestination.
 */
using System;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.Common.Crawl {
    public class DestinationFactory:IDestinationFactory {

        private IPluginResolver _pluginResolver;

        public DestinationFactory() : this(new TargetPluginResolver()) {
            
        }

        public DestinationFactory(IPluginResolver pluginResolver) {
            _pluginResolver = pluginResolver;
        }

        private const string NOTFOUNDEXCEPTIONMESSAGE = "Class '{0}' was not found. Please check if it is a valid assembly qualified name.";

        public IDestination Create(string fullClassName, DorbeRex.Search.DataAccess.ContentItem contentItem = null, DorbeRex.Search.DataAccess.IDalServiceFactory dalServiceFactory=null) {

            Type typ;
            // Any failure here, including a resolver exception or the explicit not-found throws,
            // surfaces as one ApplicationException with the not-found message and the cause as its
            // inner exception.
            try {
                
                var plugins = _pluginResolver.Load();
                var plugin = plugins.FirstOrDefault(x=>String.Compare(x.Handler, fullClassName, true)==0);

                if (plugin == null) {
                    throw new ApplicationException(String.Format(NOTFOUNDEXCEPTIONMESSAGE, fullClassName));
                }

                // The plugin's own Handler text is resolved rather than the caller's, so the
                // caller's name may differ only in casing.
                typ = Type.GetType(plugin.Handler);
                if (typ == null) {
                    throw new ApplicationException(String.Format(NOTFOUNDEXCEPTIONMESSAGE, fullClassName));
                }
            } catch (Exception exc) {
                throw new ApplicationException(String.Format(NOTFOUNDEXCEPTIONMESSAGE, fullClassName), exc);
            }

            if (!typeof (IDestination).IsAssignableFrom(typ)) {
                throw new ApplicationException("Class '" + fullClassName + "' can't be used as a target. It does not implement the apropriate interface.");
            }

            //instantiate
            IDestination instance;

            // With neither argument, the parameterless constructor is used. If either one is
            // given, the type needs a constructor taking a ContentItem and an IDalServiceFactory.
            if (contentItem == null && dalServiceFactory == null)
                instance = (IDestination)Activator.CreateInstance(typ);
            else
                instance = (IDestination)Activator.CreateInstance(typ, new object[] { contentItem, dalServiceFactory });
            return instance;
        }

    }
}
