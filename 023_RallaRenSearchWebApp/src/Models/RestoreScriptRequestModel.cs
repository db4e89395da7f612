/*
 * Request and response pair for restoring a script for a connection and principal type; the
 * response carries either the script text or an error.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class RestoreScriptRequestModel
    {
        public int ConnectionId { get; set; }
        public string PrincipalType { get; set; }
        public string InitialScript { get; set; }
    }

    public class RestoreScriptResponse
    {
        public string Script { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
