/*
 * Audit log storage: records an action with old, new and request objects plus user, route and
 * description, optionally with differences, and deletes by age.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public interface IAuditLogService : IDalService<AuditLogItem>
    {
        void LogAction(string action, object oldObject, object newObject, object requestPayload, string user, string apiRoute = "", string description = "", bool calculateDifferences = false);

        int Delete(TimeSpan maxAge);
    }
}
