using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DorbeRex.Search.Logging;

namespace Search.Performance
{
    public class CounterManager : ICounterManager, IDisposable
    {
        /// <summary>
        /// The dictionary is static, so every CounterManager shares the same entries.
        /// InstantiateCountersContainer creates it only on first use.
        /// </summary>
        private static ConcurrentDictionary<string, ComplexCounter> _instantiatedCounters; //handle multiple threads using the dictionary
        private readonly string _jobServiceCategory = "RallaRen Connectivity Hub Job Service";
        private readonly string _jobsCategory = "RallaRen Connectivity Hub Jobs";
        private static ILogger _logger = LogManager.GetLogger(typeof(CounterManager));
        private bool _disposed = false;

        public CounterManager()
        {
            InstantiateCountersContainer();
            InstantiateNonJobSpecificCounters();
        }

        private void InstantiateNonJobSpecificCounters()
        {
            // The crawl count is keyed by the enum name rather than the crawl/job identifier
            // format, so it never collides with per-job keys.
            string jobName = ChPerformanceCounterType.CrawlJobsCount.ToString();
            string crawlCounter = "Crawl Jobs Count";

            if (_instantiatedCounters.ContainsKey(jobName))
            {
                return;
            }

            try
            {
                PerformanceCounter counter = new PerformanceCounter
                {
                    CategoryName = _jobServiceCategory,
                    CounterName = crawlCounter,
                    InstanceName = "# crawls",
                    ReadOnly = false,
                    RawValue = 0
                };

                _instantiatedCounters.TryAdd(jobName, new ComplexCounter { MainPerformanceCounter = counter });
            }
            catch (Exception ex)
            {
                HandleCounterInstantiationError(ex, crawlCounter);
            }
        }

        private void InstantiateCountersContainer()
        {
            if (_instantiatedCounters == null)
            {
                _instantiatedCounters = new ConcurrentDictionary<string, ComplexCounter>();
            }
        }

        /// <summary>
        /// Instantiates a counter named counterName in performance monitor. The underlying counter value will begin at zero.
        /// The counter and its associated instantiated object will be added to a dictionary
        /// where the identifier is the key and associated counter information is the value
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter. In format  %%CrawlId%%&&%%CounterName%%</param>
        /// <param name="counterName">Counter name we are instantiating</param>
        public void InstantiateCounter(string identifier, string counterName)
        {
            _logger.Trace("Instantiating counter '{0}'", counterName);
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // Any failure is logged and swallowed, so the caller's crawl continues without
                // this counter.
                AddCounterToDictionary(identifier, counterName);
            }
            catch (Exception ex)
            {
                HandleCounterInstantiationError(ex, counterName);
            }
            watch.Stop();
            _logger.Trace("Completed '{0}' performance counter instantiation. Elapsed time {1} ms", counterName, watch.ElapsedMilliseconds);
        }

        private void AddCounterToDictionary(string identifier, string counterName)
        {
            string jobName = GetJobName(identifier);

            // ReadOnly must be false before RawValue is set, because writing RawValue on a
            // read-only counter throws. Setting RawValue also binds the counter to the installed
            // category, which is where missing-category errors surface.
            PerformanceCounter counter = new PerformanceCounter
            {
                CategoryName = _jobsCategory,
                CounterName = counterName,
                InstanceName = jobName,
                ReadOnly = false,
                RawValue = 0
            };

            PerformanceCounter counterBase = GetBaseCounter(identifier, counterName);

            // TryAdd keeps an existing entry for a duplicate identifier and drops the new one. The
            // shared instance value has already been zeroed by the initializer above.
            _instantiatedCounters.TryAdd(identifier, new ComplexCounter
            {
                MainPerformanceCounter = counter,
                PerformanceCounterBase = counterBase
            });

        }

