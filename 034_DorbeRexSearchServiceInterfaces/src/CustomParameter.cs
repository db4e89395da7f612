using System;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// A connection or content parameter a connector asks for, as shown on the settings screens.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(StringParameter)), XmlInclude(typeof(BoolParameter)), XmlInclude(typeof(ChoiceParameter))]
    public abstract class CustomParameter
    {
        public string Id { get; set; }
        public string Prompt { get; set; }
        public string Description { get; set; }
        public object DefaultValue { get; set; }
        public bool Required { get; set; }
        public bool Enabled { get; set; }
        public bool Disabled { get; set; }
        public string ValidationExpression { get; set; }
        public CustomParamCategory Tab { get; set; }
    }

    /// <summary>
    /// A parameter whose default has the type T.
    /// </summary>
    [Serializable]
    public abstract class CustomParameter<T> : CustomParameter
    {
        public abstract T GetDefaultValue();
    }
}
