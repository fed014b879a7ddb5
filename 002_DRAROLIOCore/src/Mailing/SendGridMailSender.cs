/*
 * Implements IMailSender by converting an Email into one or more SendGridMessage requests.
 * SendAsync checks that there is a sender and at least one recipient, encodes the attachment
 * streams to base64 once, and splits recipients so that no request has more than 1000 addresses,
 * counting copies. Copies travel only with the first batch and, inside it, only in the first
 * personalization. Each request goes through the private SendAsync, which throws on a status
 * outside 200–399. The API key and host are read from the "Mailing" config section unless a key is
 * given.
 */
using DRAROLIO.Core.Logging;
using DRAROLIO.Core.Mailing.Contracts;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DRAROLIO.Core.Mailing
{
    public class SendGridMailSender : IMailSender
    {
        private SendGridClient client;

        /// <summary>
        /// Reads the API key from the "Mailing" config section; the host comes from the same
        /// section in the chained constructor.
        /// </summary>
        public SendGridMailSender() : this(Config.GetValue("Mailing", "ApiKey"))
        {
        }

        public SendGridMailSender(string apiKey)
        {
            this.client = new SendGridClient(apiKey, Config.GetValue("Mailing", "Host"));
        }

        /// <summary>
        /// Replaces the client with one for a different key; the host is still read from config.
        /// </summary>
        public void SetCredentials(string apiKey)
        {
            this.client = new SendGridClient(apiKey, Config.GetValue("Mailing", "Host"));
        }

        public async Task SendAsync(Email email)
        {
            if (email.From == null)
                throw new Exception("No se seleccionó el remitente del correo");
            if (email.Recipients == null || email.Recipients.Count == 0)
                throw new Exception("No se adicionó ningún destinatario al correo");

            int maxBatchSize = 1000;
            List<Attachment> attachments = null;
            // Encoded once and shared by every batch; each stream is read from its current
            // position to the end here, and it is not rewound or closed.
            if (email.Attachments != null && email.Attachments.Count > 0)
            {
                attachments = new List<Attachment>();
                foreach (var att in email.Attachments)
                {
                    // Used only to get a ContentId and a media type for the same stream and name
                    // before the stream is read.
                    var oldAtt = new System.Net.Mail.Attachment(att.Value, att.Key);
                    attachments.Add(new Attachment
                    {
                        Filename = att.Key,
                        Content = ToBase64(att.Value),
                        ContentId = oldAtt.ContentId,
                        Type = oldAtt.ContentType.MediaType,
                        Disposition = "attachment"
                    });
                }
            }

            int copiesCount = email.Copies?.Count ?? 0;
            // Example: 1500 recipients and 2 copies. The first batch takes 998 and carries the
            // copies, the next takes Skip(998).Take(1000) = 502, and the third is empty, which
            // ends the loop.
            if (email.Recipients.Count + copiesCount > maxBatchSize)
            {
                var all = email.Recipients.ToList();
                int skipped = 0;
                var part = all.Take(maxBatchSize - copiesCount).ToList();
                while (part.Count > 0)
                {
                    // The caller's Email is changed: after return, Recipients holds the last batch
                    // and Copies is null.
                    email.Recipients = part;
                    await this.SendAsync(ToSendgridMessage(email, attachments)).ConfigureAwait(false);
                    // Cleared so later batches do not send to the copied addresses again.
                    email.Copies = null;
                    skipped += part.Count;
                    part = all.Skip(skipped).Take(maxBatchSize).ToList();
                }
            }
            else
            {
                await this.SendAsync(ToSendgridMessage(email, attachments)).ConfigureAwait(false);
            }
        }

        private async Task SendAsync(SendGridMessage message)
        {
            var result = await this.client.SendEmailAsync(message);
            // Any status from 200 through 399 counts as success; otherwise the status is logged
            // and an exception is thrown with the status and the response body.
            if ((int)result.StatusCode < 200 || (int)result.StatusCode > 399)
            {
                Logger.Instance.Debug(String.Format("Error Send Mail, StatusCode: {0}", result.StatusCode), "MAILING", false);
                string msg = await result.Body.ReadAsStringAsync();
                throw new Exception(result.StatusCode.ToString() + msg);
            }
        }

        /// <summary>
        /// Builds one personalization per recipient, so each address gets its own To entry,
        /// substitutions and custom arguments.
        /// </summary>
        private SendGridMessage ToSendgridMessage(Email email, List<Attachment> attachments)
        {
            var message = new SendGridMessage();
            message.From = new EmailAddress(email.From.Address, email.From.DisplayName);
            if (!string.IsNullOrEmpty(email.PlainText))
            {
                // Plain text is added before HTML, and either part is skipped when it is null or
                // empty.
                message.AddContent("text/plain", email.PlainText);
            }
            if (!string.IsNullOrEmpty(email.Body))
            {
                message.AddContent("text/html", email.Body);
            }
            message.Subject = email.Subject;
            // The substitution tags "%opentrack" and "##VinculoAnularSuscripcion##" are the
            // markers SendGrid replaces with the open tracker and unsubscribe link.
            message.TrackingSettings = new TrackingSettings
            {
                ClickTracking = new ClickTracking { Enable = true, EnableText = true },
                OpenTracking = new OpenTracking { Enable = true, SubstitutionTag = "%opentrack" },
                SubscriptionTracking = new SubscriptionTracking { Enable = true, SubstitutionTag = "##VinculoAnularSuscripcion##" }
            };
            // The message-level custom arguments are the full Properties, including the "##"
            // placeholder values.
            message.CustomArgs = email.Properties;
            message.Personalizations = new List<Personalization>();

            foreach (var recipient in email.Recipients)
            {
                message.Personalizations.Add(new Personalization
                {
                    Tos = new List<EmailAddress> { new EmailAddress(recipient.To.Address, recipient.To.DisplayName) },
                    Ccs = email.Copies != null ? email.Copies.Select(c => new EmailAddress(c.Address, c.DisplayName)).ToList() : null,
                    Substitutions = recipient.Tokens.ToDictionary(item => item.Key, item => EncodeHeaderValue(item.Value ?? "")),
                    CustomArgs = email.Properties
                        .Where(p => p.Value.StartsWith("##"))
                        .ToDictionary(kv => kv.Key, kv => EncodeHeaderValue(recipient.Tokens.ContainsKey(kv.Value) ? recipient.Tokens[kv.Value] ?? "" : ""))
                });
                // After the first personalization is built, copies are dropped, so only the first
                // recipient's personalization carries Ccs, and the Email's Copies is null
                // afterwards.
                email.Copies = null;
            }

            if (attachments != null && attachments.Count > 0)
            {
                message.Attachments = attachments;
            }
            return message;
        }

        private string EncodeHeaderValue(string value)
        {
            // HTML-encodes the value, for example "a<b" becomes "a&lt;b".
            return WebUtility.HtmlEncode(value);
        }

        private string ToBase64(Stream input)
        {
            return Convert.ToBase64String(ReadFully(input));
        }

        private byte[] ReadFully(Stream input)
        {
            // Reads in 16 KB chunks until Read returns 0, starting at the stream's current
            // position.
            byte[] buffer = new byte[16384];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
