using System.Text;
using System.ServiceModel;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Services
{
    // NOTE: If you change the interface name "IDocumentService" here, you must also update the reference to "IDocumentService" in Web.config.
    [ServiceContract]
    public interface IDocumentService
    {
        /// <summary>
        /// Get the document data for the specified document (uses temp file)
        /// </summary>
        /// <param name="secureID">secure ID</param>
        /// <param name="crawlUrl">crawled URL of the document</param>
        /// <returns>document data</returns>
        [OperationContract]
        [FaultContract(typeof(ServiceAppFault))]
        DocumentData GetDocument(string secureID, string crawlUrl, string filenamePattern, string currUser, string groups, bool clientPreferDownload, out StringBuilder trace, IDalServiceFactory dalFactory);

        /// <summary>
        /// Get the document data for the specified document
        /// </summary>
        /// <param name="crawlUrl">crawled URL of the document</param>
        /// <param name="includeDocumentContent">if false, bypass real-time processing, including acquiring the document content (and rendering as HTML, if rendering is ON)</param>
        /// <returns>document data</returns>
        [OperationContract]
        [FaultContract(typeof(ServiceAppFault))]
        DocumentData GetDocumentData(string crawlUrl, bool includeDocumentContent, IDalServiceFactory dalFactory);
    }
}
