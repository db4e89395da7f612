using DorbeRex.Search.Common.Business;
using System.Collections;
using System.Data;

namespace DorbeRex.Search.Common.Interfaces
{
    /// <summary>
    /// Represents a contract for processing metadata exposed from the service object model.
    /// </summary>
    /// <remarks>
    /// **The ProcessMetadata() method allow all processors to establish a common processing pattern.**
    /// 
    /// **Implementing this contract results in DataSet exposure that was derived from an alternate origin.**  
    /// </remarks>
    public interface IDsMetadataProcessor
    {
        /// <summary>
        /// The title and ID hashtables are filled from the DataSet so ProcessMetadata can look
        /// values up without it.
        /// </summary>
        void FillDatasetCaches(Hashtable dsTitleHT, Hashtable dsIDHT, DataSet ds, MetadataProcessorItem metadataProcessorItem, Hashtable persistHT); 

        /// <summary>
        /// No DataSet is passed here; it relies on the caches filled earlier by FillDatasetCaches.
        /// </summary>
        ProcessMetadataResult ProcessMetadata(SPWMetaDataCollection builtInProperties,
            Hashtable dsTitleHT, MetadataProcessorItem metadataProcessorItem,  Hashtable persistHT, Hashtable dsIDHT); 
    
    }
}
