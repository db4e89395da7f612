/*
 * Reads permanent change log entries for one content source.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IPermanentChangeLogService
    {
        IEnumerable<PermanentChangeLogItem> GetByContent(int contentId);
    }
}
