/*
 * Measures elapsed milliseconds on top of a starting offset, so timing can continue from an
 * earlier total.
 */
using System.Diagnostics;

namespace DorbeRex.Search.Logging
{
  public class StopwatchWrapper
  {
    #region Private Members
    private Stopwatch _stopwatch = new Stopwatch();
    private readonly long _initialValue;
    #endregion

    #region Constructors
    public StopwatchWrapper() { }

    public StopwatchWrapper(long initialValue)
    {
      _initialValue = initialValue;
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// For example, an initial value of 5000 and 200 ms of running gives 5200; the stopwatch starts
    /// stopped.
    /// </summary>
    public long ElapsedMilliseconds { get => _initialValue + _stopwatch.ElapsedMilliseconds; }

    public void Stop() => _stopwatch.Stop();

    public void Start() => _stopwatch.Start();
    #endregion
  }
}
