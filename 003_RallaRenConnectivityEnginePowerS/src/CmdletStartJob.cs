/*
 * Implements Start-ConnectivityEngineJob, which runs a named job through the same provider
 * selection as the schedule cmdlet but without schedule parameters. ProcessRecord picks exactly
 * one provider type from the switches, resolves the provider and the job, asks ShouldProcess, and
 * then starts the job with options from CreateStartOptions. Validation errors are printed and stop
 * the run. Exceptions are logged and reported, and the success message follows only a started job.
 */
using RallaRen.ConnectivityEngine.PowerShell.Utility;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz.Client;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.SearchJobs;
using IJob = DorbeRex.Toolkit.SearchJobs.IJob;
using System;
using System.Management.Automation;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  [Cmdlet(VerbsLifecycle.Start, "ConnectivityEngineJob", SupportsShouldProcess = true)]
  public class CmdletStartJob : CmdletBase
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

    #endregion

    static CmdletStartJob()
    {
      // Runs once per type, before the first instance uses the logger.
      Util.ConfigureLogger();
      logger = LogManager.GetLogger(typeof(CmdletStartJob));
    }

    protected override void ProcessRecord()
    {
      try
      {
        bool bError = false;
        var theType = ProviderType.None;
        // The first switch set wins in the order Connection, Content, Target, Site, and any later
        // one records an error naming the type already chosen.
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
        // None left here means no switch was given, so there is nothing to look up.
        if (theType == ProviderType.None)
        {
          bError = true;
          WriteHost("Please specify one provider type: connectiontask, contenttask, targettask or sitetask", ConsoleColor.Red);
        }

        if (bError)
          return;

        // The provider and job are resolved before ShouldProcess, so under -WhatIf these lookups
        // still run and any exception they raise is reported by the catch.
        IJobProvider prov = GetJobProvider(ScheduleTaskFor, theType);

        IJob job = prov.GetJob(JobName);

        if (!ShouldProcess(JobName, "Start job"))
          return;
        job.Start(CreateStartOptions());
      }
      catch (Exception ex)
      {
        logger.Error("InternalProcessRecord failed with error: " + ex);
        WriteHost("Executing job error: " + ex.Message, ConsoleColor.Red);
        WriteHost("Please check your inputs!", ConsoleColor.Red);
        return;
      }
      // Skipped by every early return inside the try, including a declined ShouldProcess.
      WriteHost("Task has been started", ConsoleColor.Green);
    }

    protected JobStartOptions CreateStartOptions()
    {
      // An empty or missing LogLevel means Info. Otherwise Enum.Parse needs an exact,
      // case-sensitive name or a number, and it throws for anything else.
      JobStartOptions args = new JobStartOptions
      {
        LogLevel = String.IsNullOrEmpty(LogLevel) ? DorbeRex.Search.Logging.LogLevel.Info : (DorbeRex.Search.Logging.LogLevel)Enum.Parse(typeof(DorbeRex.Search.Logging.LogLevel), LogLevel)
      };
      // AlertMeOnEmail is added even when it was not given and is null.
      args.EmailAddresses.Add(AlertMeOnEmail);
      return args;
    }
  }
}
