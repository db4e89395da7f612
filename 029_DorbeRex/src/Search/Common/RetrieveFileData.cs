/*
 * Result holder for one retrieved file: id and filedata start null, extension defaults to txt, the
 * metadata collection is pre-created, and the other strings default to empty.
 */
namespace DorbeRex.Search.Common
{
	using System;

	public class RetrieveFileData
	{
		public string id;
		public string subid = "";
		public string folderid = "";
		public string foldersubid = "";
		public byte[] filedata;
		public string extension = "txt";
		public string redirectURL = "";
		public string filename = "";
		public string warningMSG = "";
		public Boolean recheckACLs = false;
		public string grantACL = "";
		public string denyACL= "";
		public SPWMetaDataCollection metadata = new SPWMetaDataCollection();
		public Boolean writetoLog = false;
		public string traceInfo = "";
		public string errorURL = "";
	}
}
