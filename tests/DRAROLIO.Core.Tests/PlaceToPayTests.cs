/*
 * Drives PaymentsManager end to end against the local gateway, using the in-memory repository.
 * Each test builds a manager for a fresh institution id, creates a payment, opens a session,
 * settles it from the payer's side and rechecks it. A recheck holds a Redis lock on
 * "P2P_{aplentId}_{transactionId}". While the lock is held, a second recheck returns the stored
 * details; Unlock deletes the key so the gateway is asked again. The order open, settle, unlock,
 * recheck therefore matters. What the manager sent to the gateway is read back from
 * WebApisReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using DRAROLIO.Core.Cache;
using DRAROLIO.Core.Payments;
using Hangfire.Server;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    /// <summary>PaymentsManager against the PlaceToPay stand-in (test.sh starts it).</summary>
    public class PlaceToPayTests
    {
        public PlaceToPayTests()
        {
            // xUnit builds a new instance for each test, so the settings are applied before every
            // test.
            TestSettings.Apply(Gateways.Settings);
        }

        /// <summary>
        /// pais becomes the stored "pais" setting, which the tests use to change document-type
        /// mapping and the cash payment method.
        /// </summary>
        static PaymentsManager NewManager(MemoryPaymentsRepository repo, string pais = "CO")
        {
            // A new Guid per manager keeps each institution's settings apart in the shared
            // repository.
            var aplentId = Guid.NewGuid();
            repo.Configure(aplentId, "P2P", new Dictionary<string, string>
            {
                ["login"] = "colegio_p2p", ["tran_key"] = "p2p-secreto", ["pais"] = pais, ["razon_social"] = "Colegio Andino",
                ["nit"] = "900123456", ["email"] = "pagos@colegio.test", ["telefono"] = "6015550000",
                ["nombre_aplicacion"] = "Pagos", ["pruebas"] = "false"
            });
            return new PaymentsManager(repo, aplentId, "");
        }

        static PaymentInfo NewPayment(PaymentsManager manager) =>
            manager.InitPayment("Matrícula", 350000m, 0m, DocumentType.CC, "1020304050", "Ana", "Ruiz", "ana@correo.test", typeof(PaymentCallback));

        /// <summary>A payment sent to the gateway: a pending session.</summary>
        static PaymentInfo Opened(PaymentsManager manager)
        {
            var payment = NewPayment(manager);
            // redirectUrl: true returns the session URL, and the call stores the pending row with
            // the gateway's RequestId.
            manager.RedirectToPaymentGateway(payment, "http://127.0.0.1/volver", redirectUrl: true);
            return payment;
        }

        /// <summary>
        /// Single throws unless exactly one pending row has this id, so it also asserts that the
        /// row exists.
        /// </summary>
        static PaymentInfo Pending(MemoryPaymentsRepository repo, int transactionId) =>
            repo.GetAllPendingTransactions(Providers.P2P.ToString()).Single(p => p.TransactionId == transactionId);

        /// <summary>
        /// Deletes the recheck lock key so the next recheck queries the gateway again.
        /// </summary>
        static void Unlock(PaymentInfo payment) => RedisCacheManager.Invalidate($"P2P_{payment.AplentId}_{payment.TransactionId}");

        /// <summary>
        /// Takes the last request the gateway received whose reference is this transaction id as
        /// text.
        /// </summary>
        static string SentPaymentMethod(PaymentInfo payment) =>
            (string)WebApisReceived.Of("placetopay").Last(r => (string)r["payment"]["reference"] == payment.TransactionId.ToString())["paymentMethod"];

        [Fact]
        public void InitPayment_RefusesAnInvalidPaymentBeforeStoringIt()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            // Each call must throw UserException: empty description, zero or negative total, null
            // email, and an email without "@".
            void Refused(string description, decimal total, string email) => Assert.Throws<UserException>(() =>
                manager.InitPayment(description, total, 0m, DocumentType.CC, "1020304050", "Ana", "Ruiz", email));

            Refused("", 350000m, "ana@correo.test");
            Refused("Matrícula", 0m, "ana@correo.test");
            Refused("Matrícula", -1m, "ana@correo.test");
            Refused("Matrícula", 350000m, null);
            Refused("Matrícula", 350000m, "ana.correo.test");
            // None of the refused calls stored a transaction.
            Assert.Equal(0, repo.Count);
        }

        [Fact]
        public void InitPayment_MapsTheDocumentTypeByTheInstitutionsCountry()
        {
            var repo = new MemoryPaymentsRepository();
            var colombia = NewManager(repo, "co");
            var ecuador = NewManager(repo, "ec");

            // The country setting matches in any case: "co" and "ec" pick their tables. Ecuador
            // has no code "13", so it falls back to PPN.
            Assert.Equal(DocumentType.NIT, colombia.InitPayment("Matrícula", 1m, 0m, "13", "900", "Ana", "Ruiz", "ana@correo.test").PayerDocumentType);
            Assert.Equal(DocumentType.CI, ecuador.InitPayment("Matrícula", 1m, 0m, "EC01", "170", "Ana", "Ruiz", "ana@correo.test").PayerDocumentType);
            Assert.Equal(DocumentType.PPN, ecuador.InitPayment("Matrícula", 1m, 0m, "13", "170", "Ana", "Ruiz", "ana@correo.test").PayerDocumentType);
        }

        [Fact]
        public void RedirectToPaymentGateway_OpensASessionAndStoresThePendingRow()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = NewPayment(manager);

            var url = manager.RedirectToPaymentGateway(payment, "http://127.0.0.1/volver?curso=5&pago=1", redirectUrl: true);

            // The session URL is the gateway base plus spa/session/ and the RequestId.
            Assert.Equal($"{Gateways.Url}placetopay/spa/session/{payment.RequestId}", url);
            Assert.Equal(payment.RequestId, Pending(repo, payment.TransactionId).RequestId);
            // Without efectivo, the credit and debit lists are joined with a comma.
            Assert.Equal("VISA,MASTERCARD,AMEX,PSE", SentPaymentMethod(payment));
            // The return URL travels whole as one parameter of the response URL.
            var back = HttpUtility.ParseQueryString(new Uri((string)WebApisReceived.Of("placetopay").Last()["returnUrl"]).Query);
            // The caller's URL arrives whole in returnUrl; its own pago=1 must not appear as a
            // separate parameter of the response URL.
            Assert.Equal(("http://127.0.0.1/volver?curso=5&pago=1", null), (back["returnUrl"], back["pago"]));

            var cash = NewPayment(manager);
            manager.RedirectToPaymentGateway(cash, "http://127.0.0.1/volver", efectivo: true, redirectUrl: true);
            Assert.Equal("EFECTY", SentPaymentMethod(cash));

            var ecuador = NewManager(repo, "EC");
            var ecuadorPayment = NewPayment(ecuador);
            ecuador.RedirectToPaymentGateway(ecuadorPayment, "http://127.0.0.1/volver", efectivo: true, redirectUrl: true);
            // With efectivo for Ecuador, the payment method sent is empty.
            Assert.Equal("", SentPaymentMethod(ecuadorPayment));
        }

        [Fact]
        public void RecheckTransaction_StaysPendingUntilSettledThenApprovesAndCallsBackOnce()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = Opened(manager);

            // Before settling, the session is still open, so the result is Pendiente and the row
            // stays pending.
            Assert.Equal(TransactionStatus.Pendiente, manager.RecheckTransaction(Pending(repo, payment.TransactionId)).Status);
            Assert.True(repo.IsPending(payment.TransactionId));

            Gateways.Settle($"placetopay/_settle/{payment.RequestId}", "approved");
            // The first recheck's Redis lock is still held: the stored details come back.
            Assert.Equal(TransactionStatus.Pendiente, manager.RecheckTransaction(Pending(repo, payment.TransactionId)).Status);

            Unlock(payment);
            // After unlocking, the recheck sees approved. The details take the VISA franchise,
            // authorization and CreditCard form, the row leaves the pending set and the callback
            // fires.
            manager.RecheckTransaction(Pending(repo, payment.TransactionId));
            var details = manager.GetTransactionDetails(payment);
            Assert.Equal(TransactionStatus.Aprobada, details.Status);
            Assert.Equal("VISA", details.Franchise);
            Assert.Equal("A12345", details.Authorization);
            Assert.Equal(PaymentForm.CreditCard, details.PaymentForm);
            Assert.False(repo.IsPending(payment.TransactionId));
            Assert.Equal(1, PaymentCallback.CountFor(payment.TransactionId));

            // A further recheck of the approved payment leaves the callback count at one.
            Unlock(payment);
            manager.RecheckTransaction(payment);
            Assert.Equal(1, PaymentCallback.CountFor(payment.TransactionId));
        }

        [Fact]
        public void RecheckTransaction_HoldsBackAFailedQueryOnceThenWritesIt()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = NewPayment(manager);
            payment.RequestId = 1; // a session the gateway does not know
            repo.CreatePendingTransaction(payment);

            // The first failed query returns Fallida but stores nothing: the details stay
            // Pendiente and the row stays pending.
            Assert.Equal(TransactionStatus.Fallida, manager.RecheckTransaction(Pending(repo, payment.TransactionId)).Status);
            Assert.Equal(TransactionStatus.Pendiente, manager.GetTransactionDetails(payment).Status);
            Assert.True(repo.IsPending(payment.TransactionId));

            Unlock(payment);
            // The second failed query, after unlocking, is written: Fallida, row removed, callback
            // called once.
            manager.RecheckTransaction(Pending(repo, payment.TransactionId));
            Assert.Equal(TransactionStatus.Fallida, manager.GetTransactionDetails(payment).Status);
            Assert.False(repo.IsPending(payment.TransactionId));
            Assert.Equal(1, PaymentCallback.CountFor(payment.TransactionId));
        }

        [Fact]
        public void CheckPendingTransactions_WritesItsLinesAndRethrowsTheFirstFailureAfterTheOthers()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var broken = Opened(manager);
            // With its details gone, rechecking this row throws NullReferenceException.
            repo.Forget(broken.TransactionId);
            var approved = Opened(manager);
            Gateways.Settle($"placetopay/_settle/{approved.RequestId}", "approved");
            var output = new StringWriter();

            // The job goes on past the broken row and approves the other. It writes its lines to
            // the PerformContext output and only then throws the first failure.
            Assert.Throws<NullReferenceException>(() => PaymentsManager.CheckPendingTransactions(repo, new PerformContext(output)));

            Assert.Equal(TransactionStatus.Aprobada, manager.GetTransactionDetails(approved).Status);
            var lines = output.ToString();
            // Both pending rows count for the Colombian institution; the error line carries
            // "[Red]" and the broken transaction id.
            Assert.Contains("Revisando 2 transacciones pendientes Colombia", lines);
            Assert.Contains("Institucion: Colegio Andino", lines);
            Assert.Contains($"[Red] Error: {broken.TransactionId} - ", lines);
            Assert.Contains($"Resultado: {approved.TransactionId} - Aprobada", lines);
        }

        [Fact]
        public void QueryRequestIVR_AnswersTheAttemptByItsInternalReference()
        {
            var manager = NewManager(new MemoryPaymentsRepository());
            var payment = Opened(manager);
            var attempt = Gateways.Settle($"placetopay/_settle/{payment.RequestId}", "approved", franchise: "MASTERCARD");

            // The IVR query uses the attempt's internalReference from the gateway's reply, not the
            // RequestId.
            var ivr = manager.QueryRequestIVR((int)attempt["internalReference"]);

            Assert.Equal("APPROVED", ivr.status.Status);
            Assert.Equal("MASTERCARD", ivr.franchise);
            Assert.Equal("A12345", ivr.authorization);
            // The reference is the transaction id that was sent when the session was opened.
            Assert.Equal(payment.TransactionId.ToString(), ivr.reference);
        }
    }
}
