/*
 * Names the five value types a managed property can hold.
 */
namespace DorbeRex.Search.DataAccess.ListImpl
{
    public enum ManagedPropertyType
    {
        Text,
        Integer,
        Decimal,
        DateTime,
        Boolean
    }
}
