/*
 * Abstract base that turns either a raw subject and body or a named template into an EmailContent,
 * wraps it in an Email and hands it to an IMailSender, SendGrid by default. All four public
 * SendAsync overloads end in SendInternalAsync, which adds the message properties and merges each
 * recipient's tokens. Subclasses supply GeneralTokens and GeneralProperties, which apply to every
 * message, and caller values with the same key override them. Token names are turned into the
 * "##name##" form before sending, so callers may pass them bare or already wrapped.
 */
using DRAROLIO.Core.Mailing.Contracts;
using DRAROLIO.Core.Mailing.Templates;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace DRAROLIO.Core.Mailing
{
    public abstract class MailingService
    {
        protected const string TOKEN_FORMAT = "##{0}##";
        /// <summary>
        /// Replacing {0} with .* gives an anchored pattern for any already wrapped name, so
        /// "##Nombre##" matches and "Nombre" does not.
        /// </summary>
        private Regex tokenRegex = new Regex("^" + TOKEN_FORMAT.Replace("{0}", ".*") + "$");
        /// <summary>
        /// Protected and set per instance, so a subclass can swap the sender or template engine
        /// before calling SendAsync.
        /// </summary>
        protected IMailSender mailingSender = new SendGridMailSender();
        protected ITemplateEngine templateEngine = new FileSystemTemplateEngine();
        protected const string DEFAULT_MASTER = "drarolio";

        /// <summary>
        /// Merged into every recipient's tokens before the caller's own tokens are applied; keys
        /// may be bare or already wrapped.
        /// </summary>
        protected abstract Dictionary<string, string> GeneralTokens { get; }
        /// <summary>
        /// Copied onto every Email after the two placeholder properties, so an entry with the same
        /// key replaces a placeholder.
        /// </summary>
        protected abstract Dictionary<string, string> GeneralProperties { get; }

        public MailingService()
        {
        }

        /// <summary>
        /// Properties are filled in three layers: placeholders, then GeneralProperties, then
        /// mailProperties, with the last writer winning per key. Recipients are added in the order
        /// of the list after their tokens are merged.
        /// </summary>
        protected async Task SendInternalAsync(EmailContent content, MailAddress from, List<EmailRecipient> to,
            Dictionary<string, Stream> attachments = null, Dictionary<string, string> mailProperties = null, int? campaignId = null, IList<MailAddress> copies = null)
        {
            //Correcion bug sendgrid
            if (!from.DisplayName.IsNullOrEmpty())
            {
                // Builds a new MailAddress with the same address and a display name passed through
                // RemoveSpecialCharactersWithoutSpace; an address without a display name passes
                // through as is.
                from = new MailAddress(from.Address, from.DisplayName.RemoveSpecialCharactersWithoutSpace());
            }

            var email = new Email(content.Subject, content.Body, from) {Copies = copies, PlainText = content.PlainText};
            // Both values start with "##", which SendGridMailSender uses to pick them as
            // per-recipient custom arguments: each one's value is looked up as a key in that
            // recipient's merged tokens.
            email.Properties["transaction_id"] = String.Format(TOKEN_FORMAT, "transaction_id");
            email.Properties["factura_electronica_id"] = String.Format(TOKEN_FORMAT, "factura_electronica_id");

            foreach (var prop in GeneralProperties)
            {
                email.Properties[prop.Key] = prop.Value;
            }

            if (mailProperties != null)
            {
                foreach (var prop in mailProperties)
                {
                    email.Properties[prop.Key] = prop.Value;
                }
            }

            email.Attachments = attachments;


            foreach (var recipient in to)
            {
                // Replaces the recipient's Tokens with a new merged dictionary, so the dictionary
                // the caller passed in is not modified, but the EmailRecipient object itself is
                // changed.
                recipient.Tokens = Merge(recipient.Tokens);
                email.AddRecipient(recipient);
            }
            await this.mailingSender.SendAsync(email);
        }

        /// <summary>
        /// Every address gets its own EmailRecipient that shares the same tokens dictionary; Merge
        /// later gives each its own copy.
        /// </summary>
        public async Task SendAsync(string subject, string body, MailAddress from, List<MailAddress> to, Dictionary<string, string> tokens,
            Dictionary<string, Stream> attachments = null, bool useMaster = false, string plainText = null, IList<MailAddress> copies = null, string masterTemplate = null)
        {
            EmailContent content;
            if (!useMaster)
            {
                // Without the master layout the subject, plain text and body go out unchanged,
                // with no template processing.
                content = new EmailContent() {Subject = subject, PlainText = plainText, Body = body};
            }
            else
            {
                // With the master layout, the first line of the text names the master for the
                // template engine, for example "Master:drarolio" followed by the body.
                content = this.templateEngine.FromText(subject, $"Master:{masterTemplate ?? DEFAULT_MASTER}{System.Environment.NewLine}{plainText}", $"Master:{masterTemplate ?? DEFAULT_MASTER}{System.Environment.NewLine}{body}");
            }

            // No mailProperties are passed, so Properties holds only the two placeholders and
            // GeneralProperties.
            await this.SendInternalAsync(content, from, to.Select(t => new EmailRecipient(t, tokens)).ToList(), attachments, copies: copies);
        }

        /// <summary>
        /// A non-empty subject replaces the one produced by the template; null or empty keeps the
        /// template's subject.
        /// </summary>
        public async Task SendAsync(string templateName, MailAddress from, List<MailAddress> to, Dictionary<string, string> tokens, Dictionary<string, Stream> attachments = null, IList<MailAddress> copies = null, string subject = null)
        {
            var content = this.templateEngine.Execute(templateName);
            if (!string.IsNullOrEmpty(subject))
            {
                content.Subject = subject;
            }
            
            await this.SendInternalAsync(content, from, to.Select(t => new EmailRecipient(t, tokens)).ToList(), attachments, copies: copies);
        }

        /// <summary>
        /// Same as the list overload, but for one recipient.
        /// </summary>
        public async Task SendAsync(string subject, string body, MailAddress from, MailAddress to, Dictionary<string,string> tokens
            ,Dictionary<string,Stream> attachments = null,bool useMaster = false,string plainText = null, IList<MailAddress> copies =null, string masterTemplate = null)
        {
            EmailContent content;
            if (!useMaster)
            {
                content = new EmailContent() { Subject = subject, PlainText = plainText, Body = body };
            }
            else
            {
                content = this.templateEngine.FromText(subject, $"Master:{masterTemplate ?? DEFAULT_MASTER}{System.Environment.NewLine}{plainText}", $"Master:{masterTemplate ?? DEFAULT_MASTER}{System.Environment.NewLine}{body}");
            }

            var recipients = new List<EmailRecipient>() {new EmailRecipient(to, tokens)};
            await this.SendInternalAsync(content, from, recipients, attachments, copies: copies);
        }

        /// <summary>
        /// Single-recipient form of the template overload; it offers no subject override.
        /// </summary>
        public async Task SendAsync(string templateName, MailAddress from, MailAddress to, Dictionary<string, string> tokens, Dictionary<string,Stream> attachments = null, IList<MailAddress> copies = null)
        {
            var recipients = new List<EmailRecipient>() { new EmailRecipient(to, tokens) };
            var content = this.templateEngine.Execute(templateName);
            await this.SendInternalAsync(content, from, recipients, attachments, copies: copies);
        }

        /// <summary>
        /// Starts from a fresh dictionary of formatted general tokens and overlays the caller's
        /// tokens with formatted keys. Example: GeneralTokens {"Sitio":"a"} and tokens
        /// {"##Sitio##":"b","Nombre":"c"} give {"##Sitio##":"b","##Nombre##":"c"}.
        /// </summary>
        protected Dictionary<string, string> Merge(Dictionary<string, string> tokens)
        {
            var result = this.ObtenerTokensGenerales();
            foreach (var token in tokens)
            {
                result[this.FormattedToken(token.Key)] = token.Value;
            }
            return result;
        }

        protected Dictionary<string, string> ObtenerTokensGenerales()
        {
            // ToDictionary throws ArgumentException if two general keys format to the same key,
            // for example "X" and "##X##".
            return GeneralTokens.ToDictionary( kv => FormattedToken(kv.Key), kv => kv.Value);
        }

        /// <summary>
        /// Wraps a name only when it is not already in "##...##" form: "Nombre" becomes
        /// "##Nombre##", while "##Nombre##" is returned unchanged.
        /// </summary>
        private string FormattedToken(string tokenName)
        {
            if (!this.tokenRegex.IsMatch(tokenName))
                return String.Format(TOKEN_FORMAT, tokenName);
            else
                return tokenName;
        }
    }

    /// <summary>
    /// Result of either path in SendAsync; SendGridMailSender sends Body as text/html and PlainText
    /// as text/plain.
    /// </summary>
    public class EmailContent
    {
        public string Body { get; set; }
        public string PlainText { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>
    /// Pairs one address with its own substitution tokens; the private constructor gives Tokens an
    /// empty dictionary by default.
    /// </summary>
    public class EmailRecipient
    {
        private EmailRecipient()
        {
            this.Tokens = new Dictionary<string, string>();
        }

        public EmailRecipient(MailAddress to, Dictionary<string, string> tokens = null) : this()
        {
            this.To = to;
            // A null tokens argument keeps the empty dictionary; otherwise the caller's dictionary
            // reference is stored as is.
            if (tokens != null) this.Tokens = tokens;
        }

        /// <summary>
        /// The MailAddress constructor throws FormatException for an address it cannot parse.
        /// </summary>
        public EmailRecipient(string address, string displayName, Dictionary<string, string> tokens = null) : this(new MailAddress(address, displayName), tokens)
        {
        }

        public MailAddress To { get; set; }

        public Dictionary<string, string> Tokens { get; set; }
    }
}
