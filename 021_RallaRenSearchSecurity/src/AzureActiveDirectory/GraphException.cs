namespace RallaRen.Search.Security.AzureActiveDirectory
{
    /// <summary>
    /// Shape of the JSON error body, with lower-case names matching the payload keys.
    /// </summary>
    class GraphException
    {
        public Error error { get; set; }
    }

    // Represents the inner "error" object in the JSON
    public class Error
    {
        /// <summary>
        /// Service-defined error code.
        /// </summary>
        public string code { get; set; }
        public string message { get; set; }
    }
}
