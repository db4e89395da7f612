using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// This is still listed in XmlInclude so that saved states of this type keep deserializing.
    /// </summary>
    public class ExistingFoldersState : CrawlItemState
    {
        // nothing is needed while on a crawl start we clean all progress objects up (originally it had been created for the slow services external folders loading)
    }
}
