/*
 * Serializable error payloads: ErrorDetails holds a message, CrawlErrorDetails adds whether the
 * crawl can recover, and XmlInclude lets XmlSerializer write the subclass wherever ErrorDetails is
 * declared.
 */
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    [XmlInclude(typeof(CrawlErrorDetails))]
    public class ErrorDetails
    {
        public ErrorDetails()
        {
            ErrorMessage = "";
        }

        public ErrorDetails(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }
    }

    public class CrawlErrorDetails : ErrorDetails
    {
        public CrawlErrorDetails() : base()
        {
            // A crawl error built without arguments counts as recoverable.
            CanRecover = true;
        }

        public CrawlErrorDetails(string errorMessage, bool canRecover) : base(errorMessage)
        {
            CanRecover = canRecover;
        }

        public bool CanRecover { get; set; }

    }
}
