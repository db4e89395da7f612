/*
 * Records which months a schedule runs in, as one flag per month, and prints the chosen ones.
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    public class SelectedMonths
    {
        public bool January;
        public bool February;
        public bool March;
        public bool April;
        public bool May;
        public bool June;
        public bool July;
        public bool August;
        public bool September;
        public bool October;
        public bool November;
        public bool December;

        /// <summary>
        /// Appends "|Name" for each set flag in calendar order, so the result starts with a pipe
        /// and is empty when no flag is set. Example: March and June give "|March|June".
        /// </summary>
        public override string ToString()
        {
            var months = string.Empty;
            if (January) months += "|January";
            if (February) months += "|February";
            if (March) months += "|March";
            if (April) months += "|April";
            if (May) months += "|May";
            if (June) months += "|June";
            if (July) months += "|July";
            if (August) months += "|August";
            if (September) months += "|September";
            if (October) months += "|October";
            if (November) months += "|November";
            if (December) months += "|December";
            return months;
        }
    }
}
