// Stand-in for the helpers of the maker's RallaRen.ContentProcessing library (not served by any
// registry): property lookup by name and the conversions between the V1 item model and the V0
// model the SOAP service speaks. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.ContentProcessing
{
    public static class Extensions
    {
        /// <summary>
        /// The first property of that name (exact match), or null.
        /// </summary>
        public static AbstractProperty FindPropAbstract(this IEnumerable<AbstractProperty> properties, string name)
        {
            return properties?.FirstOrDefault(p => p != null && p.Name == name);
        }

        /// <summary>
        /// The value of the first property of that name, or null when there is none.
        /// </summary>
        public static object FindPropValAbstract(this IEnumerable<AbstractProperty> properties, string name)
        {
            return properties.FindPropAbstract(name)?.ObjectValue;
        }

        public static object FindPropValAbstract(this IEnumerable<V1.AbstractProperty> properties, string name)
        {
            return properties?.FirstOrDefault(p => p != null && p.Name == name)?.ObjectValue;
        }

        /// <summary>
        /// The V0 item with the same properties (same names, value types and values) and content.
        /// </summary>
        public static Item TransformToV0(this V1.Item item)
        {
            return new Item
            {
                ItemProperties = (item.ItemProperties ?? new List<V1.AbstractProperty>())
                    .Select(p =>
                    {
                        var property = (AbstractProperty)Activator.CreateInstance(typeof(Property<>).MakeGenericType(ValueType(p)));
                        property.Name = p.Name;
                        property.ObjectValue = p.ObjectValue;
                        return property;
                    })
                    .ToList(),
                RawData = item.RawData
            };
        }

        /// <summary>
        /// The V1 processed item with the same properties, content, child items and error code.
        /// </summary>
        public static V1.ProcessedItem TransformToV1(this ProcessedItemV0 processedItem)
        {
            return new V1.ProcessedItem
            {
                ItemProperties = ToV1(processedItem.ItemProperties),
                RawData = processedItem.RawData,
                ChildItems = (processedItem.ChildItems ?? new List<Item>())
                    .Select(c => new V1.ProcessedItemBase { ItemProperties = ToV1(c.ItemProperties), RawData = c.RawData })
                    .ToList(),
                ErrorCode = processedItem.ErrorCode
            };
        }

        private static List<V1.AbstractProperty> ToV1(IEnumerable<AbstractProperty> properties)
        {
            return (properties ?? Enumerable.Empty<AbstractProperty>())
                .Select(p =>
                {
                    var property = (V1.AbstractProperty)Activator.CreateInstance(typeof(V1.Property<>).MakeGenericType(ValueType(p)));
                    property.Name = p.Name;
                    property.ObjectValue = p.ObjectValue;
                    return property;
                })
                .ToList();
        }

        /// <summary>
        /// The value type of a property, its Property&lt;T&gt; argument.
        /// </summary>
        private static Type ValueType(object property)
        {
            var type = property.GetType();
            return type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
        }
    }
}
