<%@ Application Language="C#" %>
<%@ Import Namespace="System.Diagnostics" %>
<%@ Import Namespace="System.Linq" %>
<script runat="server">
    // The performance counter categories of Search.Performance, created as an install creates
    // them (counters named after ChPerformanceCounterType, split into words): CrawlApiController's
    // counters need them, and on Mono they live only as long as the process that made them.
    void Application_Start()
    {
        if (PerformanceCounterCategory.Exists("RallaRen Connectivity Hub Jobs"))
            return;
        var jobCounters = new CounterCreationDataCollection();
        foreach (string name in Enum.GetNames(typeof(Search.Performance.ChPerformanceCounterType)).Where(n => n != "CrawlJobsCount"))
            jobCounters.Add(new CounterCreationData(System.Text.RegularExpressions.Regex.Replace(name, "(?<!^)(?=[A-Z])", " "), "", PerformanceCounterType.NumberOfItems64));
        PerformanceCounterCategory.Create("RallaRen Connectivity Hub Jobs", "", PerformanceCounterCategoryType.MultiInstance, jobCounters);
        PerformanceCounterCategory.Create("RallaRen Connectivity Hub Job Service", "", PerformanceCounterCategoryType.MultiInstance,
            new CounterCreationDataCollection { new CounterCreationData("Crawl Jobs Count", "", PerformanceCounterType.NumberOfItems64) });
    }
</script>
