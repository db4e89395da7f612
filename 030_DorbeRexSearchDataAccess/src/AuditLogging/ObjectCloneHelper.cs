/*
 * Deep-copies an object by serializing it to JSON and back with Json.NET, so only serialized
 * members survive; a cloned ItemBase whose NullableId is null gets -1.
 */
using Newtonsoft.Json;

namespace DorbeRex.Search.DataAccess.AuditLogging
{
    public static class ObjectCloneHelper
    {
        public static T DeepCopy<T>(T source)
        {
            if (source == null)
                return default;

            string json = JsonConvert.SerializeObject(source);
            T clone = JsonConvert.DeserializeObject<T>(json);

            if (clone is ItemBase itemBase && itemBase.NullableId == null)
            {
                itemBase.NullableId = -1;
            }
            return clone;
        }
    }
}
