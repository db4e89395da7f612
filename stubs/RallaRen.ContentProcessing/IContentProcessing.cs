// Stand-in for the SOAP service contract of the maker's content processing service
// (RallaRen.ContentProcessing, not served by any registry); 031's EnrichmentServicePipeline calls
// it through a WCF ChannelFactory over BasicHttp(s)Binding.
using System.ServiceModel;

namespace RallaRen.ContentProcessing
{
    [ServiceContract]
    public interface IContentProcessing
    {
        [OperationContract]
        ProcessedItemV0 ProcessItem(Item item);
    }
}
