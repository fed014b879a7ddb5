/*
 * Checks MailingService and SendGridMailSender by reading the SendGrid requests recorded in
 * WebApisReceived, which the constructor clears before each test. SchoolMailing supplies general
 * tokens and properties. The tests check how ##name## tokens are filled per recipient, with a
 * recipient's own token taking over a general one. They also check how a master layout wraps a
 * text mail and how more than a thousand recipients are split into requests. Finally they check
 * which errors come back for a missing sender, no recipients, or a refused API key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using DRAROLIO.Core.Mailing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class MailingTests
    {
        /// <summary>
        /// A sender as the applications write them: general tokens and properties of its own, and
        /// recipients with their own tokens.
        /// </summary>
        private class SchoolMailing : MailingService
        {
            /// <summary>
            /// A general token fills any token that a recipient doesn't set itself, so nombre is
            /// the fallback for a recipient without one.
            /// </summary>
            protected override Dictionary<string, string> GeneralTokens =>
                new Dictionary<string, string> { ["institucion"] = "Colegio Central", ["nombre"] = "Estudiante" };

            /// <summary>
            /// General properties reach every message's customArgs beside the recipient's
            /// transaction_id.
            /// </summary>
            protected override Dictionary<string, string> GeneralProperties =>
                new Dictionary<string, string> { ["origen"] = "pruebas" };

            public Task SendTemplateAsync(string templateName, MailAddress from, List<EmailRecipient> to,
                Dictionary<string, Stream> attachments = null, IList<MailAddress> copies = null)
            {
                // The template returned by templateEngine.Execute is sent with each recipient's
                // own tokens, and the copies go only where SendInternalAsync places them.
                return SendInternalAsync(templateEngine.Execute(templateName), from, to, attachments, copies: copies);
            }
        }

        private static readonly MailAddress From = new MailAddress("avisos@example.com", "Avisos");

        public MailingTests()
        {
            TestSettings.Apply();
            WebApisReceived.Clear("sendgrid");
        }

        /// <summary>
        /// Returns the value of the message content of the given type, text/html or text/plain.
        /// First throws if no content has that type.
        /// </summary>
        private static string Content(JToken message, string type) =>
            (string)message["contents"].First(c => (string)c["type"] == type)["value"];

        [Fact]
        public async Task TemplateMail_EachRecipientGetsItsTokensAndTransaction()
        {
            var to = new List<EmailRecipient>
            {
                new EmailRecipient("ana@example.com", "Ana", new Dictionary<string, string> { ["nombre"] = "Ana", ["codigo"] = "A-1", ["transaction_id"] = "101" }),
                new EmailRecipient("luis@example.com", "Luis", new Dictionary<string, string> { ["##codigo##"] = "L-2", ["transaction_id"] = "102" }),
            };
            // The attachment name keeps its ñ, space and ampersand. The ten bytes of "hola mundo"
            // become the reported size.
            var attachments = new Dictionary<string, Stream> { ["Informe año & notas.txt"] = new MemoryStream(Encoding.UTF8.GetBytes("hola mundo")) };

            await new SchoolMailing().SendTemplateAsync("bienvenida", From, to, attachments, new[] { new MailAddress("copia@example.com") });

            var sent = WebApisReceived.Of("sendgrid");
            // One message is recorded per recipient, and only the first carries the copy address.
            Assert.Equal(2, sent.Count);
            Assert.Equal(new[] { "ana@example.com" }, sent[0]["to"].Values<string>());
            Assert.Equal(new[] { "copia@example.com" }, sent[0]["cc"].Values<string>());
            Assert.Empty(sent[1]["cc"]);
            Assert.Equal("Bienvenida a Colegio Central", (string)sent[0]["subject"]);
            // The first recipient's own nombre replaces the general Estudiante, and its codigo
            // fills the code.
            Assert.Equal("<html><body><h1>Colegio Central</h1>\n<p>Hola Ana, tu código es A-1.</p>\n</body></html>\n", Content(sent[0], "text/html"));
            // The second recipient sets no nombre, so the general one fills it. A key written with
            // its ## marks still matches the token.
            Assert.Equal("Hola Estudiante, tu código es L-2.\n", Content(sent[1], "text/plain"));
            // Each recipient's transaction_id becomes a customArgs entry in its own message.
            Assert.Equal(new[] { "101", "102" }, sent.Select(m => (string)m["customArgs"]["transaction_id"]));
            Assert.Equal("pruebas", (string)sent[1]["customArgs"]["origen"]);
            var attachment = sent[1]["attachments"].Single();
            Assert.Equal(("Informe año & notas.txt", "application/octet-stream", 10), ((string)attachment["filename"], (string)attachment["type"], (int)attachment["size"]));
        }

        [Fact]
        public async Task TextMailWithMaster_GoesIntoTheMasterLayout()
        {
            var to = new List<MailAddress> { new MailAddress("ana@example.com"), new MailAddress("luis@example.com") };

            // useMaster wraps the html in the master layout. The plain text gets the institution
            // name and a blank line in front.
            await new SchoolMailing().SendAsync("Pago de ##valor##", "<p>Pago de ##valor##</p>", From, to,
                new Dictionary<string, string> { ["valor"] = "100" }, useMaster: true, plainText: "Pago de ##valor##");

            var sent = WebApisReceived.Of("sendgrid");
            // Each address in the list gets its own message, in list order.
            Assert.Equal(new[] { "ana@example.com", "luis@example.com" }, sent.Select(m => (string)m["to"][0]));
            Assert.All(sent, m =>
            {
                Assert.Equal("Pago de 100", (string)m["subject"]);
                Assert.Equal("<html><body><h1>Colegio Central</h1>\n<p>Pago de 100</p></body></html>\n", Content(m, "text/html"));
                Assert.Equal("Colegio Central\n\nPago de 100", Content(m, "text/plain"));
            });
        }

        [Fact]
        public async Task ManyRecipients_GoInRequestsOfAtMostAThousandWithTheCopiesInTheFirst()
        {
            var to = Enumerable.Range(1, 1001).Select(i => new MailAddress($"alumno{i}@example.com")).ToList();

            await new SchoolMailing().SendAsync("bienvenida", From, to, new Dictionary<string, string>(), copies: new[] { new MailAddress("copia@example.com") });

            var requests = WebApisReceived.Of("sendgrid").GroupBy(m => (string)m["messageId"]).ToList();
            // Requests are told apart by messageId. The first holds 999 messages and the second 2,
            // which fits a limit of 1000 addresses per request: 999 recipients plus the one copy
            // fill the first request, and the remaining 2 of the 1001 go to the second.
            Assert.Equal(new[] { 999, 2 }, requests.Select(r => r.Count()));
            Assert.Equal(1, requests.SelectMany(r => r).Count(m => m["cc"].Any()));
            // The last recipient lands at the end of the second request.
            Assert.Equal("alumno1001@example.com", (string)requests[1].Last()["to"][0]);
        }

        [Fact]
        public async Task MissingSenderNoRecipientsOrRefusedKey_Raise()
        {
            var recipient = new EmailRecipient("ana@example.com", "Ana");
            // SendGridMailSender checks the sender, then the recipients, and throws a plain
            // Exception for each.
            var noSender = await Assert.ThrowsAsync<Exception>(() => new SendGridMailSender().SendAsync(new Email("Aviso", "<p>Aviso</p>", null, recipient)));
            Assert.Equal("No se seleccionó el remitente del correo", noSender.Message);
            var noRecipients = await Assert.ThrowsAsync<Exception>(() => new SendGridMailSender().SendAsync(new Email("Aviso", "<p>Aviso</p>", From)));
            Assert.Equal("No se adicionó ningún destinatario al correo", noRecipients.Message);

            // With a revoked key the service answers Unauthorized, the exception message starts
            // with that word, and nothing is recorded.
            TestSettings.Apply(new Dictionary<string, string> { ["Mailing.ApiKey"] = "clave-revocada" });
            var refused = await Assert.ThrowsAsync<Exception>(() => new SchoolMailing().SendAsync("bienvenida", From, new MailAddress("ana@example.com"), new Dictionary<string, string>()));
            Assert.StartsWith("Unauthorized", refused.Message);
            Assert.Empty(WebApisReceived.Of("sendgrid"));
        }
    }
}
