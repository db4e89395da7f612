using Newtonsoft.Json;
using System.Runtime.Serialization;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess.ExportAndImport;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// ItemBase is the base of all item information objects.
    /// </summary>
    [DataContract]
    [JsonObject]
    public abstract class ItemBase
    {
        /// <summary>
        /// Id. Throws invalid operation exception if the id is not set.
        /// </summary>
        [JsonIgnore]
        public int Id
        {
            get
            {
                // Reading Id on a new item fails, so check IsNew or use NullableId before the
                // first save.
                if (!NullableId.HasValue)
                {
                    throw new System.InvalidOperationException("Id is not defined for new elements.");
                }
                return NullableId.Value;
            }
            set
            {
                // Any int, zero included, counts as an id that is set, so the item stops being
                // new.
                NullableId = value;
            }
        }

        /// <summary>
        /// Id which maybe null
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "id")]
        [DoNotExport]
        [DoNotBackup]
        public int? NullableId { get; set; }
        
        /// <summary>
        /// Whether the entity is a new element, therefore id is null
        /// </summary>
        [JsonIgnore]
        public bool IsNew
        {
            get { return !NullableId.HasValue; }
        }
    }
}
