using System;
using System.Runtime.Serialization;

namespace RallaRen.PowerTools
{
    /// <summary>
    /// Represents a single log entry, used for exposing log entries in 
    /// WCF services and REST APIs
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        /// <summary>
        /// The date of the entry
        /// </summary>
        [DataMember]
        public DateTime Date { get; set; }

        /// <summary>   
        /// The thread id that logged it
        /// </summary>
        [DataMember]
        public int Thread { get; set; }
        /// <summary>
        /// The log level 
        /// </summary>
        [DataMember]
        public LogLevel Level { get; set; }
        /// <summary>
        /// The message itself
        /// </summary>
        [DataMember]
        public string Text { get; set; }

    }
}
