using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// An amount of a time unit, stored as {"value": 15, "unit": "Minutes"}. A month counts as 30
    /// days.
    /// </summary>
    public class TimeSpanParameterValue
    {
        public TimeSpanParameterValue(int value, TimeUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        [JsonProperty("value")]
        public int Value { get; }

        [JsonProperty("unit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TimeUnit Unit { get; }

        public TimeSpan ToTimeSpan()
        {
            switch (Unit)
            {
                case TimeUnit.Seconds: return TimeSpan.FromSeconds(Value);
                case TimeUnit.Minutes: return TimeSpan.FromMinutes(Value);
                case TimeUnit.Hours: return TimeSpan.FromHours(Value);
                case TimeUnit.Days: return TimeSpan.FromDays(Value);
                case TimeUnit.Weeks: return TimeSpan.FromDays(7 * Value);
                case TimeUnit.Months: return TimeSpan.FromDays(30 * Value);
                default: throw new ArgumentOutOfRangeException(nameof(Unit), Unit, "Unknown time unit.");
            }
        }

        public override string ToString()
        {
            return Value + " " + Unit;
        }
    }
}
