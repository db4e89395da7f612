namespace RallaRen.Search.Jobs
{
    /// <summary>
    /// Holds a schedule string and nothing more. Parsing and validation happen elsewhere.
    /// </summary>
    public class JobWorkSchedule
    {
        public JobWorkSchedule(string serializedSchedule)
        {
            // Stored exactly as given, so null or empty input is kept without a check.
            RawFormat = serializedSchedule;
        }

        /// <summary>
        /// Raw format of the work schedule. Same as WorkScheduleSerialized but swithed to RallaRen job schedule formmat.
        /// </summary>
        public string RawFormat { get; set; }
    }
}
