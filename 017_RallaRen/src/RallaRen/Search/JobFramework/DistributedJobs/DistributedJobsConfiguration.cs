/*
 * Reads the distributed-job settings from appSettings, using the Setting enum member names as
 * keys, and throws ApplicationException when a value is missing or not an integer. Each property
 * reads the value again on every access, except MaxThreadCount. MaxThreadCount multiplies the
 * per-processor setting by Environment.ProcessorCount.
 */
using System;
using DorbeRex.Search.Logging;
using System.Configuration;


namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public class DistributedJobsConfiguration : IDistributedJobsConfiguration
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DistributedJobsConfiguration));

        private enum Setting
        {
            NonFolderBatchSize,
            FolderBatchSize,
            HertbeatPeriod,
            HertbeatGraceTime,
            MaxThreadCountPerLogicalProcessor
        }

        public int NonFolderBatchSize
        {
            get { return GetIntSetting(Setting.NonFolderBatchSize); }
        }

        public int FolderBatchSize
        {
            get { return GetIntSetting(Setting.FolderBatchSize); }
        }

        public int HertbeatPeriod
        {
            get { return GetIntSetting(Setting.HertbeatPeriod); }
        }

        public int HertbeatGraceTime
        {
            get { return GetIntSetting(Setting.HertbeatGraceTime); }
        }

        private int maxThreadCount = 0;
        public int MaxThreadCount
        {
            get
            {
                // Cached only once the value is positive. For example, 2 per processor on 8
                // processors gives 16, while a product of zero or less is computed again on every
                // call.
                if (maxThreadCount > 0)
                    return maxThreadCount;

                maxThreadCount = GetIntSetting(Setting.MaxThreadCountPerLogicalProcessor) * Environment.ProcessorCount;
                return maxThreadCount;
            }
        }

        private int GetIntSetting(Setting setting)
        {
            string settingName = setting.ToString();
            string value = ConfigurationManager.AppSettings[settingName];

            int intValue;
            // A missing key gives a null value, which fails to parse and leads to the exception.
            if (!int.TryParse(value, out intValue))
                throw new ApplicationException("'" + settingName + "' config setting is invalid, because '" + value + "' is not a valid integer");

            return intValue;
        }
    }
}
