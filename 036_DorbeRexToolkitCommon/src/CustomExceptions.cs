/*
 * Defines the toolkit's exception types. Several build their message or ToString from context: a
 * failing SQL statement and its parameters, the identifiers of an item whose extension processing
 * failed, or script text. VBNetScriptingException keeps extra context in Exception.Data; AddData
 * fills it, and the Reason, Scope and Category properties read it back.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace DorbeRex.Toolkit.Common
{
    public class DBConnectionFailedException : Exception
    {
        public DBConnectionFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ExtensionsProcessingFailedException : Exception
    {
        private readonly string _contentType;
        private readonly string _site;
        private readonly string _id;
        private readonly string _subId;
        private readonly string _folderId;
        private readonly string folderSubId;
        private readonly int contentSourceId;

        public ExtensionsProcessingFailedException(string contentType, int contentSourceID, string site, string id, string subId, string folderID, string folderSubID, string message = "", Exception innerEx = null) : base(message, innerEx)
        {
            _contentType = contentType;
            contentSourceId = contentSourceID;
            _site = site;
            _id = id;
            _subId = subId;
            _folderId = folderID;
            folderSubId = folderSubID;
        }

        public override string ToString()
        {
            // Rebuilds the item's crawl URL from the stored fields through
            // CommonFunctions.GenItemURL, so the rendered text names the failing item before the
            // base exception text.
            var itemUrl = CommonFunctions.GenItemURL(_contentType, _site, _id, _subId, _folderId, folderSubId, "xxx", contentSourceId, string.Empty, false);
            return "Failed to process item extension for item with CrawlURL=" + itemUrl + Environment.NewLine + base.ToString() + ";";
        }
    }

    public class SQLFailedException : Exception
    {
        public SQLFailedException(string scope, string sqlStatement, Exception innerException) : base("SQL statement failed to execute for " + scope + "! SQL Statement:" + sqlStatement + ";", innerException)
        {
        }

        /// <summary>
        /// Same message as the shorter constructor, with the command's parameter list appended
        /// before the closing semicolon.
        /// </summary>
        public SQLFailedException(string scope, string sqlStatement, System.Data.IDbCommand command, Exception innerException) : base("SQL statement failed to execute for " + scope + "! SQL Statement:" + sqlStatement + "; Parameters:" + GetParameterDetails(command) + ";", innerException)
        {
        }

        private static string GetParameterDetails(System.Data.IDbCommand command)
        {
            if (command == null || command.Parameters == null || command.Parameters.Count == 0)
                return "N/A";
            var paramStr = new StringBuilder();
            foreach (System.Data.IDataParameter parameter in command.Parameters)
                paramStr.AppendFormat("{0}={1}, ", parameter.ParameterName, parameter.Value);

            return paramStr.ToString().TrimEnd(' ', ',');
        }
    }

    public class UserInBadFormatException : Exception
    {
        public UserInBadFormatException() { }
    }

    public class UserIsGroupException : Exception
    {
        public UserIsGroupException() { }
    }

    [Serializable]
    public sealed class MissingParentGroupException : Exception
    {
        public MissingParentGroupException() { }

        public MissingParentGroupException(string message) : base(message) { }

        public MissingParentGroupException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Lets formatters rebuild this [Serializable] exception from serialized data.
        /// </summary>
        private MissingParentGroupException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// A call with two strings binds to this overload rather than (message, innerException) and
        /// produces the formatted missing-group message.
        /// </summary>
        public MissingParentGroupException(string groupName, string userSid)
        : base(string.Format("Parent group: {0} of user with SID: {1} was not found in the Active Directory. Please ensure that the specified group exists.", groupName, userSid))
        { }
    }

    /// <summary>
    /// The constructor reads inner.Message, so inner must not be null; the message is 'Script:'
    /// plus the script, then an optional additional-script line and the inner message line.
    /// </summary>
    public class VBNetScriptingException : System.ApplicationException
    {
        /// <summary>
        /// Constructor with custom message
        /// </summary>
        public VBNetScriptingException(string script, string exScript, Exception inner)
            : base(string.Format("Script:{0}\n{1}{2}",
                script,
                string.IsNullOrWhiteSpace(exScript) ? string.Empty : string.Format("Additional Script: {0}\n", exScript),
                string.IsNullOrWhiteSpace(inner.Message) ? string.Empty : "failed with: " + inner.Message + "\n"),
                inner)
        { }

        /// <summary>
        /// Stores the value under the key, appending it tab-separated if the key is already present
        /// </summary>
        public void AddData(string key, string value)
        {
            if (this.Data.Contains(key))
                this.Data[key] = this.Data[key]?.ToString() + "\t" + value;
            else
                this.Data.Add(key, value);
        }

        public string Reason
        {
            // Exception.Data's indexer returns null for an absent key, so Category and Scope
            // return null when unset, as Reason does; a value that is not a string also gives null
            // through 'as'.
            get { return (this.Data.Contains("Reason") ? (this.Data["Reason"] as string) : null); }
        }

        public string Category
        {
            get { return this.Data["Category"] as string; }
        }

        public string Scope
        {
            get { return this.Data["Scope"] as string; }
        }

        public override string ToString()
        {
            // Adds a section only for each property that is set, then a newline and the base
            // exception text with its stack trace.
            var exceptionMessage = new StringBuilder("VB.Net Scripting Runtime Error\t");
            if (this.Reason != null)
                exceptionMessage.AppendFormat("for: {0}; ", this.Reason);
            if (this.Scope != null)
                exceptionMessage.AppendFormat("Scope: {0}; ", this.Scope);
            if (this.Category != null)
                exceptionMessage.AppendFormat("Category: {0};", this.Category);
            return exceptionMessage.ToString() + "\n" + base.ToString();
        }
    }
}
