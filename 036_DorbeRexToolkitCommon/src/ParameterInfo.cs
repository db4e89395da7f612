namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Defines a parameter
    /// </summary>
    public struct ParameterInfo
    {
        /// <summary>
        /// Title of the parameter needed
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The description of the parameter
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Type of the parameter, default to plain text
        /// </summary>
        public ParameterType Type { get; set; }
    }
}
