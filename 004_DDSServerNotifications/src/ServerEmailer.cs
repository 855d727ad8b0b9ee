/*
 * Sends notification e‑mails through System.Net.Mail, using settings from two sources. The
 * constructor reads port, delivery method, authentication mode, SSL flag and encrypted credentials
 * from the instance's registry key, and then calls LoadConfig. LoadConfig takes the recipients,
 * sender and SMTP host from the server policy. The SendEMail overloads all funnel into the
 * six-argument version. That version adds the subject prefix, header and footer, builds a fresh
 * SmtpClient from the stored settings, and reports failure as false plus an error message instead
 * of throwing. The three policy fields are shared under _lock, so LoadConfig can reload them while
 * other threads are sending.
 */
using System;
using System.Net.Mail;
using System.Net;
using DDSErrorLib;
using System.Windows.Forms;
using DDSProfileManagement;
using Microsoft.Win32;

namespace DDSServerNotifications
{
    public class ServerEmailer
    {
        # region member variables

        /// <summary>
        /// Computer name captured once at construction; it appears in the subject prefix, the body
        /// header and the default sender.
        /// </summary>
        private string m_szComputerName = "";
        /// <summary>
        /// Stays null unless the policy supplies a host; while null, SendEMail leaves the client's
        /// host as its constructor set it.
        /// </summary>
        private string m_szSMTPServer = null;
        /// <summary>
        /// Semicolon-separated recipient list, used by every overload that takes no explicit To
        /// address.
        /// </summary>
        private string m_szNotificationEmailAddresses;
        private string m_szFromAddress = "";

        /// <summary>
        /// Default SMTP port; a parsable registry value replaces it.
        /// </summary>
        private int _smtpServerPort = 25;
        /// <summary>
        /// Chooses the delivery method in SendEMail, using the _sendUsing* values below.
        /// </summary>
        private int _sendUsing = _sendUsingNetwork;
        /// <summary>
        /// Chooses how credentials are supplied, using the _*AuthenticationType values below.
        /// </summary>
        private int _authenticationType = _anonymousAuthenticationType;
        private bool _useSSL = false;
        private string _smtpUsername = "";
        private string _smtpPassword = "";

        protected bool _includeHeaderText = true;

        /// <summary>
        /// SendEMail's switch tests the literals 1, 2 and 3, which match these values; any other
        /// value falls back to network delivery.
        /// </summary>
        public static readonly int _sendUsingLocalPickupFolder = 1;
        public static readonly int _sendUsingNetwork = 2;
        public static readonly int _sendUsingIIS = 3;

        /// <summary>
        /// Anonymous (0) sets no credentials, 1 sends the stored username and password, and 2 uses
        /// the process's default credentials.
        /// </summary>
        public static readonly int _anonymousAuthenticationType = 0;
        public static readonly int _plainTextAuthenticationType = 1;
        public static readonly int _ntlmAuthenticationType = 2;

        /// <summary>
        /// Guards the recipient, sender and SMTP host fields, so a reload and a send never see a
        /// half-updated set.
        /// </summary>
        private object _lock = new object();

        # endregion

        # region construction

        public ServerEmailer()
        {
            m_szComputerName = SystemInformation.ComputerName;
            // Default sender built from the computer name.
            m_szFromAddress = "RestoreSure_Server@" + m_szComputerName;

            try
            {
                string serverRegKey = ServerInstanceInfo.InstanceRegistryKey;
                RegistryKey topRegKey = null;
                bool writable = false;
                object val = "";

                // Opened read-only. If the key does not exist, OpenSubKey returns null and the
                // first GetValue throws; the catch below logs it and every field keeps its
                // default.
                topRegKey = Registry.LocalMachine.OpenSubKey(serverRegKey, writable);

                val = topRegKey.GetValue("SMTPServer_SMTPServerPort");
                int port;
                // Each value is parsed on its own. A missing or unparsable entry keeps the current
                // default, so "587" gives port 587 while "abc" leaves 25.
                if (val != null && int.TryParse(val.ToString(), out port))
                {
                    _smtpServerPort = port;
                }


                val = topRegKey.GetValue("SMTPServer_SendUsing");
                int sendUsing;
                if (val != null && int.TryParse(val.ToString(), out sendUsing))
                {
                    _sendUsing = sendUsing;
                }


                val = topRegKey.GetValue("SMTPServer_AuthenticationType");
                int auth;
                if (val != null && int.TryParse(val.ToString(), out auth))
                {
                    _authenticationType = auth;
                }


                val = topRegKey.GetValue("SMTPServer_UseSSL");
                bool useSSL;
                // bool.TryParse accepts only "True" or "False" (any case), so a stored "1" does
                // not parse and SSL stays off.
                if (val != null && bool.TryParse(val.ToString(), out useSSL))
                {
                    _useSSL = useSSL;
                }


                val = topRegKey.GetValue("SMTPServer_Username");
                if (val != null)
                {
                    // Decrypt username
                    F2FEncrypt.F2FStringEncrypt f2fEnc = new F2FEncrypt.F2FStringEncrypt();
                    // The registry holds the username encrypted; F2FStringEncrypt turns it into
                    // plain text before it is kept.
                    f2fEnc.EncryptedText = val.ToString();
                    f2fEnc.Decrypt();
                    _smtpUsername = f2fEnc.PlainText;
                }


                val = topRegKey.GetValue("SMTPServer_Password");
                if (val != null)
                {
                    // Decrypt password
                    F2FEncrypt.F2FStringEncrypt f2fEnc = new F2FEncrypt.F2FStringEncrypt();
                    f2fEnc.EncryptedText = val.ToString();
                    f2fEnc.Decrypt();
                    _smtpPassword = f2fEnc.PlainText;
                }

                // Only reached when every read succeeded.
                topRegKey.Close();
            }
            catch (Exception e)
            {
                // Values read before the exception keep their new settings; the rest keep their
                // defaults.
                LBLogger log = new LBLogger("ServerEmailer");
                log.LogException(e);
            }

            // Runs after the registry read; a policy sender, when set, replaces the sender built above.
            LoadConfig();
        }

