/*
 * Adds a recoverability flag to error details; the parameterless constructor marks errors
 * recoverable, and the other takes the flag along with the message.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CrawlErrorDetails : ErrorDetails
    {
        public CrawlErrorDetails()
        {
            CanRecover = true;
        }

        public CrawlErrorDetails(string errorMessage, bool canRecover) : base(errorMessage)
        {
            CanRecover = canRecover;
        }

        public bool CanRecover { get; set; }
    }
}
