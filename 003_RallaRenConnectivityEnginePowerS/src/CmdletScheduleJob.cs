/*
 * Implements New-ConnectivityEngineJobSchedule, which turns switch and string parameters into one
 * provider type and a ScheduleJobParameters object and then schedules the named job. ProcessRecord
 * runs every validation first and prints each problem in red, then returns without scheduling if
 * any check failed. Only valid input reaches ShouldProcess. After that, the base GetJobProvider
 * resolves the provider for ScheduleTaskFor, the job is fetched by JobName, and it is scheduled
 * with options from CreateStartOptions. Any exception, including one from parsing LogLevel, is
 * logged and reported rather than rethrown.
 */
using RallaRen.ConnectivityEngine.PowerShell.Utility;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz.Client;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.SearchJobs;
using IJob = DorbeRex.Toolkit.SearchJobs.IJob;
using System;
using System.Management.Automation;
using System.Reflection;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  [Cmdlet(VerbsCommon.New, "ConnectivityEngineJobSchedule", SupportsShouldProcess = true)]
  public class CmdletScheduleJob : CmdletBase
  {
    private static readonly ILogger logger;

    #region input parameters

    [Parameter(HelpMessage = "Connection Task", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 1)]
    public SwitchParameter ConnectionTask { get; set; }

    [Parameter(HelpMessage = "Content Task", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 2)]
    public SwitchParameter ContentTask { get; set; }

    [Parameter(HelpMessage = "Site Task", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 3)]
    public SwitchParameter SiteTask { get; set; }

    [Parameter(HelpMessage = "Target Task", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 4)]
    public SwitchParameter TargetTask { get; set; }

    /// <summary>
    /// Title of the connection, content or target the job belongs to; GetJobProvider does not use
    /// it for site tasks.
    /// </summary>
    [Parameter(Mandatory = true)]
    public string ScheduleTaskFor;
    [Parameter(Mandatory = true)]
    public string JobName;

    [Parameter(Mandatory = false)]
    public string AlertMeOnEmail;
    [Parameter(Mandatory = false)]
    public string AssignedJobServer;
    [Parameter(Mandatory = false)]
    public string LogLevel;
    /// <summary>
    /// Read as hours and minutes separated by a colon, e.g. "08:30".
    /// </summary>
    [Parameter(Mandatory = true)]
    public string StartTime;


    [Parameter(HelpMessage = "Daily Schedule", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 6)]
    public SwitchParameter Daily { get; set; }

    [Parameter(HelpMessage = "Weekly Schedule", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 7)]
    public SwitchParameter Weekly { get; set; }

    [Parameter(HelpMessage = "Monthly Schedule", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 8)]
    public SwitchParameter Monthly { get; set; }

    [Parameter(Mandatory = false)]
    public string ScheduleDay;
    [Parameter(Mandatory = false)]
    public string SelectedMonth;
    [Parameter(Mandatory = false)]
    public string SelectedDay;
    [Parameter(Mandatory = true)]
    public string RunEvery;
    [Parameter(Mandatory = false)]
    public string EveryXMinutes;
    [Parameter(Mandatory = false)]
    public string RunFor;
    /// <summary>
    /// Parsed with bool.TryParse, so only "true" in any letter case turns repeating on. Anything
    /// else means no repeat, and EveryXMinutes and RunFor are then not checked.
    /// </summary>
    [Parameter(Mandatory = false)]
    public string RepeatWithinTheDay;

    #endregion

    static CmdletScheduleJob()
    {
      // Logger configuration runs before the logger is fetched, once per type.
      Util.ConfigureLogger();
      logger = LogManager.GetLogger(typeof(CmdletScheduleJob));
    }
    protected override void ProcessRecord()
    {
      try
      {
        bool bError = false;
        var theType = ProviderType.None;
        // Switches are checked in the order Connection, Content, Target, Site. The first one set
        // wins, and each later one adds an error naming the type already chosen. For example,
        // -ContentTask -SiteTask keeps Content and reports the conflict.
        if (ConnectionTask)
          theType = ProviderType.Connection;

        if (ContentTask)
        {
          if (theType == ProviderType.None)
            theType = ProviderType.Content;
          else
          {
            bError = true;
            WriteHost("The different provider was already specified" + theType.ToString(), ConsoleColor.Red);

          }
        }
        if (TargetTask)
        {
          if (theType == ProviderType.None)
            theType = ProviderType.Target;
          else
          {
            bError = true;
            WriteHost("The different provider was already specified" + theType.ToString(), ConsoleColor.Red);
          }
        }
        if (SiteTask)
        {
          if (theType == ProviderType.None)
            theType = ProviderType.Site;
          else
          {
            bError = true;
            WriteHost("The different provider was already specified" + theType.ToString(), ConsoleColor.Red);
          }
        }
        if (theType == ProviderType.None)
        {
          bError = true;
          WriteHost("Please specify one provider type: connectiontask, contenttask, targettask or sitetask", ConsoleColor.Red);
        }

        if (!Daily && !Weekly && !Monthly)
        {
          bError = true;
          WriteHost("Please specify the scheduale type:DailySchedule, WeeklySchedule or MonthlySchedule ", ConsoleColor.Red);
        }

        // An empty StartTime falls back to hour 0, minute 0; otherwise "8:30" splits into "8" and
        // "30".
        string[] numbers = String.IsNullOrEmpty(StartTime) ? new string[] { "0", "00" } : StartTime.Split(':');

        // Several schedule switches are not rejected; later checks override earlier ones, so
        // Weekly beats Monthly and Monthly beats Daily. For example, -Daily -Weekly schedules
        // weekly. With no switch set, Daily stays only as the default for the checks below, since
        // an error was already recorded.
        var scheduleType = ScheduleTypeEnum.Daily;
        if (Daily)
          scheduleType = ScheduleTypeEnum.Daily;
        if (Monthly)
          scheduleType = ScheduleTypeEnum.Monthly;
        if (Weekly)
          scheduleType = ScheduleTypeEnum.Weekly;

        // TryParse leaves 0 on failure, so unparsable parts become 0. For example, "ab:15" gives
        // 0:15.
        int startHour = 0; int.TryParse(numbers[0], out startHour);
        int startMinute = 0; int.TryParse(numbers[1], out startMinute);
        int scheduleDay = 0; int.TryParse(ScheduleDay, out scheduleDay);
        int runEvery = 0; int.TryParse(RunEvery, out runEvery);
        bool isRepeatWithinDay = false; bool.TryParse(RepeatWithinTheDay, out isRepeatWithinDay);

        var paramsToSchedule = new ScheduleJobParameters
        {
          ScheduleType = scheduleType,
          StartTime = new StartTimeStruct
          {
            Hour = startHour,
            Minute = startMinute
          },
          IsRepeatWithinDay = isRepeatWithinDay,
          DayOfMonth = scheduleDay,
          RunEvery = runEvery
        };

        // DayOfMonth takes ScheduleDay as parsed and is not range-checked here.
        switch (scheduleType) // validations
        {
          case ScheduleTypeEnum.Daily:
            if (runEvery < 0)
            {
              bError = true;
              WriteHost("Invalid Days Interval value: must be a positive integer.", ConsoleColor.Red);
            }
            break;
          case ScheduleTypeEnum.Monthly:
            // Only presence is checked: SelectedMonth (here) and SelectedDay (Weekly) set the flag
            // of that name in any letter case; a name that is none of them selects nothing.
            if (String.IsNullOrEmpty(SelectedMonth))
            {
              bError = true;
              WriteHost("A month must be selected", ConsoleColor.Red);
            }
            else
              typeof(SelectedMonths).GetField(SelectedMonth.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.SetValue(paramsToSchedule.SelectedMonths, true);
            break;
          case ScheduleTypeEnum.Weekly:
            if (String.IsNullOrEmpty(SelectedDay))
            {
              bError = true;
              WriteHost("A week must be picked", ConsoleColor.Red);
            }
            else
              typeof(SelectedWeekDays).GetField(SelectedDay.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.SetValue(paramsToSchedule.SelectedWeekDays, true);
            // Weekly also checks the interval, while Monthly does not look at RunEvery.
            if (runEvery < 0)
            {
              bError = true;
              WriteHost("Invalid Week Interval value: must be a positive integer.", ConsoleColor.Red);
            }
            break;
        }

        if (paramsToSchedule.IsRepeatWithinDay)
        {
          var tempRepeatFor = 0; var tempRepeatWithin = 0;
          // EveryXMinutes must parse and lie between 0 and 1400. A failed parse leaves
          // tempRepeatWithin at 0, which the next check then uses as its lower bound.
          if (!(int.TryParse(EveryXMinutes, out tempRepeatWithin) && tempRepeatWithin >= 0) || tempRepeatWithin > 1400)
          {
            bError = true;
            WriteHost("Invalid Repeat Every value: must be an integer between 0 and 1400.", ConsoleColor.Red);
          }
          // RunFor must parse, be non-negative and be at least EveryXMinutes. For example, every
          // 30 for 120 passes, while every 30 for 20 fails.
          if (!(int.TryParse(RunFor, out tempRepeatFor) && tempRepeatFor >= 0) || tempRepeatFor < tempRepeatWithin)
          {
            bError = true;
            WriteHost("Invalid Repeat For value: must be an integer not smaller than Repeat Every value.", ConsoleColor.Red);
          }
          // Stored even when invalid; the bError check below keeps such values from being
          // scheduled.
          paramsToSchedule.RepeatEveryMinutes = tempRepeatWithin;
          paramsToSchedule.RepeatForMinutes = tempRepeatFor;
        }

        // All messages have already been printed, so one run lists every input problem.
        if (bError)
          return;

        // Checked after validation and before any lookup, so under -WhatIf no provider or job is
        // resolved.
        if (!ShouldProcess(JobName, "Schedule job"))
          return;

        // Any exception from the lookup or from scheduling lands in the catch below.
        IJobProvider prov = GetJobProvider(ScheduleTaskFor, theType);

        IJob job = prov.GetJob(JobName);

        job.Schedule(CreateStartOptions(), paramsToSchedule);

      }
      catch (Exception ex)
      {
        logger.Error("InternalProcessRecord failed with error: " + ex);
        WriteHost("Schedule job error: " + ex.Message, ConsoleColor.Red);
        WriteHost("Please check your inputs!", ConsoleColor.Red);
        return;
      }

      // Reached only when the try block ran to its end; the early returns above skip this message.
      WriteHost("Task has been scheduled", ConsoleColor.Green);
    }

    /// <summary>
    /// An empty or missing LogLevel gives Info. Otherwise Enum.Parse needs the exact,
    /// case-sensitive name or a number, and it throws for anything else, which the caller's catch
    /// then reports.
    /// </summary>
    protected JobStartOptions CreateStartOptions()
    {
      JobStartOptions args = new JobStartOptions
      {
        LogLevel = String.IsNullOrEmpty(LogLevel) ? DorbeRex.Search.Logging.LogLevel.Info : (DorbeRex.Search.Logging.LogLevel)Enum.Parse(typeof(DorbeRex.Search.Logging.LogLevel), LogLevel)
      };
      // Added unconditionally, including when AlertMeOnEmail was not supplied and is null.
      args.EmailAddresses.Add(AlertMeOnEmail);
      return args;
    }
  }
}
