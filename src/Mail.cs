/*
 * Sends one email over SMTP with System.Net.Mail, for callers that set the public properties and
 * then call Send. Send calls SendOne up to three times, pausing between failed attempts, and then
 * writes one Windows event log entry through mylog. Each attempt builds a new MailMessage and
 * SmtpClient from the stored fields, writes any failure text into ErrMsg, and disposes both
 * objects. After Send returns, callers can read ErrMsg and RepeatCount; most other properties have
 * private getters and can only be written from outside.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MineTix
{
    /// <summary>
    /// AutoDual generates a dual class interface, so COM clients can reach the public members by
    /// early binding or by late binding.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Mail
    {
        private string _smtpServer;
        private string _smtpUser;
        private string _smtpPass;
        private string _mailTo;
        private string _mailCC;
        private string _mailBCC;
        private string _mailFrom;
        private string _mailReplyTo;
        private string _Subject;
        private string _Body;
        private string[] _Attachments;
        private string _ErrMsg;
        private int _RepeatCount;

        /// <summary>
        /// Like most properties here, its getter is private, so only SendOne reads the value back.
        /// </summary>
        public string smtpServer
        {
            private get
            {
                return _smtpServer;
            }
            set
            {
                _smtpServer = value;
            }
        }

        /// <summary>
        /// Defaults to 25 through the field initializer further down.
        /// </summary>
        public int smtpPort
        {
            private get
            {
                return _smtpPort;
            }
            set
            {
                _smtpPort = value;
            }
        }

        public bool smtpSSL
        {
            private get
            {
                return _smtpSSL;
            }
            set
            {
                _smtpSSL = value;
            }
        }

        public string smtpUser
        {
            private get
            {
                return _smtpUser;
            }
            set
            {
                _smtpUser = value;
            }
        }

        /// <summary>
        /// Passed to SmtpClient.Timeout, which is in milliseconds, so the default of 20000 is 20
        /// seconds.
        /// </summary>
        public int smtpTimeOut
        {
            private get
            {
                return _smtpTimeOut;
            }
            set
            {
                _smtpTimeOut = value;
            }
        }

        public string smtpPass
        {
            private get
            {
                return _smtpPass;
            }
            set
            {
                _smtpPass = value;
            }
        }

        public string mailTo
        {
            private get
            {
                return _mailTo;
            }
            set
            {
                _mailTo = value;
            }
        }

        public string mailCC
        {
            private get
            {
                return _mailCC;
            }
            set
            {
                _mailCC = value;
            }
        }

        public string mailBCC
        {
            private get
            {
                return _mailBCC;
            }
            set
            {
                _mailBCC = value;
            }
        }

        /// <summary>
        /// When this is empty at send time, SendOne replaces it with smtpUser and stores that
        /// value, so later sends keep the user name as sender.
        /// </summary>
        public string mailFrom
        {
            private get
            {
                return _mailFrom;
            }
            set
            {
                _mailFrom = value;
            }
        }

        public string mailReplyTo
        {
            private get
            {
                return _mailReplyTo;
            }
            set
            {
                _mailReplyTo = value;
            }
        }

        public string Subject
        {
            private get
            {
                return _Subject;
            }
            set
            {
                _Subject = value;
            }
        }

        public string Body
        {
            private get
            {
                return _Body;
            }
            set
            {
                _Body = value;
            }
        }

        /// <summary>
        /// The getter turns null or empty into "txt". Only "htm" or "html", in any letter case,
        /// make SendOne send the body as HTML.
        /// </summary>
        public string BodyType
        {
            private get
            {
                if (string.IsNullOrEmpty(_BodyType)) _BodyType = "txt";
                return _BodyType;
            }
            set
            {
                _BodyType = value;
            }
        }

        /// <summary>
        /// File paths to attach; SendOne silently skips any path that does not exist.
        /// </summary>
        public string[] Attachments
        {
            private get
            {
                return _Attachments;
            }
            set
            {
                _Attachments = value;
            }
        }

        /// <summary>
        /// Holds the text of the most recent failed attempt. Send never clears it, so after a
        /// success it can still hold an older failure.
        /// </summary>
        public string ErrMsg
        {
            get
            {
                return _ErrMsg;
            }

            private set
            {
                _ErrMsg = value;
            }
        }

        /// <summary>
        /// Counts how many SendOne calls the last Send made, normally 1 to 3.
        /// </summary>
        public int RepeatCount
        {
            get
            {
                return _RepeatCount;
            }

            private set
            {
                _RepeatCount = value;
            }
        }

        /// <summary>
        /// Default values for the properties declared above.
        /// </summary>
        private int _smtpPort = 25;
        private bool _smtpSSL = false;
        private int _smtpTimeOut = 20000;
        private string _BodyType = "txt";

        /// <summary>
        /// Writes one event log entry under the source "BRADATO-mail". Logging errors never
        /// propagate to the caller.
        /// </summary>
        private void mylog(EventLogEntryType logType, params object[] parts)
        {
            try
            {
                string logName = "BRADATO-mail";
                string logMessage = "";
                foreach (var part in parts)
                {
                    // Each part is followed by a newline, and a null part adds only an empty line.
                    logMessage = logMessage + part + System.Environment.NewLine;
                }
                // Registers the source under a log of the same name on first use.
                if (!EventLog.SourceExists(logName))
                {
                    EventLog.CreateEventSource(logName, logName);
                }
                using (EventLog eventLog = new EventLog())
                {
                    eventLog.Source = logName;
                    eventLog.WriteEntry(logMessage, logType);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only if one attempt succeeded.
        /// </summary>
        public bool Send()
        {
            bool rVal = false;
            int maxAttempts = 3;
            RepeatCount = 0;
            try
            {
                // Trace when every attempt fails: attempt 1 sets RepeatCount to 1 and 1 <= 2 loops
                // again, attempt 2 sets it to 2 and loops again, attempt 3 sets it to 3 and 3 <= 2
                // stops, which gives three attempts.
                do
                {
                    rVal = SendOne();
                    RepeatCount++;
                    if (!rVal)
                    {
                        // The 500 ms pause also runs after the last failed attempt, before Send
                        // returns.
                        System.Threading.Thread.Sleep(500);
                    }
                } while (!rVal && RepeatCount <= maxAttempts - 1);
            }
            catch (Exception ex)
            {
                // SendOne catches its own exceptions, so this block only handles errors raised
                // elsewhere in the loop.
                mylog(EventLogEntryType.Error, ex.Message, smtpServer, smtpUser, mailTo);
            }
            // Only a first-try success is logged as Information. A success on a retry, such as
            // RepeatCount 2, is logged as a Warning with the ErrMsg left by the failed attempt.
            if (RepeatCount == 1)
            {
                mylog(EventLogEntryType.Information, "OK", RepeatCount, smtpServer, smtpUser, mailTo);
            }
            else
            {
                mylog(EventLogEntryType.Warning, ErrMsg, RepeatCount, smtpServer, smtpUser, mailTo);
            }
            return rVal;
        }

        private bool SendOne()
        {
            // ServicePointManager is process-wide, so this forces TLS 1.2 for other connections in
            // the process as well, on every attempt.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.Mail.MailMessage mailMsg = new System.Net.Mail.MailMessage();
            System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();
            try
            {
                smtpClient.Host = smtpServer;
                smtpClient.Port = smtpPort;
                smtpClient.Timeout = smtpTimeOut;
                smtpClient.EnableSsl = smtpSSL;
                smtpClient.DeliveryFormat = System.Net.Mail.SmtpDeliveryFormat.SevenBit;
                smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                smtpClient.Credentials = new System.Net.NetworkCredential(smtpUser, smtpPass);
                mailMsg.Priority = System.Net.Mail.MailPriority.Normal;
                mailMsg.HeadersEncoding = Encoding.UTF8;
                mailMsg.Headers.Add("Content-Type", "text/html charset=UTF-8");
                // Each address is parsed by MailAddressCollection.Add. An invalid entry throws,
                // and the catch below turns that into a failed attempt.
                if (!string.IsNullOrEmpty(mailTo))
                {
                    foreach (var address in mailTo.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(address)) mailMsg.To.Add(address);
                    }
                }
                if (!string.IsNullOrEmpty(mailCC))
                {
                    foreach (var address in mailCC.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(address)) mailMsg.CC.Add(address);
                    }
                }
                if (!string.IsNullOrEmpty(mailBCC))
                {
                    foreach (var address in mailBCC.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(address)) mailMsg.Bcc.Add(address);
                    }
                }
                // This writes to the stored field, so the fallback persists beyond this attempt.
                if (string.IsNullOrEmpty(mailFrom)) mailFrom = smtpUser;
                // If both mailFrom and smtpUser are empty or invalid, MailAddress throws and the
                // attempt fails with ErrMsg set.
                mailMsg.From = new System.Net.Mail.MailAddress(mailFrom);
                if (!string.IsNullOrEmpty(mailReplyTo)) mailMsg.ReplyToList.Add(mailReplyTo);
                mailMsg.SubjectEncoding = Encoding.UTF8;
                mailMsg.Subject = Subject;
                mailMsg.BodyEncoding = Encoding.UTF8;
                mailMsg.Body = Body;
                // ToUpper is safe here because the BodyType getter never returns null.
                switch (BodyType.ToUpper())
                {
                    case "HTM":
                    case "HTML":
                        mailMsg.IsBodyHtml = true;
                        break;
                    default:
                        mailMsg.IsBodyHtml = false;
                        break;
                }
                // With Base64 transfer encoding, UTF-8 body text can travel under the SevenBit
                // delivery format set above.
                mailMsg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                if (Attachments != null)
                {
                    // Count comes from System.Linq; an empty array adds no attachments.
                    if (Attachments.Count() > 0)
                    {
                        foreach (string path in Attachments)
                        {
                            if (System.IO.File.Exists(path))
                                mailMsg.Attachments.Add(new System.Net.Mail.Attachment(path));
                        }
                    }
                }
                // This is a synchronous call, so it blocks until the server accepts the message,
                // an error occurs or smtpTimeOut runs out.
                smtpClient.Send(mailMsg);
                return true;
            }
            catch (System.Net.Mail.SmtpException exS)
            {
                // The SMTP status code goes into ErrMsg, so server rejections can be told apart
                // from other errors.
                ErrMsg = ".Mail > SMTP (2)" + System.Environment.NewLine + System.Environment.NewLine + exS.StatusCode + System.Environment.NewLine + exS.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Covers invalid addresses, attachment errors and any other non-SMTP exception.
                ErrMsg = ".Mail" + System.Environment.NewLine + System.Environment.NewLine + ex.Message;
                return false;
            }
            finally
            {
                // Disposing the message also disposes its attachments, which releases their file
                // handles after every attempt, whether it succeeded or failed.
                smtpClient.Dispose();
                mailMsg.Dispose();
            }
        }
    }
}
