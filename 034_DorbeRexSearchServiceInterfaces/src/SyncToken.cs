using System;
using System.Globalization;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// An opaque position in a connector's enumeration, handed back to the connector to go on from
    /// there. It travels as its string value.
    /// </summary>
    public class SyncToken
    {
        public static SyncToken Empty => new SyncToken(string.Empty);

        public string Value { get; set; }

        public SyncToken() : this(string.Empty) { }

        public SyncToken(string value)
        {
            Value = value ?? string.Empty;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// Reads and writes the values the crawl keeps in sync tokens: a change date, a page number,
    /// or a V2 connector's page and date.
    /// </summary>
    public static class SyncTokenUtils
    {
        public static SyncTokenDataConnector2 SyncTokenToSyncTokenDataConnector2(SyncToken syncToken)
        {
            return new SyncTokenDataConnector2(syncToken.ToString());
        }

        public static SyncToken SyncTokenDataConnector2ToSyncToken(SyncTokenDataConnector2 data)
        {
            return new SyncToken(data.ToString());
        }

        /// <summary>
        /// An empty token means no change date yet, so everything counts as changed.
        /// </summary>
        public static DateTime SyncTokenToLastUpdateTime(SyncToken syncToken)
        {
            return ParseDate(syncToken.ToString());
        }

        public static DateTime SyncTokenToLastUpdateTime(V4.SyncToken syncToken)
        {
            return ParseDate(syncToken.ToString());
        }

        public static V4.SyncToken LastUpdateTimeToSyncToken(DateTime lastUpdateTime)
        {
            return new V4.SyncToken(lastUpdateTime.ToString("o", CultureInfo.InvariantCulture));
        }

        public static int SyncTokenToPageNumber(V4.SyncToken syncToken)
        {
            var value = syncToken.ToString();
            return value.Length == 0 ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public static V4.SyncToken PageNumberToSyncToken(int page)
        {
            return new V4.SyncToken(page.ToString(CultureInfo.InvariantCulture));
        }

        private static DateTime ParseDate(string value)
        {
            return value.Length == 0 ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// An opaque position in a connector's enumeration. Two tokens are equal when their values
    /// are; an empty value is the start of an enumeration.
    /// </summary>
    public struct SyncToken : IEquatable<SyncToken>
    {
        public static readonly SyncToken Empty = new SyncToken(string.Empty);

        private string _value;

        public SyncToken(string value)
        {
            _value = value;
        }

        /// <summary>
        /// The wire form; a default token reads as empty.
        /// </summary>
        public string Value
        {
            get { return _value ?? string.Empty; }
            set { _value = value; }
        }

        public override string ToString()
        {
            return Value;
        }

        public bool Equals(SyncToken other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is SyncToken other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public static bool operator ==(SyncToken left, SyncToken right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SyncToken left, SyncToken right)
        {
            return !left.Equals(right);
        }
    }
}
