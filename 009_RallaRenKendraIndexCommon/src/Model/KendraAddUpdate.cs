/*
 * Serializable request shapes: a batch of documents to add or update, a list of ids to delete, and
 * an access entry with name, access and type.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.KendraIndexCommon.Model
{
    [Serializable]
    public class KendraAddUpdate
    {
        public KendraAddUpdate()
        {
            // Starts empty rather than null, so items can be added at once.
            Documents = new List<KendraDocument>();
        }

        public List<KendraDocument> Documents { get; set; }
    }

    [Serializable]
    public class KendraDelete
    {
        public KendraDelete()
        {
            Id = new List<string>();
        }

        public List<string> Id { get; set; }
    }

    [Serializable]
    public class ACL
    {
        public ACLAcess Access { get; set; }
        public string Name { get; set; }
        public ACLType Type { get; set; }


    }
}
