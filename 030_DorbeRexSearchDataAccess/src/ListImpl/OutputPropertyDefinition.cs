/*
 * Describes one output property by its name, managed property type and whether it holds several
 * values. The empty constructor leaves all three at their defaults, to be set through the setters.
 */
namespace DorbeRex.Search.DataAccess.ListImpl

{
    public class OutputPropertyDefinition
    {
        public OutputPropertyDefinition(string name, ManagedPropertyType type, bool isMultivalued)
        {
            this.PropertyName = name;
            this.PropertyType = type;
            this.IsMultivalued = isMultivalued;
        }
 
        public OutputPropertyDefinition()
        {
        }
        public string PropertyName { get; set; }

        public ManagedPropertyType PropertyType { get; set; }

        public bool IsMultivalued { get; set; }
    }
}
