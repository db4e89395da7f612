using System.Collections.Generic;
using System.Data;
using DorbeRex.Security.Common;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The HOST of a metadata script: it reads the item's data set and declares the metadata
    /// properties the content offers, which the caller reads from metaList.
    /// </summary>
    public class ScriptSetMetaHost : ScriptBaseHost, ISetMeta
    {
        public DataSet ds = null;
        public List<MetaDataSettings> metaList = new List<MetaDataSettings>();

        public DataSet GetDataSet()
        {
            return ds;
        }

        public bool AddStringMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            return AddMetadata(MetaDataSettings.DataTypeEnum.STRING, name, desc, scriptEnabled, columns, metascript);
        }

        public bool AddBooleanMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            return AddMetadata(MetaDataSettings.DataTypeEnum.BOOLEAN, name, desc, scriptEnabled, columns, metascript);
        }

        public bool AddNumberMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            return AddMetadata(MetaDataSettings.DataTypeEnum.NUMBER, name, desc, scriptEnabled, columns, metascript);
        }

        public bool AddIntegerMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            return AddMetadata(MetaDataSettings.DataTypeEnum.INTEGER, name, desc, scriptEnabled, columns, metascript);
        }

        public bool AddDateMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            return AddMetadata(MetaDataSettings.DataTypeEnum.DATE, name, desc, scriptEnabled, columns, metascript);
        }

        private bool AddMetadata(MetaDataSettings.DataTypeEnum type, string name, string desc, bool scriptEnabled, string columns, string metascript)
        {
            metaList.Add(new MetaDataSettings { metaType = type, name = name, desc = desc, scriptEnabled = scriptEnabled, columns = columns, metascript = metascript });
            return true;
        }
    }
}
