using DorbeRex.Search.Common.Business;
using System.Collections;
using System.Data;
using RallaRen.TextExtraction;

namespace DorbeRex.Search.Common.Interfaces
{
    /// <summary>
    /// Represents a contract for processing metadata exposed from the service object model.
    /// </summary>
    /// <remarks>
    /// **The ProcessMetadata() method allow all processors to establish a common processing pattern.**
    /// 
    /// **Implementing this contract results in metadata exposure that was derived automatically from the 
    /// application's object model.**  
    /// </remarks>

    public interface IMetadataProcessor
    {
        /// <summary>
        /// Same inputs as ProcessMetadata, with the scripted variant taking custom scripts into
        /// account.
        /// </summary>
        ProcessMetadataResult ProcessCustomScriptedMetadata(DataSet ds,
            SPWMetaDataCollection builtInProperties,
            Hashtable rawSecurityInfo, Hashtable dsTitleHT, MetadataProcessorItem crawlItem, Hashtable persistHT);

        /// <summary>
        /// rawSecurityInfo and persistHT are shared hashtables, so entries added by one processor
        /// are visible to later ones.
        /// </summary>
        ProcessMetadataResult ProcessMetadata(DataSet ds,
            SPWMetaDataCollection builtInProperties,
            Hashtable rawSecurityInfo, Hashtable dsTitleHT, MetadataProcessorItem crawlItem, Hashtable persistHT);
       
        /// <summary>
        /// Describes which properties a template exposes, for use before any item is processed.
        /// </summary>
        ContentMetadataDefinition GetPropertiesByTemplate();               
    }

}
