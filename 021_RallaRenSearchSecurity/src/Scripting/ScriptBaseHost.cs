using System.Collections;
using System.Text;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Security.Common
{
    /// <summary>
    /// Base of the script hosts (the HOST object of crawl scripts): the script's own trace, which
    /// the caller logs after the script has run, and the tables every script can reach.
    /// </summary>
    public class ScriptBaseHost
    {
        public StringBuilder traceSB = new StringBuilder();
        /// <summary>
        /// Values shared by the scripts of one content; take lockObject before changing them.
        /// </summary>
        public Hashtable contentHT = null;
        public object lockObject = null;
        /// <summary>
        /// Values kept from one item to the next.
        /// </summary>
        public Hashtable persistHT = null;
        public string curLogPath = "";
        /// <summary>
        /// The raw content of the current item.
        /// </summary>
        public byte[] bytedata = null;

        public void WriteTrace(string message)
        {
            traceSB.AppendLine(message);
        }

        /// <summary>
        /// "" for null and DBNull, else the value's text, trimmed.
        /// </summary>
        public string MyToString(object value)
        {
            return CommonFunctions.MyToString(value);
        }
    }
}