        # endregion

        protected void LoadConfig()
        {
            try
            {
                lock (_lock)
                {
                    ServerPolicyManager policy = new ServerPolicyManager(true);
                    policy.Load();

                    // The recipient list is replaced with whatever the policy returns.
                    m_szNotificationEmailAddresses = policy.GetStringValue("NotificationTo");
                    string szFrom = policy.GetStringValue("NotificationFrom");
                    // An empty policy sender keeps the address built in the constructor.
                    if (szFrom != "")
                        m_szFromAddress = szFrom;
                    m_szSMTPServer = policy.GetStringValue("SMTPServer");
                }
            }
            catch (Exception e)
            {
                // Fields assigned before the failure keep their new values; the others keep their
                // earlier ones.
                System.Console.WriteLine(e.Message);
                // Ignore
            }
        }



        # region properties



        public int SmtpServerPort
        {
            get { return _smtpServerPort; }
            set { _smtpServerPort = value; }
        }


        public int SendUsing
        {
            get { return _sendUsing; }
            set { _sendUsing = value; }
        }


        public int AuthenticationType
        {
            get { return _authenticationType; }
            set { _authenticationType = value; }
        }


        public bool UseSSL
        {
            get { return _useSSL; }
            set { _useSSL = value; }
        }


        public string SmtpUsername
        {
            get { return _smtpUsername; }
            set { _smtpUsername = value; }
        }


        public string SmtpPassword
        {
            get { return _smtpPassword; }
            set { _smtpPassword = value; }
        }


        /// <summary>
        /// Read and written under _lock, like the sender and SMTP host properties below.
        /// </summary>
        public string PolicyToAddresses
        {
            get
            {
                lock (_lock)
                {
                    return m_szNotificationEmailAddresses;
                }
            }
            set
            {
                lock (_lock)
                {
                    m_szNotificationEmailAddresses = value;
                }
            }
        }


        public string PolicyFromAddress
        {
            get
            {
                lock (_lock)
                {
                    return m_szFromAddress;
                }
            }
            set
            {
                lock (_lock)
                {
                    m_szFromAddress = value;
                }
            }
        }


        public string PolicySMTPServer
        {
            get
            {
                lock (_lock)
                {
                    return m_szSMTPServer;
                }
            }
            set
            {
                lock (_lock)
                {
                    m_szSMTPServer = value;
                }
            }
        }


        /// <summary>
        /// Prefixed to every subject by SendEMail, so recipients can tell which computer sent the
        /// message.
        /// </summary>
        protected string GetSubjectStart()
        {
            return "RestoreSure Server (" + m_szComputerName + ") - ";
        }


        public bool IncludeHeaderText
        {
            set { _includeHeaderText = value; }
            get { return _includeHeaderText; }
        }


        /// <summary>
        /// Returns the identifying line followed by a blank line, or an empty string when
        /// IncludeHeaderText is false.
        /// </summary>
        protected string GetHeader()
        {
            if (!_includeHeaderText)
            {
                return "";
            }

            return "RestoreSure Server (" + m_szComputerName + ").\r\n\r\n";
        }


        /// <summary>
        /// Appended after the body by SendEMail; it contributes nothing at present.
        /// </summary>
        protected string GetFooter()
        {
            return "";
        }



        # endregion

