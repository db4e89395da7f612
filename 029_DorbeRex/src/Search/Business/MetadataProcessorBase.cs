/*
 * Holds the format processor, connection and content item that derived metadata processors share,
 * and gives them two per-property helpers. One maps a configured value type to the metadata
 * record's type enum. The other normalizes DateTime values after a value has been set.
 * MetadataProcessor uses the mapping when it builds each record, and calls normalization only for
 * non-empty records whose type is DateTime.
 */
using System;
using System.Data;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Search.Business
{
   public abstract class MetadataProcessorBase
   {
      protected MetadataProcessorBase(IAdvancedFormatProcessor formatProcessor, ConnectionItem connectionItem, ContentItem contentItem)
      {
         _formatProcessor = formatProcessor;
         _connectionItem = connectionItem;
         _contentItem = contentItem;
      }

      protected static void NormalizeDateTimeValue(MetadataItem metadataItem, SPWMetaData metadata)
      {
         // Callers must check the type first; a record of any other type throws here rather than
         // being left unchanged.
         if (metadata.dataType != SPWMetaData.DataTypeEnum.DateTime)
         {
            throw new ArgumentException(@"Metadata type is not DateTime", "metadata");
         }

         _logger.Debug(
            "Normalizing DateTime property \"{0}\" having value \"{1}\" of type \"{2}\".",
            metadataItem.Property,
            metadata.dataValue.ToStringEx(),
            metadata.dataValue == null ? "<null>" : metadata.dataValue.GetType().FullName);

         // A DateTime array is normalized element by element and stays an array. Any other value
         // goes to the cast below, so it must be a single non-null DateTime.
         if (metadata.dataValue is DateTime[])
         {
            metadata.dataValue = ((DateTime[])metadata.dataValue).
               Select(x => MetadataValueProcessor.NormalizeSingleDateTimeValue(metadataItem.Property, x)).ToArray();
         }
         else
         {
            metadata.dataValue = MetadataValueProcessor.NormalizeSingleDateTimeValue(metadataItem.Property, (DateTime)metadata.dataValue);
         }

         _logger.Trace(
            "Normalization is done, new value is \"{0}\" of type \"{1}\".",
            metadata.dataValue.ToStringEx(),
            metadata.dataValue == null ? "<null>" : metadata.dataValue.GetType().FullName);
      }


      /// <summary>
      /// Maps each of the six handled types one to one, e.g. Integer gives Int and Numeric gives
      /// Double; any other value throws.
      /// </summary>
      protected SPWMetaData.DataTypeEnum MetadataContentType2DataType(MetadataValueDataType type)
      {
         switch (type)
         {
            case MetadataValueDataType.Boolean:
               return SPWMetaData.DataTypeEnum.Boolean;
            case MetadataValueDataType.DateTime:
               return SPWMetaData.DataTypeEnum.DateTime;
            case MetadataValueDataType.Integer:
               return SPWMetaData.DataTypeEnum.Int;
            case MetadataValueDataType.Numeric:
               return SPWMetaData.DataTypeEnum.Double;
            case MetadataValueDataType.Text:
               return SPWMetaData.DataTypeEnum.String;
            case MetadataValueDataType.Object:
               return SPWMetaData.DataTypeEnum.Object;
            default:
               throw new Exception("Invalid dataset metadata content type: " + type.ToString());
         }
      }

      /// <summary>
      /// Assigned only in the constructor; the derived processor passes this to its script helper
      /// and notes it may be null.
      /// </summary>
      protected IAdvancedFormatProcessor _formatProcessor;
      protected ConnectionItem _connectionItem;
      protected ContentItem _contentItem;

      private static readonly ILogger _logger = LogManager.GetLogger(typeof(MetadataProcessorBase)); 
   }
}
