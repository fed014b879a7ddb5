/*
 * Holds one outgoing message: sender, subject, HTML body, plain text, per-recipient entries,
 * copies, custom properties and named attachment streams. Every public constructor chains to the
 * private one, so Recipients and Properties start as empty collections, while Copies and
 * Attachments stay null until assigned. MailingService fills it and SendGridMailSender reads it.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;

namespace DRAROLIO.Core.Mailing
{
    /// <summary>
    ///     Mensaje de correo electrónico
    /// </summary>
    public class Email
    {
        private Email()
        {
            this.Recipients = new List<EmailRecipient>();
            this.Properties = new Dictionary<string, string>();
        }

        public Email(string subject, string body, MailAddress from) : this()
        {
            this.From = from;
            this.Body = body;
            this.Subject = subject;
        }

        public Email(string subject, string body, MailAddress from, params EmailRecipient[] recipients) : this(subject, body, from)
        {
            // Appends after the subject, body and sender are set by the chained constructor; the
            // recipients keep their order.
            this.Recipients.AddRange(recipients);
        }
        public void AddRecipient(EmailRecipient recipient)
        {
            this.Recipients.Add(recipient);
        }

        public MailAddress From { get; set; }
        public List<EmailRecipient> Recipients { get; set; }
        public IList<MailAddress> Copies { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
        public string PlainText { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public Dictionary<string, Stream> Attachments { get; set; }
    }
}
