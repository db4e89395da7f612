/*
 * Ping result: response text, error flag, server name and a count.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class PingResponseModel
    {
        public string Response { get; set; }
        public bool IsError { get; set; }
        public string Server { get; set; }
        public int Count { get; set; }
    }
}
