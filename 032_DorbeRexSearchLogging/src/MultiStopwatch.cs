using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.Logging
{
  /// <summary>
  /// Named timings of one run. Measurements nest: StopMeasuring stops the one started last.
  /// Measuring a name again, or adding another run's stopwatch of that name, carries on from the
  /// time it already has.
  /// </summary>
  public class MultiStopwatch
  {
    #region Private Members
    private readonly List<KeyValuePair<string, StopwatchWrapper>> _stopWatches = new List<KeyValuePair<string, StopwatchWrapper>>();
    private readonly Stack<StopwatchWrapper> _running = new Stack<StopwatchWrapper>();
    #endregion

    #region Public Methods
    public IList<KeyValuePair<string, StopwatchWrapper>> StopWatches { get => _stopWatches; }

    public void Reset()
    {
      _stopWatches.Clear();
      _running.Clear();
    }

    public void StartMeasuring(string name)
    {
      StopwatchWrapper stopwatch = new StopwatchWrapper(Take(name));
      _stopWatches.Add(new KeyValuePair<string, StopwatchWrapper>(name, stopwatch));
      _running.Push(stopwatch);
      stopwatch.Start();
    }

    public void StopMeasuring()
    {
      if (_running.Count > 0)
        _running.Pop().Stop();
    }

    public void AddAdditionalStopWatches(IEnumerable<KeyValuePair<string, StopwatchWrapper>> stopWatches)
    {
      foreach (var pair in stopWatches.ToList())
        _stopWatches.Add(new KeyValuePair<string, StopwatchWrapper>(pair.Key, new StopwatchWrapper(Take(pair.Key) + pair.Value.ElapsedMilliseconds)));
    }

    /// <summary>
    /// Example: "Purge Security: 120 ms, PurgeUsers: 40 ms".
    /// </summary>
    public override string ToString()
    {
      return string.Join(", ", _stopWatches.Select(p => string.Format("{0}: {1} ms", p.Key, p.Value.ElapsedMilliseconds)));
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Removes the stopwatch of that name, if any, and returns the time it had.
    /// </summary>
    private long Take(string name)
    {
      int index = _stopWatches.FindIndex(p => p.Key == name);
      if (index < 0)
        return 0;
      long elapsed = _stopWatches[index].Value.ElapsedMilliseconds;
      _stopWatches.RemoveAt(index);
      return elapsed;
    }
    #endregion
  }
}
