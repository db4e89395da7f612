/*
 * Three string settings for a SQL source, each defaulting to an empty string.
 */
using DorbeRex.Search.Common.Interfaces;
namespace DorbeRex.Search.Common
{
    public class SQLSourceAdditionalFields
    {
        public string MetadataSQL = "";
        public string MetadataScript = "";
        public string AlternateDateFormat = "";
    }
}
