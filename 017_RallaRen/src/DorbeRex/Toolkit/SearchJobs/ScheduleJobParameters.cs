/*
 * Carries the settings of a recurring schedule and prints them for logging. The constructor fills
 * the week-day and month selections, so both are non-null on a fresh instance.
 */
using System;

namespace DorbeRex.Toolkit.SearchJobs
{
    public class ScheduleJobParameters
    {
        public ScheduleJobParameters()
        {
            SelectedWeekDays = new SelectedWeekDays();
            SelectedMonths = new SelectedMonths();
        }

        public ScheduleTypeEnum ScheduleType { get; set; }

        public int RunEvery { get; set; }

        public StartTimeStruct StartTime { get; set; }

        public bool IsRepeatWithinDay { get; set; }

        public int RepeatEveryMinutes { get; set; }

        public int RepeatForMinutes { get; set; }

        public SelectedWeekDays SelectedWeekDays { get; set; }

        public SelectedMonths SelectedMonths { get; set; }

        public int DayOfMonth { get; set; }

        public override string ToString()
        {
            // Each setting goes on its own tab-indented line, for example "ScheduleJobParameters:"
            // then a new line and a tab before "ScheduleType=...". The selections print through
            // their own ToString, such as "|Monday|Friday".
            var separator = Environment.NewLine + "\t";
            return string.Format(
                "ScheduleJobParameters:{0}ScheduleType={1}{0}RunEvery={2}{0}StartTime={3}{0}IsRepeatWithinDay={4}{0}RepeatEveryMinutes={5}{0}RepeatForMinutes={6}{0}SelectedWeekDays={7}{0}SelectedMonths={8}{0}DayOfMonth={9}{0}",
                separator, ScheduleType, RunEvery, StartTime, IsRepeatWithinDay, RepeatEveryMinutes,
                RepeatForMinutes, SelectedWeekDays, SelectedMonths, DayOfMonth);
        }
    }
}
