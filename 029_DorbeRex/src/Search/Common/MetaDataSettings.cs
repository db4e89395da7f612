namespace DorbeRex.Search.Common
{
	/// <summary>
	/// A declaration; (user interface settings converted into string constants)
	/// </summary>
	public class MetaDataSettings
    {
        /// <summary>
        /// The order of these members sets their underlying values. Reordering changes any stored
        /// numeric value.
        /// </summary>
        public enum DataTypeEnum { STRING, BOOLEAN, NUMBER, INTEGER, DATE };
        #region Fields
        public string name;
		public string desc;
		public bool scriptEnabled;
		/// <summary>
		/// This is a single string. The format of multiple columns is not defined here.
		/// </summary>
		public string columns;
		public string metascript;
		public DataTypeEnum metaType;

        #endregion
    }
}
