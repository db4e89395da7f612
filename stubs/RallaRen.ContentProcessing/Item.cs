// Stand-in for the V0 item model of the maker's RallaRen.ContentProcessing library (not served by
// any registry): named properties carrying typed values, the item sent to the content processing
// service and the processed item it sends back. Data contracts, since the SOAP client (031's
// EnrichmentServicePipeline) sends them through WCF. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// A named property; its value is held by the typed subclass <see cref="Property{T}"/>.
    /// </summary>
    [DataContract]
    [KnownType(nameof(GetKnownTypes))]
    public abstract class AbstractProperty
    {
        private static readonly Type[] ValueTypes =
        {
            typeof(string), typeof(bool), typeof(int), typeof(long), typeof(float), typeof(double),
            typeof(decimal), typeof(DateTime), typeof(Guid)
        };

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The value, untyped.
        /// </summary>
        public abstract object ObjectValue { get; set; }

        /// <summary>
        /// The Property&lt;T&gt; types WCF can send: the value types above, byte[], and lists of
        /// the value types.
        /// </summary>
        private static IEnumerable<Type> GetKnownTypes()
        {
            return ValueTypes
                .Concat(ValueTypes.Select(t => typeof(List<>).MakeGenericType(t)))
                .Concat(new[] { typeof(byte[]) })
                .Select(t => typeof(Property<>).MakeGenericType(t));
        }
    }

    [DataContract]
    public class Property<T> : AbstractProperty
    {
        [DataMember]
        public T Value { get; set; }

        public override object ObjectValue
        {
            get { return Value; }
            set { Value = value == null ? default(T) : (T)value; }
        }
    }

    /// <summary>
    /// An item for the content processing service: its properties and its binary content.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember]
        public List<AbstractProperty> ItemProperties { get; set; } = new List<AbstractProperty>();

        [DataMember]
        public byte[] RawData { get; set; }
    }

    /// <summary>
    /// The service's reply to <see cref="IContentProcessing.ProcessItem"/>: the processed item,
    /// the items it was split into, and the service's error code (0 when none). Callers reach it
    /// only through <see cref="Extensions.TransformToV1"/>, so its name is this stand-in's own.
    /// </summary>
    [DataContract]
    public class ProcessedItemV0 : Item
    {
        [DataMember]
        public List<Item> ChildItems { get; set; } = new List<Item>();

        [DataMember]
        public int ErrorCode { get; set; }
    }
}
