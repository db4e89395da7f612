namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Defines allowed parameter types
    /// </summary>
    public enum ParameterType
    {
        /// <summary>
        /// Plain Text
        /// </summary>
        Text,
        /// <summary>
        /// A file upload control
        /// </summary>
        File
    }
}