        private PerformanceCounter GetBaseCounter(string identifier, string counterName)
        {
            _logger.Trace("Getting corresponding base counter for counter '{0}', if present", counterName);

            PerformanceCounter counterBase = null;

            try
            {
                string jobName = GetJobName(identifier);

                // The identifier is parsed as "<prefix>&&<counter>##<job>". For
                // "c1&&AvgTime##JobA" this yields "c1&&AvgTime" here and "AvgTime" on the next
                // line. A base counter is created only if the enum also has a member named
                // "AvgTimeBase". An identifier without "##" throws here; the catch below logs it
                // and the counter is kept with no base.
                string counterNameNoCrawlId = identifier.Substring(0, identifier.LastIndexOf("##"));
                string counterNameWithoutBase = counterNameNoCrawlId.Substring(counterNameNoCrawlId.LastIndexOf("&&") + 2);
                var counterList = Enum.GetNames(typeof(ChPerformanceCounterType));
                if (counterList.Contains(counterNameWithoutBase + "Base"))
                {
                    //required if we will be performing an increment calculation (e.g. average time, percentage)
                    counterBase = new PerformanceCounter
                    {
                        CategoryName = _jobsCategory,
                        CounterName = counterName + " Base",
                        InstanceName = jobName,
                        ReadOnly = false,
                        RawValue = 0
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to instantiate base counter for '{0}'. Data being monitored by the counter will not be accurate. Error '{1}'", counterName, ex);
            }


            return counterBase;
        }

        /// <summary>
        /// Errors are classified by matching exception message text, not by exception type.
        /// </summary>
        private void HandleCounterInstantiationError(Exception e, string counterName)
        {
            //if this counter is not present, it means that during installation we were unable to instantiate it,
            //which doesn't throw an error
            if (e.Message.Contains("Category does not exist."))
            {
                _logger.Error("Performance counter category for Connectivity Hub has not been created at install time. " +
                             "Activity cannot not be monitored. Error {0}", e);
            }

            if (e.Message.Contains("Could not locate Performance Counter"))
            {
                _logger.Error("Performance counter '{0}' was not successfully created at install time. Activity will not be monitored for this counter."
                              + "Error {1}", counterName, e);
            }
            else
            {
                _logger.Warn("Failed to instantiate performance counter '{0}'. Error {1}", counterName, e);
            }
        }


         /// <summary>
        /// Removes all existing counter instances.
        /// </summary>
        public void RemoveAllCounterInstances()
        {
            // Only the performance counter instances are removed. The dictionary entries stay, so
            // later updates by identifier still find them.
            foreach (var counter in _instantiatedCounters)
            {
                try
                {
                    counter.Value.MainPerformanceCounter.RemoveInstance();
                }
                catch (Exception ex)
                {
                    _logger.Warn("Failed to remove instance for counter '{0}'. Error '{1}'", counter, ex);
                }
            }
        }

        /// <summary>
        /// Removes all counters that have a specified instance name.
        /// </summary>
        /// <param name="instanceName"></param>
        public void RemoveCounterInstances(string instanceName)
        {
            PerformanceCounterCategory category = new PerformanceCounterCategory(_jobsCategory);
            // GetCounters throws if the category is not installed. Nothing here catches that, so
            // it reaches the caller.
            foreach (PerformanceCounter counter in category.GetCounters(instanceName))
            {
                // Counters returned by GetCounters are read-only and RemoveInstance needs a
                // writable counter, so a writable copy is made for each one.
                PerformanceCounter newCounter = new PerformanceCounter
                {
                    CategoryName = counter.CategoryName,
                    CounterName = counter.CounterName,
                    InstanceName = counter.InstanceName,
                    ReadOnly = false
                };
                newCounter.RemoveInstance();
                newCounter.Dispose();
            }
        }

        /// <summary>
        /// Increments the specified counter's RawValue property (default value is 1).
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter.
        /// In format  %%CrawlId%%&&%%CounterName%%</param>
        public void IncrementPerformanceCounter(string identifier)
        {
            if (identifier == null)
            {
                _logger.Error("Received null counter identifier. Cannot increment performance counter");
                return;
            }

            // Counters must first be registered through InstantiateCounter under this exact
            // identifier. Otherwise the call is logged and ignored.
            if (!_instantiatedCounters.ContainsKey(identifier))
            {
                _logger.Error("Counter '{0}' has not been instantiated", identifier);
                return;
            }
          _instantiatedCounters[identifier].MainPerformanceCounter.Increment();
            IncrementBaseCounter(_instantiatedCounters[identifier]);
        }

        /// <summary>
        /// Increments the specified counter's RawValue property by a specified value
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter.
        /// In format  %%CrawlId%%&&%%CounterName%%</param>
        /// <param name="number">Amount to increment by</param>
        public void IncrementPerformanceCounterBy(string identifier, long number)
        {
            _logger.Trace("Incrementing '{0}' counter by '{1}'", identifier, number);

            if (identifier == null)
            {
                _logger.Error("Received null counter identifier. Cannot increment performance counter");
                return;
            }

            if (!_instantiatedCounters.ContainsKey(identifier))
            {
                _logger.Error("Counter '{0}' has not been instantiated", identifier);
                return;
            }

             _instantiatedCounters[identifier].MainPerformanceCounter.IncrementBy(number);
             IncrementBaseCounter(_instantiatedCounters[identifier]);
        }

        private void IncrementBaseCounter(ComplexCounter complexCounter)
        {
            //when we increment the main counter, determine if it has a base counter and update as well
            if (complexCounter.PerformanceCounterBase != null)
            {
                // The base grows by 100 on every increment call, whatever amount was added to the
                // main counter. For example, calls adding 5, 7 and 9 leave main at 21 and base at
                // 300.
                complexCounter.PerformanceCounterBase.IncrementBy(100);
            }
        }

        /// <summary>
        /// Decrements the specified counter's RawValue property (default value is 1).
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter.
        /// In format  %%CrawlId%%&&%%CounterName%%</param>
        public void DecrementPerformanceCounter(string identifier)
        {
            if (identifier == null)
            {
                _logger.Error("Received null counter identifier. Cannot decrement performance counter");
                return;
            }

            if (!_instantiatedCounters.ContainsKey(identifier))
            {
                _logger.Error("Counter '{0} has not been instantiated", identifier);
                return;
            }
            // The base counter is left unchanged, so decrements only lower the main value.
            _instantiatedCounters[identifier].MainPerformanceCounter.Decrement();
        }

        /// <summary>
        /// Sets the counter's RawValue property to the specified value.
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter.
        /// In format  %%CrawlId%%&&%%CounterName%%</param>
        /// <param name="number">Amount to set the RawValue property of the counter to.</param>
        public void SetCounter(string identifier, long number)
        {
            _logger.Trace("Setting counter '{0}' to value '{1}'", identifier, number);

            if (identifier == null)
            {
                _logger.Error("Received null counter identifier. Cannot update performance counter");
                return;
            }

            if (!_instantiatedCounters.ContainsKey(identifier))
            {
                _logger.Error("Counter '{0}' has not been instantiated", identifier);
                return;
            }

            // The base counter is not touched. Use ResetCounter to zero both.
            _instantiatedCounters[identifier].MainPerformanceCounter.RawValue = number;
        }

        /// <summary>
        /// Resets the value of a performance counter to zero
        /// </summary>
        /// <param name="identifier">Unique identifier for the counter. In format  %%CrawlId%%&&%%CounterName%%</param>
        public void ResetCounter(string identifier)
        {
            // Unlike the other updaters there is no null check. ContainsKey throws
            // ArgumentNullException for a null identifier. Unknown identifiers are ignored
            // silently.
            if (_instantiatedCounters.ContainsKey(identifier))
            {
                ComplexCounter complexCounter = _instantiatedCounters[identifier];
                complexCounter.MainPerformanceCounter.RawValue = 0;
                if (complexCounter.PerformanceCounterBase != null)
                    complexCounter.PerformanceCounterBase.RawValue = 0;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only main counters are disposed. Because the dictionary is static, this
                    // affects entries shared with other instances.
                    foreach (var keyValuePair in _instantiatedCounters)
                    {
                        if (keyValuePair.Value != null)
                        {
                            keyValuePair.Value.MainPerformanceCounter.Dispose();
                        }
                    }
                }

                _disposed = true;
            }

        }

        /// <summary>
        /// Gets all the instance names created under a certain category
        /// </summary>
        /// <returns>List of instance names as a string</returns>
        public List<string> GetAllInstanceNames()
        {
            List<string> instanceNames = new List<string>();
            PerformanceCounterCategory category= new PerformanceCounterCategory(_jobsCategory);
            // GetInstanceNames throws if the category is not installed. The exception is not
            // caught here.
            foreach (string name in category.GetInstanceNames())
                instanceNames.Add(name);
            return instanceNames;
        }

        /// <summary>
        /// Parses the identifier to get the job name
        /// </summary>
        /// <param name="identifier">identifier of the counter</param>
        /// <returns>Job name</returns>
        private string GetJobName(string identifier)
        {
            string jobName = string.Empty;
            // Returns the text after the last "##", so "c1&&AvgTime##JobA" gives "JobA". A null
            // identifier throws here. From AddCounterToDictionary that exception reaches the catch
            // in InstantiateCounter.
            jobName = identifier.Substring(identifier.LastIndexOf("##") + 2);
            return jobName;
        }
    }
}
