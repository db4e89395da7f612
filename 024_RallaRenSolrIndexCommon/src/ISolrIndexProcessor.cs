using System.Collections.Generic;
using RallaRen.ContentProcessing;
using RallaRen.SolrIndexCommon.Model;
using DorbeRex.Toolkit.Common;

namespace RallaRen.SolrIndexCommon
{
    public interface ISolrIndexProcessor
    {
        /// <summary>
        /// Tell Solr to look for _s or _i etc when writing items to it.
        /// Normally dynamic is only used during dev when auto-creating a collection as defining schema types statically is
        /// complex.
        /// This slows down Solr a little as it has to interpret and update schema as it indexes, so some recommend always using load of pre defined Field templates linked to the data needing indexing
        /// </summary>
        bool UseDynamicSchemaTypes { get; set; }

        /// <summary>
        /// Gets the index collection.
        /// </summary>
        string Collection { get; }

        /// <summary>
        /// Items are only queued here; Post sends them.
        /// </summary>
        void AddItem(Item item);

        /// <summary>
        /// Returns a collection name for the given field mapping.
        /// </summary>
        string GetOrCreateCollection(Dictionary<string, MetadataField> mapping);

        bool IndexExists();

        void PushSchemaForConfig(Dictionary<string, MetadataField> mappings);

        void DeleteCollection();

        /// <summary>
        /// Returns the ids, timings and message for the send.
        /// </summary>
        PostStatus Post();

        void GetSolrSchema();
    }
}
