/*
 * Stores an untyped key and value and exposes them both as objects and as string properties; the
 * string properties return an empty string whenever the stored object is not a string.
 */
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read these derived pair types wherever a CustomPair
    /// is declared, such as the CustomPair[] parameters sent by ConnectorProxy.
    /// </summary>
    [XmlInclude(typeof(CustomPair<string, CustomParameter>)),XmlInclude(typeof(CustomPair<string, string>)),XmlInclude(typeof(CustomPair<string, bool>)),XmlInclude(typeof(CustomParameterPair))]
    public class CustomPair
    {
        protected object _key;
        protected object _value;

        public CustomPair() { }
        public CustomPair(object key, object value)
        {
            _key = key;
            _value = value;
        }

        public virtual object GetValue()
        {
            return _value;
        }

        public virtual object GetKey()
        {
            return _key;
        }

        public override string ToString()
        {
            // Formats through the virtual getters, so a key "a" with value 1 prints as "a : 1"
            // even though the value property would read empty.
            return string.Format("{0} : {1}", GetKey(), GetValue());
        }

        public string key
        {
            get
            {
                if (_key is string)
                {
                    return (string)_key;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                _key = value;
            }
        }

        public string value
        {
            get
            {
                if (_value is string)
                {
                    return (string)_value;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                _value = value;
            }
        }
    }
}
