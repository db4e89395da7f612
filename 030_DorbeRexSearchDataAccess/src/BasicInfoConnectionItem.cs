/*
 * Holds only the title and type of a connection, nothing more.
 */
namespace DorbeRex.Search.DataAccess
{
    public class BasicInfoConnectionItem : ItemBase
    {
        public BasicInfoConnectionItem()
        { }

        public string Title { get; set; }
        public string Type { get; set; }
    }
}
