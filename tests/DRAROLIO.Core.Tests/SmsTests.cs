using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAROLIO.Core.SMS;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class SmsTests
    {
        private readonly SMSSender sender;

        public SmsTests()
        {
            TestSettings.Apply();
            // Without this clearing, messages left by an earlier test would shift the expected
            // sequences.
            foreach (var gateway in new[] { "inalambria", "masivian", "altiria", "gamanet", "elibom" })
                WebApisReceived.Clear(gateway);
            sender = new SMSSender();
        }

        /// <summary>
        /// A new list on each call, so no test can change another test's recipients.
        /// </summary>
        private static List<SMSRecipient> Recipients() => new List<SMSRecipient>
        {
            new SMSRecipient("573001110001", "Ana", 11, 7, "app", new Dictionary<string, string> { ["##Nombre##"] = "Ana", ["##Valor##"] = "100" }),
            new SMSRecipient("573001110002", "Luis", 12, 7, "app", new Dictionary<string, string> { ["##Nombre##"] = "Luis", ["##Valor##"] = "250" }),
        };

        /// <summary>
        /// Reads the gateway's whole received log, in arrival order, and keeps only the phone and
        /// text fields.
        /// </summary>
        private static (string, string)[] Sent(string gateway) =>
            WebApisReceived.Of(gateway).Select(m => ((string)m["phone"], (string)m["text"])).ToArray();

        private static readonly (string, string)[] EachWithOwnTokens =
        {
            ("573001110001", "Hola Ana, debe 100"),
            ("573001110002", "Hola Luis, debe 250"),
        };

        [Fact]
        public async Task Send_FillsEachRecipientsTokens()
        {
            var result = await sender.Send(Recipients(), "Hola ##Nombre##, debe ##Valor##");

            Assert.Equal("true", result.Success);
            // Each phone gets its own text: Ana's 100 and Luis's 250 are not mixed up.
            Assert.Equal(EachWithOwnTokens, Sent("inalambria"));

            // Quotes and backslashes in a value stay part of it.
            var quoted = new SMSRecipient("573001110003", "Eva", 13, 7, "app", new Dictionary<string, string> { ["##Nombre##"] = "Eva \"la 2\\3\"" });
            Assert.Equal("true", (await sender.Send(new List<SMSRecipient> { quoted }, "Hola ##Nombre##")).Success);
            Assert.Equal(("573001110003", "Hola Eva \"la 2\\3\""), Sent("inalambria").Last());
        }

        [Fact]
        public async Task SendToPhones_ThenValidarEstados()
        {
            var result = await sender.Send(new List<string> { "573001110001", "573001110002" }, "Aviso");
            await sender.Send("573001110003", "Aviso");

            // The two-phone send and the single-phone send both go through the same gateway, in
            // call order.
            Assert.Equal(new[] { "573001110001", "573001110002", "573001110003" }, Sent("inalambria").Select(s => s.Item1));
            // Only the transaction of the first send is queried, so the third phone, sent
            // separately, must not appear in the states.
            var states = await sender.ValidarEstados(result.TransactionNumber);
            Assert.Equal(new[] { "573001110001", "573001110002" }, states.Select(s => s.PhoneNumber));
        }

        [Fact]
        public async Task SendBatch_SendsBlocksOf250()
        {
            // D7 pads the index to seven digits, so i = 1 gives 573000000001 and i = 501 gives
            // 573000000501.
            var recipients = Enumerable.Range(1, 501).Select(i => new SMSRecipient($"57300{i:D7}", "", i, 7, "app",
                new Dictionary<string, string> { ["##Valor##"] = i.ToString() })).ToList();

            var result = await sender.SendBatch(recipients, "Debe ##Valor##");

            var blocks = WebApisReceived.Of("inalambria").GroupBy(m => (string)m["id"]).ToList();
            // 501 recipients split into blocks of 250, 250 and 1. The blocks arrive with ids
            // ending 3, 2 and 1, built from the 7 and "app" that each recipient was given.
            Assert.Equal(new[] { ("7-app-3", 250), ("7-app-2", 250), ("7-app-1", 1) }, blocks.Select(b => (b.Key, b.Count())));
            Assert.Equal(("573000000501", "Debe 501"), Sent("inalambria").Last());
            // The result carries the id of the last block sent.
            Assert.Equal("7-app-1", result.TransactionNumber);

            // An empty list is refused with a UserException rather than sending nothing.
            await Assert.ThrowsAsync<UserException>(() => sender.SendBatch(new List<SMSRecipient>(), "Debe ##Valor##"));
        }

        [Fact]
        public async Task SendMasivian_ToPhonesAndToRecipients()
        {
            await sender.SendMasivian(new List<string> { "573001110003" }, "Aviso & pago");
            await sender.SendMasivian(Recipients(), "Hola ##Nombre##, debe ##Valor##");
            await sender.SendMasivian(Recipients()[0], "Adiós ##Nombre##");

            // All three overloads reach Masivian in call order, and the ampersand arrives
            // unchanged.
            Assert.Equal(new[] { ("573001110003", "Aviso & pago") }.Concat(EachWithOwnTokens).Append(("573001110001", "Adiós Ana")), Sent("masivian"));
            // Masivian sends must not also go through the Inalambria gateway.
            Assert.Empty(Sent("inalambria"));
        }

        [Fact]
        public void SendElibom_SendsToEveryPhone()
        {
            sender.SendElibom(new List<string> { "573001110001", "573001110002" }, "Aviso");

            Assert.Equal(new[] { ("573001110001", "Aviso"), ("573001110002", "Aviso") }, Sent("elibom"));
        }

        [Fact]
        public void SendAltiria_AndItsCredit()
        {
            sender.SendAltiria(new List<string> { "573001110001", "573001110002" }, "Aviso");
            var credit = sender.getCreditAvailableAltiria();

            // Entries with no phone are left out, so that only the two sends are compared.
            Assert.Equal(new[] { ("573001110001", "Aviso"), ("573001110002", "Aviso") }, Sent("altiria").Where(s => s.Item1 != null));
            // The credit is returned as the gateway's raw text, which should begin "OK credit(0):"
            // followed by digits.
            Assert.Matches(@"^OK credit\(0\):\d+", credit);
        }

        [Fact]
        public async Task SendGamanet_FillsTokensAndKeepsTheTracking()
        {
            var results = await sender.SendGamanet(Recipients(), "Hola ##Nombre##, debe ##Valor##");

            Assert.Equal(EachWithOwnTokens, Sent("gamanet"));
            Assert.All(results, r => Assert.Equal("success", r.message));
            // tra_consecutivoP echoes the third constructor argument of each recipient, 11 and 12.
            Assert.Equal(new int?[] { 11, 12 }, results.Select(r => r.tra_consecutivoP));
            Assert.Equal(WebApisReceived.Of("gamanet").Select(m => (string)m["id"]), results.Select(r => r.uniqueid));
        }
    }
}
