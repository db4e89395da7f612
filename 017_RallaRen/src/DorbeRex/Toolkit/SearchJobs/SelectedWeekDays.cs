/*
 * Records which week days a schedule runs on, one flag per day.
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    public class SelectedWeekDays
    {
        public bool Monday;
        public bool Tuesday;
        public bool Wednesday;
        public bool Thursday;
        public bool Friday;
        public bool Saturday;
        public bool Sunday;

        /// <summary>
        /// Monday comes first; Monday and Friday give "|Monday|Friday", and no flags give an empty
        /// string.
        /// </summary>
        public override string ToString()
        {
            var days = string.Empty;
            if (Monday) days += "|Monday";
            if (Tuesday) days += "|Tuesday";
            if (Wednesday) days += "|Wednesday";
            if (Thursday) days += "|Thursday";
            if (Friday) days += "|Friday";
            if (Saturday) days += "|Saturday";
            if (Sunday) days += "|Sunday";
            return days;
        }
    }
}
