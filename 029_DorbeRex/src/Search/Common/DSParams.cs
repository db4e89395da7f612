/*
 * Plain settings holder whose strings default to empty and whose flag defaults to false.
 */
namespace DorbeRex.Search.Common
{
	public class DSParams
	{
		public string fromcol="";
		public string toparam="";
		public string defval="";
		public bool isAdvanced=false;
		public string scriptDef = "";
	}
}
