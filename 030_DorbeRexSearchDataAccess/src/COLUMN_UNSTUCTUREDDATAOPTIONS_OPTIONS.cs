namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Display texts for the unstructured data choice. The strings themselves are the stored
    /// values, so renaming one breaks items already saved with it.
    /// </summary>
    public class COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS
    {
        /// <summary>
        /// Represents the option 'None (metadata only)'.
        /// 
        /// @Text = 'None (metadata only)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_NONE_METADATAONLY_ = "None (metadata only)";

        /// <summary>
        /// Represents the option 'Text (database columns)'.
        /// 
        /// @Text = 'Text (database columns)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_TEXT_DATABASECOLUMNS_ = "Text (database columns)";

        /// <summary>
        /// Represents the option 'File (network share)'.
        /// 
        /// @Text = 'File (network share)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_FILE_NETWORKSHARE_ = "File (network share)";

        /// <summary>
        /// Represents the option 'File (database blob)'.
        /// 
        /// @Text = 'File (database blob)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_FILE_DATABASEBLOB_ = "File (database blob)";

        /// <summary>
        /// Represents the option 'File (database text)'.
        /// 
        /// @Text = 'File (database text)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_FILE_DATABASETEXT_ = "File (database text)";

        /// <summary>
        /// Represents the option 'File (create zip)'.
        /// 
        /// @Text = 'File (create zip)'
        /// @Value = ''
        /// </summary>
        public const string CHOICE_FILE_CREATEZIP_ = "File (create zip)";
    }
}
