/*
 * Turns a template file and a data model into an HTML email. It reads the file from a fixed folder
 * and renders it with MustacheCompiler, then takes the subject from the rendered title tag and
 * hands both to the SMTP provider.
 */
using Mustache;
using DorbeRex.Toolkit.Common.Providers;
using RallaRen.Search.Jobs;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RallaRen.Search.JobFramework
{
    using System.IO;

    /// <summary>
    /// Sends an email that is produced by instantiating a template with associated (model) data
    /// </summary>
    public class TemplateEmailSender : ITemplateEmailSender
    {
        private readonly SmtpServerProvider _smtpServerProvider;

        public TemplateEmailSender(SmtpServerProvider smtpServerProvider)
        {
            _smtpServerProvider = smtpServerProvider;
        }

        public void SendEmail(string templateFileName, object dataModel, List<string> recepientAddresses)
        {
            // A relative path, so it resolves against the process's current directory, one level
            // up.
            string emailTemplateFolderPath = Path.Combine("..", "Resources", "EmailTemplates");

            string templatePath = Path.Combine(emailTemplateFolderPath, templateFileName);

            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("[SendMail] Email notification template file not found: " + templatePath);
            }

            string template = File.ReadAllText(templatePath);

            string results = MustacheCompiler.FormatResultsHtml(dataModel, template);

            // Extract subject from HTML <title> tag
            var subject = "";
            // Non-greedy and without Singleline, so it takes the first title on a single line; a
            // title split across lines leaves the subject empty.
            var titleMatch = Regex.Match(results, @"<title>(.*?)</title>");
            if (titleMatch.Success && titleMatch.Groups.Count > 1)
            {
                // HTML entities in the title become plain text, e.g. 'A &amp; B' becomes 'A & B'.
                subject = System.Net.WebUtility.HtmlDecode(titleMatch.Groups[1].Value);
            }

            _smtpServerProvider.SendMail(subject, results, true, recepientAddresses);
        }
    }
}
