/*
 * Holds a connector's name, address and description; the three-argument constructor sets all of
 * them, and the empty one leaves them null.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ConnectorDetails
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }

        public ConnectorDetails() { }
        public ConnectorDetails(string name, string address, string description)
        {
            Name = name;
            Address = address;
            Description = description;
        }
    }
}
