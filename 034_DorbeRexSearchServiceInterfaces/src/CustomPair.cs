/*
 * Key/value pair base for the connection parameter arrays. The untyped CustomPair stores key and
 * value as objects, and the generic subclass casts those same fields to expose typed Key and
 * Value. The XmlInclude attributes register derived pair types so XmlSerializer can handle them
 * where a base type is declared.
 */
using System;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    [Serializable]
    [XmlInclude(typeof(CustomPair<string, CustomParameter>))]
    [XmlInclude(typeof(CustomPair[]))]
    [XmlInclude(typeof(CustomPair<string, string>))]
    [XmlInclude(typeof(CustomPair<string, Boolean>))]
    [XmlInclude(typeof(CustomParameterPair))]
    [XmlInclude(typeof(StringPair))]
    [XmlInclude(typeof(BoolPair))]
    [XmlInclude(typeof(ChoicePair))]
    public class CustomPair<TKey, TValue> : CustomPair
    {
        /// <summary>
        /// The cast throws InvalidCastException if _key was assigned a value of another type
        /// through the untyped layer.
        /// </summary>
        public TKey Key { get { return (TKey)this._key; } set { this._key = value; } }
        public TValue Value { get { return (TValue)this._value; } set { this._value = value; } }

        protected CustomPair()
        {
        }

        protected CustomPair(TKey key, TValue value)
        {
            this._key = key;
            this._value = value;
        }

        public override object GetValue()
        {
            return Value;
        }
        public override object GetKey()
        {
 	         return Key;
        }
    }

    [Serializable]
    [XmlInclude(typeof(CustomPair<string, CustomParameter>))]
    [XmlInclude(typeof(CustomPair<string, string>))]
    [XmlInclude(typeof(CustomPair<string, Boolean>))]
    [XmlInclude(typeof(CustomParameterPair))]
    public class CustomPair
    {
        protected object _key;
        protected object _value;

        public CustomPair()
        {

        }
        public CustomPair(object key, object value)
        {
            this._key = key;
            this._value = value;
        }

        public virtual object GetValue()
        {
            return this._value;
        }
        public virtual object GetKey()
        {
            return this._key;
        }

        public override string ToString()
        {
            return string.Format("{0} : {1}", GetKey(), GetValue());
        }

        public string key { get { return (_key is string) ? (string)_key : string.Empty;} set { _key = value; } }
        /// <summary>
        /// Non-string values, such as a BoolPair's boolean, read as string.Empty here. ToString
        /// instead goes through GetKey and GetValue, which the generic subclass overrides to return
        /// the typed values.
        /// </summary>
        public string value { get { return (_value is string) ? (string)_value : string.Empty; } set { _value = value; } } 
    }
}
