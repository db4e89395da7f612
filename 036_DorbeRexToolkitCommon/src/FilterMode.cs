namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Constant used for Crawler management
    /// </summary>
    public enum FilterMode
    {
        /// <summary>
        /// Top N mode, default to TOP
        /// </summary>
        TopN = 0,

        /// <summary>
        /// Specific, used for retry mode
        /// </summary>
        Specific = 1
    }
}
