/*
 * Describes a connection: servers, account, password, id, source site, a scrub flag and three
 * arrays of key/value pairs for string, bool and choice settings. The numbered Custom* properties
 * are views onto fixed slots 0 to 3 of those arrays. A getter returns an empty string or false
 * when the array is null, too short or the slot is empty. A setter builds a four-slot array when
 * none exists, or else overwrites its slot in place. IsCrawlRecord, IsCrawlFile and IsFiles read
 * the last choice pair and report false unless the choice array holds at least four entries.
 */
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ConnectionInfo
    {
        public string[] Servers;

        /// <summary>
        /// Only SourceSite gets a starting value; the three pair arrays stay null until a Custom*
        /// setter or the array property assigns them.
        /// </summary>
        public ConnectionInfo()
        {
            SourceSite = "connectors";
        }

        public string Account { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// String view of StringParameter slot 0 under the key customparam; for example, with
        /// StringParameter null a read gives "", and setting "x" creates { (customparam, x), null,
        /// null, null }.
        /// </summary>
        public string CustomParam
        {
            get
            {
                var retVal = "";

                // Both checks are needed because the array may have fewer slots than expected, and
                // a slot may be null when a neighbouring setter created the array.
                if (StringParameter != null && StringParameter.Length > 0)
                {
                    if (StringParameter[0] != null)
                    {
                        retVal = StringParameter[0].Value;
                    }
                }

                return retVal;
            }

            set
            {
                StringPair tmpParam = new StringPair("customparam", value);

                if (StringParameter == null)
                {
                    // Only this slot is filled; the other three stay null until their own setters
                    // run, which every getter tolerates.
                    StringParameter = new StringPair[] { tmpParam, null, null, null };
                }
                else
                {
                    // Writes in place without resizing, so an existing array must already have at
                    // least one slot; its length is kept as it is.
                    StringParameter[0] = tmpParam;
                }
            }
        }

        /// <summary>
        /// Same scheme on StringParameter slot 1 with key customparam2; setting it on a null array
        /// gives { null, pair, null, null }.
        /// </summary>
        public string CustomParam2
        {
            get
            {
                var retVal = "";

                if (StringParameter != null && StringParameter.Length > 1)
                {
                    if (StringParameter[1] != null)
                    {
                        retVal = StringParameter[1].Value;
                    }
                }

                return retVal;
            }

            set
            {
                StringPair tmpParam = new StringPair("customparam2", value);

                if (StringParameter == null)
                {
                    StringParameter = new StringPair[] { null, tmpParam, null, null };
                }
                else
                {
                    // An existing array needs at least two slots for this write.
                    StringParameter[1] = tmpParam;
                }
            }
        }

        /// <summary>
        /// Bool view of BoolParameter slot 0 with key customboolparam; a missing array or slot
        /// reads as false, so an unset flag and a false flag look the same to callers.
        /// </summary>
        public bool CustomBoolParam
        {
            get
            {
                var retVal = false;

                if (BoolParameter != null && BoolParameter.Length > 0)
                {
                    if (BoolParameter[0] != null)
                    {
                        retVal = BoolParameter[0].Value;
                    }
                }

                return retVal;
            }

            set
            {
                BoolPair tmpParam = new BoolPair("customboolparam", value);

                if (BoolParameter == null)
                {
                    BoolParameter = new BoolPair[] { tmpParam, null, null, null };
                }
                else
                {
                    BoolParameter[0] = tmpParam;
                }
            }
        }

        /// <summary>
        /// Same scheme on BoolParameter slot 1 with key customboolparam2.
        /// </summary>
        public bool CustomBoolParam2
        {
            get
            {
                var retVal = false;

                if (BoolParameter != null && BoolParameter.Length > 1)
                {
                    if (BoolParameter[1] != null)
                    {
                        retVal = BoolParameter[1].Value;
                    }
                }

                return retVal;
            }

            set
            {
                BoolPair tmpParam = new BoolPair("customboolparam2", value);

                if (BoolParameter == null)
                {
                    BoolParameter = new BoolPair[] { null, tmpParam, null, null };
                }
                else
                {
                    BoolParameter[1] = tmpParam;
                }
            }
        }

        /// <summary>
        /// Same scheme on BoolParameter slot 2 with key customboolparam3; an existing array needs
        /// at least three slots for the setter.
        /// </summary>
        public bool CustomBoolParam3
        {
            get
            {
                var retVal = false;

                if (BoolParameter != null && BoolParameter.Length > 2)
                {
                    if (BoolParameter[2] != null)
                    {
                        retVal = BoolParameter[2].Value;
                    }
                }

                return retVal;
            }

            set
            {
                BoolPair tmpParam = new BoolPair("customboolparam3", value);

                if (BoolParameter == null)
                {
                    BoolParameter = new BoolPair[] { null, null, tmpParam, null };
                }
                else
                {
                    BoolParameter[2] = tmpParam;
                }
            }
        }

        /// <summary>
        /// Same scheme on BoolParameter slot 3 with key customboolparam4; an existing array needs
        /// all four slots for the setter.
        /// </summary>
        public bool CustomBoolParam4
        {
            get
            {
                var retVal = false;

                if (BoolParameter != null && BoolParameter.Length > 3)
                {
                    if (BoolParameter[3] != null)
                    {
                        retVal = BoolParameter[3].Value;
                    }
                }

                return retVal;
            }

            set
            {
                BoolPair tmpParam = new BoolPair("customboolparam4", value);

                if (BoolParameter == null)
                {
                    BoolParameter = new BoolPair[] { null, null, null, tmpParam };
                }
                else
                {
                    BoolParameter[3] = tmpParam;
                }
            }
        }

        /// <summary>
        /// String view of StringParameter slot 2 with key customparam3.
        /// </summary>
        public string CustomParam3
        {
            get
            {
                var retVal = "";

                if (StringParameter != null && StringParameter.Length > 2)
                {
                    if (StringParameter[2] != null)
                    {
                        retVal = StringParameter[2].Value;
                    }
                }

                return retVal;
            }

            set
            {
                StringPair tmpParam = new StringPair("customparam3", value);

                if (StringParameter == null)
                {
                    StringParameter = new StringPair[] { null, null, tmpParam, null };
                }
                else
                {
                    StringParameter[2] = tmpParam;
                }
            }
        }

        /// <summary>
        /// String view of StringParameter slot 3 with key customparam4; an existing array needs
        /// four slots for the setter.
        /// </summary>
        public string CustomParam4
        {
            get
            {
                var retVal = "";

                if (StringParameter != null && StringParameter.Length > 3)
                {
                    if (StringParameter[3] != null)
                    {
                        retVal = StringParameter[3].Value;
                    }
                }

                return retVal;
            }

            set
            {
                StringPair tmpParam = new StringPair("customparam4", value);

                if (StringParameter == null)
                {
                    StringParameter = new StringPair[] { null, null, null, tmpParam };
                }
                else
                {
                    StringParameter[3] = tmpParam;
                }
            }
        }

        /// <summary>
        /// String view of ChoiceParameter slot 0 with key customchoiceval, following the same null
        /// and length rules as the string properties.
        /// </summary>
        public string CustomChoiceVal
        {
            get
            {
                var retVal = "";

                if (ChoiceParameter != null && ChoiceParameter.Length > 0)
                {
                    if (ChoiceParameter[0] != null)
                    {
                        retVal = ChoiceParameter[0].Value;
                    }
                }

                return retVal;
            }

            set
            {
                ChoicePair tmpParam = new ChoicePair("customchoiceval", value);

                if (ChoiceParameter == null)
                {
                    ChoiceParameter = new ChoicePair[] { tmpParam, null, null, null };
                }
                else
                {
                    ChoiceParameter[0] = tmpParam;
                }
            }
        }

        /// <summary>
        /// ChoiceParameter slot 1 with key customchoiceval2.
        /// </summary>
        public string CustomChoiceVal2
        {
            get
            {
                var retVal = "";

                if (ChoiceParameter != null && ChoiceParameter.Length > 1)
                {
                    if (ChoiceParameter[1] != null)
                    {
                        retVal = ChoiceParameter[1].Value;
                    }
                }

                return retVal;
            }

            set
            {
                ChoicePair tmpParam = new ChoicePair("customchoiceval2", value);

                if (ChoiceParameter == null)
                {
                    ChoiceParameter = new ChoicePair[] { null, tmpParam, null, null };
                }
                else
                {
                    ChoiceParameter[1] = tmpParam;
                }
            }
        }

        /// <summary>
        /// ChoiceParameter slot 2 with key customchoiceval3.
        /// </summary>
        public string CustomChoiceVal3
        {
            get
            {
                var retVal = "";

                if (ChoiceParameter != null && ChoiceParameter.Length > 2)
                {
                    if (ChoiceParameter[2] != null)
                    {
                        retVal = ChoiceParameter[2].Value;
                    }
                }

                return retVal;
            }

            set
            {
                ChoicePair tmpParam = new ChoicePair("customchoiceval3", value);

                if (ChoiceParameter == null)
                {
                    ChoiceParameter = new ChoicePair[] { null, null, tmpParam, null };
                }
                else
                {
                    ChoiceParameter[2] = tmpParam;
                }
            }
        }

        /// <summary>
        /// ChoiceParameter slot 3 with key customchoiceval4; when the array has exactly four
        /// entries this is the pair that IsCrawlRecord, IsCrawlFile and IsFiles inspect.
        /// </summary>
        public string CustomChoiceVal4
        {
            get
            {
                var retVal = "";

                if (ChoiceParameter != null && ChoiceParameter.Length > 3)
                {
                    if (ChoiceParameter[3] != null)
                    {
                        retVal = ChoiceParameter[3].Value;
                    }
                }

                return retVal;
            }

            set
            {
                ChoicePair tmpParam = new ChoicePair("customchoiceval4", value);

                if (ChoiceParameter == null)
                {
                    ChoiceParameter = new ChoicePair[] { null, null, null, tmpParam };
                }
                else
                {
                    ChoiceParameter[3] = tmpParam;
                }
            }
        }

        public bool ScrubAllData { get; set; }
        public int ConnectionId { get; set; }
        public string SourceSite { get; set; }
        /// <summary>
        /// Slots 0 to 3 back CustomBoolParam through CustomBoolParam4.
        /// </summary>
        public BoolPair[] BoolParameter { get; set; }
        /// <summary>
        /// Slots 0 to 3 back CustomParam through CustomParam4.
        /// </summary>
        public StringPair[] StringParameter { get; set; }
        /// <summary>
        /// Slots 0 to 3 back CustomChoiceVal through CustomChoiceVal4, and the last element drives
        /// the three Is* properties.
        /// </summary>
        public ChoicePair[] ChoiceParameter { get; set; }

        /// <summary>
        /// True when the last choice pair's value contains RECORD, matched case-sensitively; for
        /// example "CRAWL_RECORD" gives true and "record" gives false.
        /// </summary>
        public bool IsCrawlRecord
        {
            get
            {
                // The length test needs at least four entries, and LastOrDefault then reads the
                // final element, which is slot 3 only when there are exactly four; a null last
                // pair or null value falls through the null-conditional chain to false.
                if (ChoiceParameter != null && ChoiceParameter.Length> 3)
                    return ChoiceParameter.LastOrDefault()?.Value?.Contains("RECORD") == true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Same substring test for FILE, so a value of FILES also makes this true.
        /// </summary>
        public bool IsCrawlFile
        {
            get
            {
                if (ChoiceParameter != null && ChoiceParameter.Length > 3)
                    return ChoiceParameter.LastOrDefault()?.Value?.Contains("FILE") == true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Unlike the two properties above, this upper-cases the value and needs an exact match, so
        /// "files" gives true here while IsCrawlFile stays false for it.
        /// </summary>
        public bool IsFiles
        {
            get
            {
                if (ChoiceParameter != null && ChoiceParameter.Length > 3)
                    return ChoiceParameter.LastOrDefault()?.Value?.ToUpper().Equals("FILES") == true;
                else
                    return false;
            }
        }
    }
}
