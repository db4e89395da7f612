/*
 * Pairs a main performance counter with its base counter.
 */
using System.Diagnostics;

namespace Search.Performance
{
    public class ComplexCounter
    {
        public PerformanceCounter MainPerformanceCounter;
        /// <summary>
        /// Divisor for average or ratio types of the main counter.
        /// </summary>
        public PerformanceCounter PerformanceCounterBase;
    }
}
