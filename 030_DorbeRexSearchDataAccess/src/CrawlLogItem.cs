/*
 * Record of one crawl log entry, with its status, URL, change type, timing and a list of messages
 * that each carry their own status and flags.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public class CrawlLogItem
    {
        public CrawlLogItem()
        {
            // Messages starts empty, so entries can be appended without a null check.
            Messages = new List<Message>();
        }

        public CrawlLogItemStatus Status { get; set; }
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// Derived from LastUpdate on every read, using the current culture's default date format;
        /// it has no setter.
        /// </summary>
        public string Timestamp { get { return LastUpdate.ToString(); } }

        public CrawlLogItemType Type { get; set; }
        public string Url { get; set; }
        public CrawlLogItemChangeType ChangeType { get; set; }
        public string ItemUniqueHash { get; set; }

        public float ProcessingTime { get; set; }

        public List<Message> Messages { get; set; }

        public class Message
        {
            public string Text { get; set; }
            public CrawlLogItemStatus Type { get; set; }
            public bool IsRecrawlMessage { get; set; }
            public bool IsHidden { get; set; }
            public int MessageHash { get; set; }
        }
    }
}
