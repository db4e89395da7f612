using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// The error body the service sends with a failure status.
    /// </summary>
    public class ErrorResponse
    {
        [JsonProperty("error")]
        public ErrorDetail Error { get; set; }

        [JsonIgnore]
        public string ErrorString => Error?.ToString() ?? string.Empty;
    }

    public class ErrorDetail
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }

        public override string ToString()
        {
            return $"Code: {Code}. Message: {Message}";
        }
    }
}
