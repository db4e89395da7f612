/*
 * Carries the settings for one connector connection: a server list, account credentials, two plain
 * values, and three arrays of named boolean, string and choice pairs. The customparam,
 * customboolparam and customchoiceval properties are typed views over fixed slots 0 to 3 of those
 * arrays. The arrays hold the data, and the properties only read and write them. The crawl-type
 * checks read the last choice entry. The pair classes at the end are thin key/value subclasses
 * whose parameterless constructors let a serializer rebuild them.
 */
using System;
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces
{
    [Serializable]
    public class ConnectionInfo
    {
        public string[] servers;
        public string account = "";
        public string password = "";
        public bool scrubAllData = false;
        public int connectionId = 0;

        /// <summary>
        /// The getter returns string.Empty when the array is missing, shorter than the slot, or the
        /// slot is null. The setter stores a new pair keyed by the property name. If no array
        /// exists yet, it creates four slots with only this one filled: setting customparam2 first
        /// gives {null, pair, null, null}, and a later customparam set fills slot 0 in place. An
        /// existing array is never grown, so it must already reach the slot.
        /// </summary>
        public string customparam { get { return (this.StringParameter != null && this.StringParameter.Length >= 1 && this.StringParameter[0] != null) ? this.StringParameter[0].Value : string.Empty; } set { var pair = new StringPair("customparam", value); if (this.StringParameter == null) { this.StringParameter = new StringPair[] { pair, null, null, null }; } else { this.StringParameter[0] = pair; } } }
        public string customparam2 { get { return (this.StringParameter != null && this.StringParameter.Length >= 2 && this.StringParameter[1] != null) ? this.StringParameter[1].Value : string.Empty; } set { var pair = new StringPair("customparam2", value); if (this.StringParameter == null) { this.StringParameter = new StringPair[] { null, pair, null, null }; } else { this.StringParameter[1] = pair; } } }
        /// <summary>
        /// Uses the same slot rules over BoolParameter, and a missing or null slot reads as false,
        /// so an unset flag and one set to false look alike.
        /// </summary>
        public bool customboolparam { get { return (this.BoolParameter != null && this.BoolParameter.Length >= 1 && this.BoolParameter[0] != null) ? this.BoolParameter[0].Value : false; } set { var pair = new BoolPair("customboolparam", value); if (this.BoolParameter == null) { this.BoolParameter = new BoolPair[] { pair, null, null, null }; } else { this.BoolParameter[0] = pair; } } }
        public bool customboolparam2 { get { return (this.BoolParameter != null && this.BoolParameter.Length >= 2 && this.BoolParameter[1] != null) ? this.BoolParameter[1].Value : false; } set { var pair = new BoolPair("customboolparam2", value); if (this.BoolParameter == null) { this.BoolParameter = new BoolPair[] { null, pair, null, null }; } else { this.BoolParameter[1] = pair; } } }
        public bool customboolparam3 { get { return (this.BoolParameter != null && this.BoolParameter.Length >= 3 && this.BoolParameter[2] != null) ? this.BoolParameter[2].Value : false; } set { var pair = new BoolPair("customboolparam3", value); if (this.BoolParameter == null) { this.BoolParameter = new BoolPair[] { null, null, pair, null }; } else { this.BoolParameter[2] = pair; } } }
        public bool customboolparam4 { get { return (this.BoolParameter != null && this.BoolParameter.Length >= 4 && this.BoolParameter[3] != null) ? this.BoolParameter[3].Value : false; } set { var pair = new BoolPair("customboolparam4", value); if (this.BoolParameter == null) { this.BoolParameter = new BoolPair[] { null, null, null, pair }; } else { this.BoolParameter[3] = pair; } } }
        /// <summary>
        /// These are slots 2 and 3 of StringParameter, declared after the bool properties; the
        /// index in the accessor, not the declaration order, decides where each value lives.
        /// </summary>
        public string customparam3 { get { return (this.StringParameter != null && this.StringParameter.Length >= 3 && this.StringParameter[2] != null) ? this.StringParameter[2].Value : string.Empty; } set { var pair = new StringPair("customparam3", value); if (this.StringParameter == null) { this.StringParameter = new StringPair[] { null, null, pair, null }; } else { this.StringParameter[2] = pair; } } }
        public string customparam4 { get { return (this.StringParameter != null && this.StringParameter.Length >= 4 && this.StringParameter[3] != null) ? this.StringParameter[3].Value : string.Empty; } set { var pair = new StringPair("customparam4", value); if (this.StringParameter == null) { this.StringParameter = new StringPair[] { null, null, null, pair }; } else { this.StringParameter[3] = pair; } } }
        /// <summary>
        /// Choice values follow the same slot rules; when the array has exactly four entries, slot
        /// 3 (customchoiceval4) is also the element the crawl-type checks read.
        /// </summary>
        public string customchoiceval { get { return (this.ChoiceParameter != null && this.ChoiceParameter.Length >= 1 && this.ChoiceParameter[0] != null) ? this.ChoiceParameter[0].Value : string.Empty; } set { var pair = new ChoicePair("customchoiceval", value); if (this.ChoiceParameter == null) { this.ChoiceParameter = new ChoicePair[] { pair, null, null, null }; } else { this.ChoiceParameter[0] = pair; } } }
        public string customchoiceval2 { get { return (this.ChoiceParameter != null && this.ChoiceParameter.Length >= 2 && this.ChoiceParameter[1] != null) ? this.ChoiceParameter[1].Value : string.Empty; } set { var pair = new ChoicePair("customchoiceval2", value); if (this.ChoiceParameter == null) { this.ChoiceParameter = new ChoicePair[] { null, pair, null, null }; } else { this.ChoiceParameter[1] = pair; } } }
        public string customchoiceval3 { get { return (this.ChoiceParameter != null && this.ChoiceParameter.Length >= 3 && this.ChoiceParameter[2] != null) ? this.ChoiceParameter[2].Value : string.Empty; } set { var pair = new ChoicePair("customchoiceval3", value); if (this.ChoiceParameter == null) { this.ChoiceParameter = new ChoicePair[] { null, null, pair, null }; } else { this.ChoiceParameter[2] = pair; } } }
        public string customchoiceval4 { get { return (this.ChoiceParameter != null && this.ChoiceParameter.Length >= 4 && this.ChoiceParameter[3] != null) ? this.ChoiceParameter[3].Value : string.Empty; } set { var pair = new ChoicePair("customchoiceval4", value); if (this.ChoiceParameter == null) { this.ChoiceParameter = new ChoicePair[] { null, null, null, pair }; } else { this.ChoiceParameter[3] = pair; } } }

        //Helper properties to check if this connection container is for crawling records/files, based on the last choice parameter.
        public bool IsCrawlRecord { get { return this.ChoiceParameter != null && this.ChoiceParameter.Length > 3 && this.ChoiceParameter.LastOrDefault() != null && this.ChoiceParameter.LastOrDefault().Value.Contains("RECORD"); } }
        /// <summary>
        /// Contains is case-sensitive, so a last value "files" gives false here but true for
        /// IsFiles after ToUpper, while "FILES" makes both this and IsFiles true.
        /// </summary>
        public bool IsCrawlFile { get { return this.ChoiceParameter != null && this.ChoiceParameter.Length > 3 && this.ChoiceParameter.LastOrDefault() != null && this.ChoiceParameter.LastOrDefault().Value.Contains("FILE"); } }
        /// <summary>
        /// Matches the whole value after upper-casing, unlike the substring tests of the two checks
        /// above.
        /// </summary>
        public bool IsFiles { get { return this.ChoiceParameter != null && this.ChoiceParameter.Length > 3 && this.ChoiceParameter.LastOrDefault() != null && this.ChoiceParameter.LastOrDefault().Value.ToUpper().Equals("FILES"); } }
        public string sourceSite = "connectors";


        /// <summary>
        /// Backing store for the customboolparam properties; assigning a whole array here replaces
        /// every value those properties read.
        /// </summary>
        public BoolPair[] BoolParameter { get; set; }
        public StringPair[] StringParameter { get; set; }
        /// <summary>
        /// Its last element drives IsCrawlRecord, IsCrawlFile and IsFiles, but only once the array
        /// has at least four entries.
        /// </summary>
        public ChoicePair[] ChoiceParameter { get; set; }
    }

    [Serializable]
    public class ChoicePair : CustomPair<string, string>
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the pair before filling Key
        /// and Value.
        /// </summary>
        public ChoicePair()
        {
        }
        public ChoicePair(string key, string value) : base(key, value)
        {
        }
    }

    [Serializable]
    public class BoolPair : CustomPair<string, bool>
    {
        public BoolPair()
        {
        }
        public BoolPair(string key, bool value) : base(key, value)
        {
        }
    }

    [Serializable]
    public class StringPair : CustomPair<string, string>
    {
        public StringPair()
        {
        }
        public StringPair(string key, string value) : base(key, value)
        {
        }
    }
}
