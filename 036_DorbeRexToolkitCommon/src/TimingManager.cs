/*
 * Runs a delegate synchronously between Stopwatch start and stop and returns the elapsed time,
 * either as a TimeSpan or as whole milliseconds. An exception thrown by the delegate propagates,
 * and no time is returned.
 */
using System;
using System.Diagnostics;

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Measures how long an action takes to run
    /// </summary>
    public static class TimingManager
    {
        public static TimeSpan TimeActionElapsed(Action callee)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            callee();
            watch.Stop();
            return watch.Elapsed;
        }

        public static long TimeActionElapsedMilliseconds(Action callee)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            callee();
            watch.Stop();
            return watch.ElapsedMilliseconds;
        }
    }
}
