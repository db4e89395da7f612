// Stand-in for the V1 item model of the maker's RallaRen.ContentProcessing library (not served by
// any registry): the item 031's enrichment pipelines build and send (as JSON to the Web API, or
// turned into V0 for the SOAP service), the processed item they get back, and the service's log
// entries. Only the members the callers use.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// A named property; its value is held by the typed subclass <see cref="Property{T}"/>.
    /// In JSON a property is {"Name": ..., "Value": ...}.
    /// </summary>
    public abstract class AbstractProperty
    {
        public string Name { get; set; }

        /// <summary>
        /// The value, untyped.
        /// </summary>
        [JsonIgnore]
        public abstract object ObjectValue { get; set; }
    }

    public class Property<T> : AbstractProperty
    {
        public T Value { get; set; }

        [JsonIgnore]
        public override object ObjectValue
        {
            get { return Value; }
            set { Value = value == null ? default(T) : (T)value; }
        }
    }

    /// <summary>
    /// An item for the enrichment pipeline: its properties and its binary content.
    /// </summary>
    public class Item
    {
        public List<AbstractProperty> ItemProperties { get; set; } = new List<AbstractProperty>();

        public byte[] RawData { get; set; }
    }

    /// <summary>
    /// A processed item without children: its properties and its binary content.
    /// </summary>
    public class ProcessedItemBase
    {
        public List<AbstractProperty> ItemProperties { get; set; } = new List<AbstractProperty>();

        public byte[] RawData { get; set; }
    }

    /// <summary>
    /// The pipeline's result: the processed item, the items it was split into (with
    /// ProcessingItemType Multiple) and the service's error code (0 when none).
    /// </summary>
    public class ProcessedItem : ProcessedItemBase
    {
        public enum ProcessedItemType
        {
            Item,
            Multiple
        }

        public List<ProcessedItemBase> ChildItems { get; set; } = new List<ProcessedItemBase>();

        public ProcessedItemType ProcessingItemType { get; set; }

        public int ErrorCode { get; set; }
    }

    public enum LogLevel
    {
        Verbose,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// A message the pipeline logged while processing an item.
    /// </summary>
    public class LogEntry
    {
        public LogLevel Level { get; set; }

        public string Message { get; set; }
    }
}
