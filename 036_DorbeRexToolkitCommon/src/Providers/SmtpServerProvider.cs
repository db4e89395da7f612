/*
 * Sends plain or HTML email over SMTP, using settings read once from the configuration service
 * when the provider is built. The single-address SendMail checks the recipient, server and sender,
 * takes the host and an optional port from the server address, and decrypts the stored password.
 * It then sends one message. It returns false on any failure and does not throw. The list overload
 * trims each address and skips those without "@". It calls the single-address overload for each
 * remaining address, so one failed address does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace DorbeRex.Toolkit.Common.Providers
{
    /// <summary>
    /// Provider for Smtp.
    /// </summary>
    public class SmtpServerProvider
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(SmtpServerProvider));
        /// <summary>
        /// A snapshot taken in the constructor; later changes in the configuration store are not
        /// seen by this instance.
        /// </summary>
        private readonly ConfigurationItem _config;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpServerProvider"/> class.
        /// </summary>
        /// <param name="dalService">The DAL.</param>
        public SmtpServerProvider(IDalServiceFactory dalService)
        {
            IConfigurationService configurationService = dalService.GetConfigurationService();
            _config = configurationService.Get();
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="isBodyHtml">if set to <c>true</c> [is body HTML].</param>
        /// <param name="to">To.</param>
        /// <returns>bool.</returns>
        public bool SendMail(string subject, string body, bool isBodyHtml, string to)
        {
            try
            {
                // The reason for a false result here is logged inside IsEmailConfigValid.
                if (!IsEmailConfigValid(to))
                {
                    return false;
                }

                // The server address holds the host and an optional port, separated by ':' or ';'.
                // For "relay;587" the split gives ["relay", "587"], and element 0 is the host.
                string smtpServer = _config.SmtpServerAddress.Split(new[] { ':', ';' }, StringSplitOptions.RemoveEmptyEntries)[0].ToString();
                string from = _config.SmtpEmailAddress;

                _logger.Debug("Begin sending email from SMTP address: " + smtpServer + ", from: " + from + ", to: " + to);

                SmtpClient client = new SmtpClient() { Host = smtpServer };
                bool ssl = _config.SmtpSecuredConnection;
                client.EnableSsl = ssl;
                _logger.Debug($"SSL setting is set to: {ssl}");

                string port = null;
                // A port is used only when the split gives exactly two parts. A bare host, or a
                // value with three or more parts, keeps the SmtpClient's default port.
                if (_config.SmtpServerAddress.Split(new[] { ':', ';' }, StringSplitOptions.RemoveEmptyEntries).Length == 2)
                {
                    port = _config.SmtpServerAddress.Split(new[] { ':', ';' }, StringSplitOptions.RemoveEmptyEntries)[1].ToString();
                }

                if (!string.IsNullOrEmpty(port))
                {
                    // int.Parse throws on a port that is not a number. The catch below turns that
                    // into a false result.
                    client.Port = int.Parse(port);
                }

                _logger.Debug($"SMTP port is set to: {client.Port}");

                string password = PasswordEncryption.Decrypt(_config.SmtpEmailPassword);
                // With an empty decrypted password the mail is still sent, only without
                // credentials, so the server must accept it unauthenticated.
                if (string.IsNullOrEmpty(password))
                {
                    _logger.Warn("No password was provided for the user: " + from + ".");
                }
                else
                {
                    NetworkCredential basicAuthenticationInfo = new NetworkCredential(from, password);
                    client.Credentials = basicAuthenticationInfo;
                }

                // The using block disposes the message after Send, which releases its resources.
                using (MailMessage mailMsg = new MailMessage(from, to, subject, body))
                {
                    mailMsg.IsBodyHtml = isBodyHtml;
                    _logger.Debug("Message body is ready");
                    client.Send(mailMsg);
                }

                _logger.Info("Mail successfully sent to: " + to);
            }
            catch (Exception ex)
            {
                // Every failure inside the try, from splitting, parsing, decrypting or sending,
                // ends up here as a logged error and a false result.
                _logger.Error("Error when sending the email.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the recipient, then the server address, then the sender address. It logs and
        /// returns false at the first one that is empty.
        /// </summary>
        private bool IsEmailConfigValid(string to)
        {
            if (string.IsNullOrEmpty(to))
            {
                _logger.Error("Email address was not specified for the recipient.");
                return false;
            }

            if (string.IsNullOrEmpty(_config.SmtpServerAddress))
            {
                _logger.Error("Smtp server address was not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(_config.SmtpEmailAddress))
            {
                _logger.Error("No from address provided in the configuration.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The list and its elements must not be null. Trim runs outside the try, so a null element
        /// throws and ends the loop.
        /// </summary>
        public void SendMail(string subject, string body, bool isBodyHtml, List<string> to)
        {
            _logger.Debug("About to send status emails to {0} addresses.", to.Count);

            for (int i = 0; i < to.Count; i++)
            {
                var emailAddress = to[i].Trim();

                // A missing "@" is the only address check made here. Anything else wrong with an
                // address surfaces later as a false result from the send.
                if (!emailAddress.Contains("@"))
                {
                    _logger.Warn("Skipping sending alert email to address '{0}' because the address is invalid.", emailAddress);
                    continue;
                }

                try
                {
                    _logger.Info("Sending email notification to email address '{0}'.", emailAddress);
                    
                    // A false result is logged as a warning and the loop moves on to the next
                    // address.
                    bool success = SendMail(subject, body, isBodyHtml, emailAddress);
                    if (!success)
                    {
                        _logger.Warn("Cannot send task error notification to email address '{0}'.", emailAddress);
                    }
                }
                catch (Exception ex)
                {
                    // A second guard: the single-address overload already catches its own
                    // exceptions.
                    _logger.Error("Cannot send task error notification to email address '{0}'. Exception: {1}.", emailAddress, ex.ToString());
                }
            }
        }
    }
}
