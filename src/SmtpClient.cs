/*
 * Sends a plain-text mail through MailKit using a server, port and sender fixed at construction,
 * plus optional credentials and a socket security mode. setAuthAccount and setSecureProtocol only
 * take effect for sends made after they are called. By default the credentials are empty and the
 * security mode is None.
 */
using System;

namespace quickBooker
{
    class SmtpClient
    {
        private string smtpServer;
        private int smtpPort;
        private string fromAddress;
        private string smtpUserId;
        private string smtpPassword;
        private MailKit.Security.SecureSocketOptions secureOption;
        /// <summary>
        /// Holds the message from the most recent failed send. A later successful send does not
        /// clear it.
        /// </summary>
        private string lastErrorMessage = "";

        public SmtpClient(string server, int port, string from)
        {
            this.smtpServer = server;
            this.smtpPort = port;
            this.fromAddress = from;
            this.smtpUserId = "";
            this.smtpPassword = "";
            this.secureOption = MailKit.Security.SecureSocketOptions.None;
        }

        public void setAuthAccount(string userId, string password)
        {
            this.smtpUserId = userId;
            this.smtpPassword = password;
        }

        public void setSecureProtocol(MailKit.Security.SecureSocketOptions opt)
        {
            this.secureOption = opt;
        }

        public bool sendMail(string toAddress, string subject, string message)
        {
            try
            {
                // A new MailKit client is created, connected and disposed for every mail, so no
                // connection carries over between sends.
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    client.Connect(this.smtpServer, this.smtpPort, this.secureOption);
                    // Authentication runs on every send with the credentials last set, which are
                    // empty strings unless setAuthAccount was called.
                    client.Authenticate(this.smtpUserId, smtpPassword);

                    var mimeMessage = new MimeKit.MimeMessage();
                    var body = new MimeKit.BodyBuilder();
                    // Empty display names mean only the bare addresses appear in From and To.
                    mimeMessage.From.Add(new MimeKit.MailboxAddress("", this.fromAddress));
                    mimeMessage.To.Add(new MimeKit.MailboxAddress("", toAddress));
                    mimeMessage.Subject = subject;
                    body.TextBody = message;
                    mimeMessage.Body = body.ToMessageBody();
                    // メールを送信する
                    client.Send(mimeMessage);
                    client.Disconnect(true);
                }
            }
            catch (Exception e)
            {
                // Any exception from connecting, authenticating or sending ends up here, making
                // sendMail return false.
                this.lastErrorMessage = e.Message;
                return false;
            }
            return true;
        }

        public string getLastErrorMessage()
        {
            return this.lastErrorMessage;
        }
    }
}
