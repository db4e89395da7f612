/*
 * Holds the identity fields shared by directory users and groups. They are set once through
 * protected constructors, so only subclasses create instances, and they are rendered as multi-line
 * text.
 */
using System.Collections.Generic;
using System.Text;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    public class AADIdentity : Interfaces.IIdentity
    {
        /// <summary>
        /// This shorter form leaves Mail and OnPremisesSecurityIdentifier null.
        /// </summary>
        protected AADIdentity(string id, string displayIdentifier, string displayName, bool disabled)
        {
            // The chained assignment gives InternalIdentifier and ID the same value from id.
            InternalIdentifier = ID = id;
            DisplayIdentifier = displayIdentifier;
            DisplayName = displayName;
            Disabled = disabled;
        }

        protected AADIdentity(string id, string displayIdentifier, string displayName, string mail, string onPremisesSecurityIdentifier, bool disabled)
        {
            InternalIdentifier = ID = id;
            Mail = mail;
            DisplayIdentifier = displayIdentifier;
            DisplayName = displayName;
            OnPremisesSecurityIdentifier = onPremisesSecurityIdentifier;
            Disabled = disabled;
        }

        public string InternalIdentifier { get; private set; }

        public string DisplayIdentifier { get; private set; }

        public bool Disabled { get; private set; }
        public string ID { get; private set; }
        public string Mail { get; private set; }
        public string DisplayName { get; private set; }
        public string OnPremisesSecurityIdentifier { get; private set; }
        /// <summary>
        /// The only member callers can set after construction. Each attribute name maps to an array
        /// of values, and it stays null until assigned.
        /// </summary>
        public Dictionary<string, object[]> AdditionalAttributes { get; set; }

        public override string ToString()
        {
            var result = new StringBuilder();

            result.AppendLine("DisplayName: " + this.DisplayName);
            result.AppendLine("DisplayIdentifier: " + this.DisplayIdentifier);
            result.AppendLine("ID (InternalIdentifier): " + this.ID);
            result.AppendLine("Mail: " + this.Mail);
            result.AppendLine("OnPremisesSecurityIdentifier: " + this.OnPremisesSecurityIdentifier);
            // Append rather than AppendLine leaves no trailing newline. Null fields print as
            // nothing after their label.
            result.Append(string.Format("Disabled: {0}", this.Disabled));
            return result.ToString();
        }
    }
}
