/*
 * Sends alarm or fault notification emails over SMTP. It reads the host, port, credentials, SSL
 * flag, sender and recipient list from SettingsHelper and records the outcome in EmailFailure and
 * FailureInfo. SendEmail builds and sends the message synchronously, but returns early without
 * sending when no host is set, when alerts of that type are disabled, or when no recipients are
 * configured. SendEmailAsync runs SendEmail on a thread-pool thread with a new instance, so its
 * caller never sees the failure flags.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Text;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    public class EmailAlerts
    {
        public enum EmailAlertType { ALARM, FAULT };
        /// <summary>
        /// Both values are reset at the start of each SendEmail call. EmailFailure becomes true
        /// only when no recipient address parses or when Send throws.
        /// </summary>
        public bool EmailFailure { get; private set; }
        public string FailureInfo { get; private set; }

        public EmailAlerts()
        {
        }

        public void SendEmail(string subject, string body, EmailAlertType emailType)
        {
            EmailFailure = false;
            FailureInfo = string.Empty;

            string smtpMailHost = SettingsHelper.GetString(SettingsHelper.Key.SMTPMailHost);
            int smtpMailPort = SettingsHelper.GetInt(SettingsHelper.Key.SMTPMailPort);
            // A port setting of 0 falls back to 25, the standard SMTP port.
            if (smtpMailPort == 0) smtpMailPort = 25;

            // With no host configured the method returns quietly, and EmailFailure stays false.
            if (string.IsNullOrEmpty(smtpMailHost)) return;

            using (SmtpClient smtpClient = new SmtpClient(smtpMailHost, smtpMailPort))
            {
                string smtpUsername = SettingsHelper.GetString(SettingsHelper.Key.SMTPUsername);

                #region SMTP Mail Password
                string smtpPassword = SettingsHelper.GetString(SettingsHelper.Key.SMTPPassword);
                // The stored password is base64 decoded with the system default encoding. If the
                // text is not valid base64, the FormatException is swallowed and the raw stored
                // string is used as the password.
                try // decode smtp password
                {
                    if (!string.IsNullOrEmpty(smtpPassword)) smtpPassword = Encoding.Default.GetString(Convert.FromBase64String(smtpPassword));
                }
                catch { }
                #endregion

                // Default credentials are used only when both the username and the password are
                // empty. If either one is set, a NetworkCredential is built, even when the other
                // is empty.
                if (string.IsNullOrEmpty(smtpUsername) && string.IsNullOrEmpty(smtpPassword))
                    smtpClient.UseDefaultCredentials = true;
                else
                    smtpClient.Credentials = new NetworkCredential(smtpUsername, smtpPassword);

                // SSL is turned on only when the setting is exactly 1. Any other value, including
                // 0, leaves it off.
                smtpClient.EnableSsl = SettingsHelper.GetInt(SettingsHelper.Key.SMTPUseSSL) == 1;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                using (MailMessage mailMessage = new MailMessage())
                {
                    // from
                    string fromAddress = SettingsHelper.GetString(SettingsHelper.Key.EmailFromAddress);
                    // An invalid From address is logged and left unset, and the method goes on
                    // building the message anyway.
                    try { mailMessage.From = new MailAddress(fromAddress); }
                    catch (Exception e)
                    {
                        GarrezoLogger.Error(String.Format("Invalid email address for From address: {0} - {1}", fromAddress, e.Message));
                    }

                    //to
                    string TOEmailKey = SettingsHelper.Key.EmailRecipientsFault;
                    // Both branches below overwrite these starting values. Any type other than
                    // ALARM follows the fault settings.
                    bool sendTOAlerts = false;
                    if (emailType == EmailAlertType.ALARM)
                    {
                        TOEmailKey = SettingsHelper.Key.EmailRecipientsAlarm;
                        sendTOAlerts = SettingsHelper.GetInt(SettingsHelper.Key.SendEmailAlarm) != 0;
                    }
                    else
                    {
                        TOEmailKey = SettingsHelper.Key.EmailRecipientsFault;
                        sendTOAlerts = SettingsHelper.GetInt(SettingsHelper.Key.SendEmailFault) != 0;
                    }

                    string toAddresses = SettingsHelper.GetString(TOEmailKey);
                    // A disabled alert type or a blank recipient list returns without sending and
                    // without setting EmailFailure.
                    if (!sendTOAlerts || String.IsNullOrWhiteSpace(toAddresses)) return;

                    // The list is split on both semicolons and commas, and empty pieces are
                    // dropped, so "x;;y,z" gives three entries. Each entry that fails to parse is
                    // logged and skipped.
                    foreach (string eachAddress in toAddresses.Split(new string[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            mailMessage.To.Add(new MailAddress(eachAddress));
                        }
                        catch (Exception ex)
                        {
                            GarrezoLogger.ErrorFormat("Invalid email address for To address: {0} - {1}", eachAddress, ex.Message);
                        }
                    }

                    // Fails only when every listed entry was rejected.
                    if (mailMessage.To.Count == 0)
                    {
                        EmailFailure = true;
                        FailureInfo = "No valid destination email addresses";
                        return;
                    }

                    mailMessage.SubjectEncoding = Encoding.UTF8;
                    mailMessage.Subject = subject;
                    mailMessage.BodyEncoding = Encoding.UTF8;
                    mailMessage.Body = body;

                    try
                    {
                        smtpClient.Send(mailMessage);
                        // A successful Send leaves EmailFailure false and FailureInfo empty, as
                        // they were reset at the start.
                        EmailFailure = false;
                    }
                    catch (Exception ex)
                    {
                        GarrezoLogger.ErrorFormat("EmailAlerts:SendAlertAsync():Error sending email: {0}", ex.Message);
                        EmailFailure = true;
                        FailureInfo = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Packs the arguments into an object array for the work item and returns immediately. Any
        /// exception inside the work item is caught and logged, because an unhandled exception on a
        /// thread-pool thread would end the process.
        /// </summary>
        public static void SendEmailAsync(string subject, string body, EmailAlertType emailType)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    if (obj is object[])
                    {
                        string cSubject = (obj as object[])[0] as string;
                        string cBody = (obj as object[])[1] as string;
                        // The enum travels as its name: Convert.ToString turns ALARM into "ALARM",
                        // and Enum.Parse turns that back into the enum value.
                        EmailAlertType emailAlertType = (EmailAlertType)Enum.Parse(typeof(EmailAlertType), Convert.ToString((obj as object[])[2]));

                        new EmailAlerts().SendEmail(cSubject, cBody, emailAlertType);
                    }
                }
                catch (Exception ex)
                {
                    GarrezoLogger.ErrorFormat("EmailAlerts:SendAlertAsync():Error sending email: {0}", ex.Message);
                }
            }, new object[] { subject, body, emailType });
        }
    }
}
