/*
 * Tests GreenPayPaymentsManager against the gateway at Gateways.Url and an in-memory payments
 * repository. Each test registers an institution's GreenPay configuration under a new id, opens a
 * payment with InitPayment, and sends it with RedirectToPaymentGateway to create a pending order.
 * Some tests then settle that order through the gateway's settle path before asking
 * RecheckTransaction or GetTransactionDetails for the status. Requests the gateway received are
 * read back from WebApisReceived, and PaymentCallback counts callbacks per transaction. The last
 * test drives the static CheckPendingTransactions job with a Hangfire PerformContext that writes
 * into a StringWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAROLIO.Core.Payments;
using Hangfire.Server;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    /// <summary>GreenPayPaymentsManager against the GreenPay stand-in (test.sh starts it).</summary>
    public class GreenPayTests
    {
        public GreenPayTests()
        {
            // The gateway settings are applied before any manager is built, because every test
            // constructs its own managers.
            TestSettings.Apply(Gateways.Settings);
        }

        static Guid Institution(MemoryPaymentsRepository repo)
        {
            var aplentId = Guid.NewGuid();
            // This configures terminals for CRC and GTQ, and pruebas is false.
            repo.Configure(aplentId, "GreenPay", new Dictionary<string, string>
            {
                ["secret"] = "gp-secreto", ["merchant_id"] = "comercio_cr", ["terminal_crc"] = "T-CRC-01", ["terminal_usd"] = "",
                ["terminal_gtq"] = "T-GTQ-01", ["razon_social"] = "Colegio Tico", ["nit"] = "3101123456",
                ["email"] = "pagos@colegio.test", ["telefono"] = "25550000", ["nombre_aplicacion"] = "Pagos", ["pruebas"] = "false"
            });
            return aplentId;
        }

        static GreenPayPaymentsManager NewManager(MemoryPaymentsRepository repo) => new GreenPayPaymentsManager(repo, Institution(repo), "");

        /// <summary>
        /// Opens a payment of 25000 CRC by default. PaymentCallback is named as the type to run
        /// once the payment settles.
        /// </summary>
        static PaymentInfo NewPayment(GreenPayPaymentsManager manager, decimal total = 25000m, string currency = "CRC") =>
            manager.InitPayment("Matrícula", total, "1-1111-1111", "Ana Mora", "ana@correo.test", "CR", "San José", typeof(PaymentCallback), currency);

        /// <summary>A payment sent to the gateway: a pending order.</summary>
        static PaymentInfo Opened(GreenPayPaymentsManager manager)
        {
            var payment = NewPayment(manager);
            // A single item priced 25000 matches the payment total. With redirectUrl true the
            // method returns the gateway form url, as the next test checks.
            manager.RedirectToPaymentGateway(payment, new List<object> { new { description = "Matrícula", skuId = "MAT", quantity = 1, price = 25000 } }, redirectUrl: true);
            return payment;
        }

        [Fact]
        public void InitPayment_RefusesAnUnknownCurrencyAMissingTerminalAndLessThanOne()
        {
            var repo = new MemoryPaymentsRepository();
            var aplentId = Institution(repo);
            // Each refused case builds a manager for that currency and expects a UserException
            // whose message contains the given fragment.
            void Refused(string currency, decimal total, string message) => Assert.Contains(message, Assert.Throws<UserException>(() =>
                NewPayment(new GreenPayPaymentsManager(repo, aplentId, "", currency), total, currency)).Message);

            // EUR is not accepted and "US" is not a full code, so both fail the currency check.
            // USD passes that check but has no terminal configured. CRC with a total of 0.5 falls
            // under the minimum of 1.
            Refused("EUR", 25000m, "moneda no es valido");
            Refused("US", 25000m, "moneda no es valido");
            Refused("USD", 50m, "configuración para la moneda");
            Refused("CRC", 0.5m, "mínimo 1");
            // None of the refused payments leaves a row in the repository.
            Assert.Equal(0, repo.Count);
        }

        [Fact]
        public void RedirectToPaymentGateway_ReturnsTheFormOfTheOrdersSessionAndStoresThePendingRow()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = NewPayment(manager);

            var url = manager.RedirectToPaymentGateway(payment, new List<object>(), redirectUrl: true);

            // The doubled braces keep {32} as a regex count, so the url must end in a 32-character
            // lowercase hex session id on the form path.
            Assert.Matches($"^{Gateways.Url}greenpay/form/[0-9a-f]{{32}}$", url);
            Assert.True(repo.IsPending(payment.TransactionId));
            // The last order carrying this payment's reference shows the terminal and callback the
            // manager sent. A CRC payment uses T-CRC-01.
            var order = WebApisReceived.Of("greenpay").Last(r => (string)r["orderReference"] == payment.TransactionId.ToString());
            Assert.Equal("T-CRC-01", (string)order["terminal"]);
            // The callback url joins the institution id and the transaction id under
            // pagos/greenpay.
            Assert.Equal($"http://127.0.0.1/pagos/greenpay/{payment.AplentId}/{payment.TransactionId}", (string)order["callback"]);
        }

        [Fact]
        public void RecheckTransaction_StaysPendingUntilSettledThenApprovesWithTheFranchiseOfTheCardBin()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = Opened(manager);

            // Before settlement, a recheck reports Pendiente and leaves the row pending.
            Assert.Equal(TransactionStatus.Pendiente, manager.RecheckTransaction(payment).Status);
            Assert.True(repo.IsPending(payment.TransactionId));

            // Settling with bin 550000 approves the order. Its first two digits, 55, fall in the
            // 51 to 55 range that GetCardFranchise reads as Mastercard.
            Gateways.Settle($"greenpay/_settle/comercio_cr/{payment.TransactionId}", "approved", bin: "550000");
            manager.RecheckTransaction(payment);

            var details = manager.GetTransactionDetails(payment);
            Assert.Equal(TransactionStatus.Aprobada, details.Status);
            Assert.Equal("Mastercard", details.Franchise);
            Assert.Equal(PaymentForm.CreditCard, details.PaymentForm);
            Assert.Equal("A12345", details.Authorization);
            Assert.False(repo.IsPending(payment.TransactionId));
            // Approval runs PaymentCallback exactly once and clears the pending row.
            Assert.Equal(1, PaymentCallback.CountFor(payment.TransactionId));
        }

        [Fact]
        public void RecheckTransaction_WithCancelTellsThatThePayerCancelled()
        {
            var manager = NewManager(new MemoryPaymentsRepository());
            var payment = Opened(manager);
            Gateways.Settle($"greenpay/_settle/comercio_cr/{payment.TransactionId}", "failed");

            // With cancel true, a failed status carries the text saying the payer cancelled.
            var details = manager.RecheckTransaction(payment, cancel: true);

            Assert.Equal(TransactionStatus.Fallida, details.Status);
            Assert.Equal("Transaction FAIL, la transacción ha sido cancelada por el usuario.", details.StatusText);
        }

        [Fact]
        public void GetCardFranchise_ReadsTheLeadingDigitsOfTheBin()
        {
            var manager = NewManager(new MemoryPaymentsRepository());

            // A leading 4 gives VISA, 51 to 55 give Mastercard (so 560000 gives null), and 34 or
            // 37 give American Express. 601100 and null give null.
            Assert.Equal("VISA", manager.GetCardFranchise("411111"));
            Assert.Equal("Mastercard", manager.GetCardFranchise("510000"));
            Assert.Equal("Mastercard", manager.GetCardFranchise("559999"));
            Assert.Null(manager.GetCardFranchise("560000"));
            Assert.Equal("American Express", manager.GetCardFranchise("341111"));
            Assert.Equal("American Express", manager.GetCardFranchise("371111"));
            Assert.Null(manager.GetCardFranchise("601100"));
            Assert.Null(manager.GetCardFranchise(null));
        }

        [Fact]
        public void CheckPendingTransactions_WritesItsLinesAndRethrowsTheFirstFailureAfterTheOthers()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var broken = Opened(manager);
            // After Forget, the job throws NullReferenceException on this transaction. It still
            // approves the second transaction, and the asserts below show the exception is
            // rethrown afterwards.
            repo.Forget(broken.TransactionId);
            var approved = Opened(manager);
            Gateways.Settle($"greenpay/_settle/comercio_cr/{approved.TransactionId}", "approved");
            var output = new StringWriter();

            // The job reads the pending rows itself and writes progress lines through the context.
            // The failing transaction's line carries a [Red] marker.
            Assert.Throws<NullReferenceException>(() => GreenPayPaymentsManager.CheckPendingTransactions(repo, new PerformContext(output)));

            Assert.Equal(TransactionStatus.Aprobada, manager.GetTransactionDetails(approved).Status);
            var lines = output.ToString();
            Assert.Contains("Revisando 2 transacciones pendientes", lines);
            Assert.Contains("Institucion: Colegio Tico", lines);
            Assert.Contains($"Transacción: {broken.TransactionId}", lines);
            Assert.Contains("[Red] ", lines);
        }
    }
}
