using System;

namespace DorbeRex.Toolkit.Common.Crawl {
    /// <summary>
    /// Class that can instantiate ICrawlSource objects give a DataAccess.ConnectionItem object.
    /// </summary>
    public sealed class CrawlSourceFactory : ICrawlSourceFactory {


        #region CrawlSourcesFactory implementation
        /// <summary>
        /// Создает объект ICrawlSource по типу
        /// </summary>
        /// <param name="connection">Данные о подключении</param>
        /// <returns>Созданный объект типа ICrawlSource</returns>
        public ICrawlSource Create(DorbeRex.Search.DataAccess.ConnectionItem connection) {
            // An empty handler class name is rejected; the name is trimmed before it is used.
            var className = CommonFunctions.GetHandlerClass(connection.Type);
            if ( className=="" ) {
                throw new ApplicationException("GetHandlerClass failed");
            }
            string sClassName = className.Trim();
            
            return Create(sClassName, connection);
        }

        /// <summary>
        /// Создает объект ICrawlSource по имени класса и данным о подключении
        /// </summary>
        /// <param name="fullClassName">Полное имя класса, соответсвующего краулируемой системе</param>
        /// <param name="connection">Данные о подключении</param>
        /// <returns>Созданный объект типа ICrawlSource</returns>
        /// <exception cref="ApplicationException"></exception>
        public ICrawlSource Create(string fullClassName, DorbeRex.Search.DataAccess.ConnectionItem connection) {
            
            // An assembly-qualified name has the form "Namespace.Class, Assembly, Version=...,
            // PublicKeyToken=...". The text before the first comma is the type, and the text after
            // it is the assembly name. Without a comma, IndexOf returns -1, so the whole string
            // becomes the assembly name and the type Substring throws.
            if(fullClassName.ToLower().Contains("publickeytoken=")) {
                string sAssemblyName = fullClassName.Substring(fullClassName.IndexOf(",") + 1);
                string sFullClassNameFromFull = fullClassName.Substring(0,fullClassName.IndexOf(","));

                System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(sAssemblyName);
                if (assembly == null) {
                    throw new ApplicationException("Unable to load assembly \"" + sAssemblyName + "\"");
                }

                Type type = assembly.GetType(sFullClassNameFromFull, true, true);
                // The type must have a constructor that takes the connection and must derive from
                // CrawlSourceBase, or the cast throws.
                var instance = (CrawlSourceBase)Activator.CreateInstance(type, connection);
                instance.FileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
                return instance;
            } else {
                //Имя класса, разваливаем на класс и его неймспейс
                string sAssemblyName2 = fullClassName.Substring(0, fullClassName.LastIndexOf("."));

                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadWithPartialName(sAssemblyName2);
                if (assembly == null) {
                    throw new ApplicationException("Unable to load assembly \"" + sAssemblyName2 + "\"");
                }

                // The lookup ignores case and throws if the type is missing.
                Type type = assembly.GetType(fullClassName, true, true);
                var instance = (CrawlSourceBase)Activator.CreateInstance(type, connection);
                instance.FileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
                return instance;
            }
            
        }
        #endregion
    }
}
