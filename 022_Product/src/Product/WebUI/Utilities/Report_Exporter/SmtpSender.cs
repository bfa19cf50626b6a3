/*
 * Describes a mail address, and sends one message built from the sender, recipients, subject, body
 * and attachment paths set on SmtpSender's properties before Send. Send does not throw: any
 * failure, from a bad address to the SMTP exchange, ends up as the exception message in Status, so
 * callers check Status for "DONE".
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>A mail address with its display name.</summary>
    public class PostAddress
    {
        public PostAddress(string displayName, string address)
        {
            DisplayName = displayName;
            Address = address;
        }

        public string DisplayName { get; private set; }
        public string Address { get; private set; }
    }

    /// <summary>Sends one mail through an SMTP server (System.Net.Mail); Status is "DONE" once sent, else the error.</summary>
    public class SmtpSender
    {
        private readonly string m_Host;
        private readonly int m_Port;

        public SmtpSender(string host, int port)
        {
            m_Host = host;
            m_Port = port;
            // The lists start empty, so callers add to them directly; they cannot be replaced from
            // outside.
            MailList = new List<PostAddress>();
            Attachments = new List<string>();
            Status = string.Empty;
        }

        public PostAddress Sender { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<PostAddress> MailList { get; private set; }
        public List<string> Attachments { get; private set; }
        public string Status { get; private set; }

        public void Send()
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(m_Host, m_Port))
                {
                    message.From = new MailAddress(Sender.Address, Sender.DisplayName);
                    foreach (PostAddress to in MailList)
                        message.To.Add(new MailAddress(to.Address, to.DisplayName));
                    message.Subject = Subject;
                    message.Body = Body;
                    foreach (string path in Attachments)
                        message.Attachments.Add(new Attachment(path));
                    client.Send(message);
                }
                Status = "DONE";
            }
            catch (Exception e)
            {
                // Status keeps only the message of the outermost exception.
                Status = e.Message;
            }
        }
    }
}
