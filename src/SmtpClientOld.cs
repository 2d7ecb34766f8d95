/*
 * Provides three ways to send one plain-text mail with a server, port, sender and credentials
 * fixed at construction. One uses System.Net.Mail with SSL enabled, one uses the CDO-backed
 * System.Web.Mail with SMTP-auth fields, and one uses MailKit with SSL on connect. Each method
 * catches exceptions thrown while sending and reports nothing back to the caller. The MailKit
 * method also prints the error message to the console.
 */
using System;

namespace quickBooker
{
    class SmtpClientOld
    {

        private string smtpServer;
        private int    smtpPort;
        private string fromAddress;
        private string smtpUserId;
        private string smtpPassword;

        public SmtpClientOld(string server, int port, string from, string userId, string password)
        {
            smtpServer = server;
            smtpPort = port;
            fromAddress = from;
            smtpUserId = userId;
            smtpPassword = password;
        }

        public void sendMailWithStartTls(string toAddress, string subject, string message)
        {
            System.Net.Mail.MailMessage  msg = new System.Net.Mail.MailMessage(fromAddress, toAddress, subject, message);
            System.Net.Mail.SmtpClient sc = new System.Net.Mail.SmtpClient();
            sc.Host = smtpServer;
            sc.Port = smtpPort;
            sc.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
            sc.Credentials = new System.Net.NetworkCredential(smtpUserId, smtpPassword);
            // With EnableSsl, System.Net.Mail upgrades the plain connection with STARTTLS. It
            // cannot use SSL on connect, which is what sendMailBySmtps uses.
            sc.EnableSsl = true;
            try
            {
                sc.Send(msg);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            // Disposed after the try-catch, so both are released whether or not Send threw.
            msg.Dispose();
            sc.Dispose();
        }

        public void sendMailBySmtpAuth(string toAddress, string subject, string message )
        {
            System.Web.Mail.MailMessage msg = new System.Web.Mail.MailMessage();
            msg.From = fromAddress;
            msg.To = toAddress;
            msg.Subject = subject;
            msg.Body = message;

            // CDO settings: a sendusing value of 2 sends over the network through the given server
            // and port, and a smtpauthenticate value of 1 selects basic authentication with the
            // username and password below.
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendusing"] = 2;
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserver"] = smtpServer;
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserverport"] = smtpPort;
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"] = 1;
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"] = smtpUserId;
            msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"] = smtpPassword;
            // SmtpServer is static, so this setting also applies to later SmtpMail.Send calls
            // elsewhere in the process.
            System.Web.Mail.SmtpMail.SmtpServer = this.smtpServer;
            try
            {
                System.Web.Mail.SmtpMail.Send(msg);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        public void sendMailBySmtps(string toAddress, string subject, string message)
        {
            try
            {
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    // SslOnConnect starts TLS as soon as the socket connects, before any SMTP
                    // exchange.
                    client.Connect(smtpServer, smtpPort, MailKit.Security.SecureSocketOptions.SslOnConnect);
                    client.Authenticate(smtpUserId, smtpPassword);

                    var mimeMessage = new MimeKit.MimeMessage();
                    var body = new MimeKit.BodyBuilder();
                    mimeMessage.From.Add(new MimeKit.MailboxAddress("", fromAddress));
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
                Console.WriteLine(e.Message);
            }

        }
    }
}