        /// <summary>
        /// Plain-text send to explicit addresses; every overload ends in the six-argument version.
        /// </summary>
        public bool SendEMail(string szSubject, string szBody, string szTo, string szFrom)
        {
            return SendEMail(szSubject, szBody, szTo, szFrom, false);
        }



        /// <summary>
        /// Takes a snapshot of the policy recipients under the lock, so a concurrent reload cannot
        /// change them partway through the call.
        /// </summary>
        public bool SendEMail(string subject, string body, bool isBodyHtml)
        {
            string to = "";
            lock (_lock)
            {
                to = m_szNotificationEmailAddresses;
            }

            return SendEMail(subject, body, to, this.PolicyFromAddress, isBodyHtml);
        }



        public bool SendEMail(string subject, string body)
        {
            string to = "";
            lock (_lock)
            {
                to = m_szNotificationEmailAddresses;
            }

            return SendEMail(subject, body, to, this.PolicyFromAddress, false /*isHtml*/);
        }



        /// <summary>
        /// Like the two-argument form, but hands back the failure text to the caller.
        /// </summary>
        public bool SendEMail(string subject, string body, out string errorMsg)
        {
            string to = "";
            lock (_lock)
            {
                to = m_szNotificationEmailAddresses;
            }

            return SendEMail(subject, body, to, this.PolicyFromAddress, false /*isHtml*/, out errorMsg);
        }



        public bool SendEMail(string szSubject, string szBody,
                              string szTo, string szFrom, bool isBodyHtml)
        {
            string errorMsg = "";

            return SendEMail(szSubject, szBody, szTo, szFrom, isBodyHtml, out errorMsg);
        }



        /// <summary>
        /// Returns true only if SmtpClient.Send completes without an exception. Any failure, from
        /// address parsing through delivery, is logged, turned into errorMsg and reported as false.
        /// </summary>
        public bool SendEMail(string szSubject, string szBody,
                              string szTo, string szFrom, bool isBodyHtml, out string errorMsg)
        {
            bool bSuccess = false;
            errorMsg = "";
            MailMessage emailMsg = null;
            SmtpClient smtpClient = null;

            try
            {
                emailMsg = new MailMessage();

                emailMsg.From = new MailAddress(szFrom);
                char[] splitChars = { ';' };
                // Splits the list on ';' and trims each entry, so "a@x; b@y" gives two recipients.
                // An empty entry, such as one after a trailing ';', makes MailAddress throw and
                // the send fails.
                string[] toAddr = szTo.Split(splitChars);
                foreach (string toAddrStr in toAddr)
                {
                    emailMsg.To.Add(new MailAddress(toAddrStr.Trim()));
                }

                // With the prefix, header and footer applied, the body becomes the header line, a
                // blank line, then szBody.
                emailMsg.Subject = GetSubjectStart() + szSubject;
                emailMsg.Body = GetHeader() + szBody + GetFooter();
                emailMsg.IsBodyHtml = isBodyHtml;

                smtpClient = new SmtpClient();

                smtpClient.Port = _smtpServerPort;
                smtpClient.EnableSsl = _useSSL;
                // Anonymous mode, and any unrecognised value, attaches no credentials.
                if (_authenticationType == _plainTextAuthenticationType)
                {
                    smtpClient.Credentials = new NetworkCredential(_smtpUsername, _smtpPassword);
                }
                else if (_authenticationType == _ntlmAuthenticationType)
                {
                    smtpClient.UseDefaultCredentials = true;
                }

                switch(_sendUsing) 
                {
                    case 1:
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        // The folder comes from the application's mail configuration, which Mono's
                        // SmtpClient does not read by itself.
                        smtpClient.PickupDirectoryLocation = ((System.Net.Configuration.SmtpSection)System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp")).SpecifiedPickupDirectory.PickupDirectoryLocation;
                        break;
                    case 2:
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        break;
                    case 3:
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                        break;
                    default:
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        break;
                }

                // The policy host overrides the client's default host only when one was loaded.
                if (PolicySMTPServer != null)
                {
                    smtpClient.Host = PolicySMTPServer;
                }

                // Blocks until the server accepts the message or an exception is thrown.
                smtpClient.Send(emailMsg);

                bSuccess = true;
            }
            catch (Exception e)
            {
                LBLogger log = new LBLogger("ServerEmailer");
                log.LogException(e);

                // The inner exception's message is preferred because it usually names the
                // underlying cause, such as a socket error, rather than a generic SMTP failure.
                if(e.InnerException != null)
                {
                    errorMsg = e.InnerException.Message;
                }
                else 
                {
                    errorMsg = e.Message;
                }
            }
            finally
            {
                // The message and the client are released, sent or not
                if (smtpClient != null)
                    smtpClient.Dispose();
                if (emailMsg != null)
                    emailMsg.Dispose();
            }

            return bSuccess;
        }
    }
}
