/*
 * Serializable record naming a connector with its address and description; the empty constructor
 * allows deserialization, and the other fills all three fields.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces
{
    [Serializable]
    public class ConnectorDetails
    {
        public string Name;
        public string Address;
        public string Description;
         
        public ConnectorDetails()
        {
            
        }
        public ConnectorDetails(string name, string address, string description)
        {
            this.Name = name;
            this.Address = address;
            this.Description = description;
        }
    }
}
