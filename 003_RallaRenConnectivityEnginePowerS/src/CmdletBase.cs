/*
 * Shared base for the cmdlets. It lets the runtime find dependent assemblies in the folder of the
 * executing assembly, and it offers three ways to write text to the PowerShell host. It also
 * builds a job provider for a chosen provider type. Derived cmdlets call WriteHost for user
 * messages and GetJobProvider once their own input checks pass.
 */
using System;
using System.Management.Automation;
using System.Reflection;
using System.IO;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz.Client;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.SearchJobs;

namespace RallaRen.ConnectivityEngine.PowerShell
{

  public abstract class CmdletBase : PSCmdlet
  {
    /// <summary>
    /// Static, so it is shared by all cmdlet instances, and GetJobProvider overwrites it on every
    /// call.
    /// </summary>
    private static IDalServiceFactory _dalFactory;
    /// <summary>
    /// Each instance adds its own LoadAssembly handler to the current AppDomain, and the handler
    /// runs whenever the runtime cannot resolve an assembly by name there.
    /// </summary>
    public CmdletBase()
    {
      AppDomain currentDomain = AppDomain.CurrentDomain;
      currentDomain.AssemblyResolve += new ResolveEventHandler(LoadAssembly);
    }

    private Assembly LoadAssembly(object sender, ResolveEventArgs args)
    {
      FileInfo thisAssemblyPath = new FileInfo(Assembly.GetExecutingAssembly().Location);
      string assemblyFolder = thisAssemblyPath.Directory.FullName;

      // Keeps only the simple name before the first comma. For example, "Foo.Bar, Version=...,
      // Culture=neutral" becomes "Foo.Bar", which is then looked for as Foo.Bar.dll.
      string assemblyName = args.Name.Split(new string[] { "," }, StringSplitOptions.None)[0];
      string extension = "dll";

      string assemblyFileName = Path.Combine(assemblyFolder, String.Format("{0}.{1}", assemblyName, extension));

      if (!System.IO.File.Exists(assemblyFileName))
      {
        // Returns null when no matching file exists, so the runtime reports a load failure.
        return null;
      }

      Assembly libAssembly = Assembly.LoadFrom(assemblyFileName);
      return libAssembly;
    }

        protected void WriteHost(string msg)
        {
            Host.UI.WriteLine(msg);
        }

        /// <summary>
        /// Keeps the host's current background color and changes only the text color.
        /// </summary>
        protected void WriteHost(string msg, ConsoleColor fgColor)
        {
            ConsoleColor bgColor = Host.UI.RawUI.BackgroundColor;
            Host.UI.WriteLine(fgColor, bgColor, msg);
        }

        protected void WriteHost(string msg, ConsoleColor fgColor, ConsoleColor bgColor)
        {
            Host.UI.WriteLine(fgColor, bgColor, msg);
        }
    
        protected IJobProvider GetJobProvider(string runJobFor, ProviderType providerType)
        {
            _dalFactory = DependencyInjectionHelper.Resolve<IDalServiceFactory>();
            var searchJobsContext = new SearchJobsContext(_dalFactory, new RemoteJobEngine(_dalFactory));
            var jobProviderFactory = searchJobsContext.GetJobProviderFactory();

            // Site needs no name, so runJobFor is ignored for it. The other three look up the
            // provider by the trimmed title, so runJobFor must be non-null for them. Any other
            // type, such as None, yields null.
            if (providerType == ProviderType.Site)
                return jobProviderFactory.GetSiteJobProvider();

            if (providerType == ProviderType.Connection)
                return jobProviderFactory.GetConnectionJobProviderByTitle(runJobFor.Trim());

            if (providerType == ProviderType.Content)
                return jobProviderFactory.GetContentJobProviderByTitle(runJobFor.Trim());

            if (providerType == ProviderType.Target)
                return jobProviderFactory.GetTargetJobProviderByTitle(runJobFor.Trim());
            return null;
        }
  }
}
