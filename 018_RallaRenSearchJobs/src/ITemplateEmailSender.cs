/*
 * Declares sending an email built from a template file and data model to a recipient list.
 */
using System.Collections.Generic;

namespace RallaRen.Search.Jobs
{
    public interface ITemplateEmailSender
    {
        void SendEmail(string templateFileName, object dataModel, List<string> recepientAddresses);
    }
}
