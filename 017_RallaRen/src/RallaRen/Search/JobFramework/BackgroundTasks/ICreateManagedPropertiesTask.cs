/*
 * Declares a value holding a content type, a property, a managed property name and a flag for
 * inclusion in the index. Also declares two background-task contracts: one exposes a list of these
 * values with a processed count, the other exposes created and total managed-property counts, a
 * search application name and trace text.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    using System.Collections.Generic;
    using DorbeRex.Search.Common;
    using DorbeRex.Search.Logging;

    public struct UpdatePropertyInfo
    {
        /// <summary>
        /// The call to this() sets every backing field of the auto-properties first, which a struct
        /// constructor needs before it assigns its properties.
        /// </summary>
        public UpdatePropertyInfo(string contentType, string property, bool includeIntoIndex, string managedProperty) : this()
        {
            ContentType = contentType;
            Property = property;
            ManagedProperty = managedProperty;
            IncludeIntoIndex = includeIntoIndex;
        }

        public string ContentType { get; set; }
        public string Property { get; set; }
        public string ManagedProperty { get; set; }
        public bool IncludeIntoIndex { get; set; }
    }

    public interface IUpdatePropertiesTask : IBackgroundTask
    {
        int ProcessedPropertiesCount { get; }
        List<UpdatePropertyInfo> Properties { get; }
    }

    public interface ICreateManagedPropertiesTask : IBackgroundTask
    {
        int CreatedPropertiesCount { get; }
        string SearchApplication { get; }
        int TotalPropertiesCount { get; }
        string TraceOutput { get; }
    }
}
