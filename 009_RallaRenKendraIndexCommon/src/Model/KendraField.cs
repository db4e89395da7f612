namespace RallaRen.KendraIndexCommon.Model
{
    /// <summary>
    /// The Kendra Schema Field includes the SchemaField Attributes
    /// to manage the metadata.json file construction.
    /// </summary>
    public class KendraField
    {
        //Name of the Field
        public string Name { get; set; }
        /// <summary>
        /// Raw value of the field. Its type should match MetaDataType.
        /// </summary>
        public object ObjectValue { get; set; }
        /// <summary>
        /// Declared metadata type used when the value is written.
        /// </summary>
        public MetaDataType MetaDataType { get; set; }
    }
}
