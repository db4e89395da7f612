/*
 * Holds one audit record of a change: the action, old and new values, their differences, who made
 * it, when, through which API route, and the request payload. The full constructor fills every
 * field but RequestPayload.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class AuditLogItem : ItemBase
    {
        public string Action { get; set; }

        public string OldValues { get; set; }

        public string NewValues { get; set; }

        public string Differences { get; set; }

        public string RequestPayload { get; set; }

        public string ChangedBy { get; set; }

        public string Description { get; set; }

        public string ApiRoute { get; set; }

        public DateTime ChangedAt { get; set; }

        public AuditLogItem()
        { }

        public AuditLogItem(string action, string oldValues, string newValues, string changedBy, string apiRoute = "", string description = "", string differences = "", DateTime? changedAt = null)
        {
            Action = action;
            OldValues = oldValues;
            NewValues = newValues;
            ChangedBy = changedBy;
            ApiRoute = apiRoute;
            Description = description;
            Differences = differences;
            // A null time becomes the current UTC time at construction, so omitting it and passing
            // null behave the same.
            ChangedAt = changedAt ?? DateTime.UtcNow;
        }
    }
}
