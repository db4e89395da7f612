using System.Collections.Generic;

namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// A length of time, entered as an amount and one of the supported units.
    /// </summary>
    public class TimeSpanParameter : CustomParameter
    {
        public TimeSpanParameterValue DefaultValue { get; set; }

        public IEnumerable<TimeUnit> SupportedTimeUnits { get; set; }
    }
}
