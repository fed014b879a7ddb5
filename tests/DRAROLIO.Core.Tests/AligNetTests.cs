using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using DRAROLIO.Core.Payments;
using DRAROLIO.Core.Payments.Peru;
using Hangfire.Server;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    /// <summary>AligNetPaymentsManager against the AligNet stand-in on https://localhost (test.sh starts it).</summary>
    public class AligNetTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the gateway test settings are applied
        /// again before each one.
        /// </summary>
        public AligNetTests()
        {
            TestSettings.Apply(Gateways.Settings);
        }

        /// <summary>
        /// Each call adds a fresh institution id. The prefix "7" and site id "8765" here reappear
        /// in the settle path and the operation numbers the tests build. The status and
        /// signatureKey parameters let a test create an institution that the pending-check job
        /// skips, or one whose queries fail.
        /// </summary>
        static Guid Institution(MemoryPaymentsRepository repo, string status = "Integracion", string signatureKey = "firma-comercio")
        {
            var aplentId = Guid.NewGuid();
            repo.Configure(aplentId, "AligNet", new Dictionary<string, string>
            {
                ["prefix"] = "7", ["signature_key"] = signatureKey, ["customer_site_id"] = "8765", ["acquired_id"] = "144",
                ["razon_social"] = "Colegio Inca", ["nit"] = "20123456789", ["email"] = "pagos@colegio.test",
                ["telefono"] = "015550000", ["nombre_aplicacion"] = "Pagos", ["status"] = status
            });
            return aplentId;
        }

        static AligNetPaymentsManager NewManager(MemoryPaymentsRepository repo) => new AligNetPaymentsManager(repo, Institution(repo), "");

        /// <summary>
        /// An amount of 120.50 is sent as "12050", the amount with its two decimals and no
        /// separator, as the next test asserts.
        /// </summary>
        static PaymentInfo NewPayment(AligNetPaymentsManager manager) =>
            manager.InitPayment("Pensión", 120.50m, 0m, DocumentType.DNI, "44556677", "Luis", "Paz", "luis@correo.test", typeof(PaymentCallback));

        /// <summary>The payer's browser posting the payment form, its operation number carrying the given prefix.</summary>
        static HttpStatusCode Open(AligNetPaymentsManager manager, RequestInfoObj request, string prefix)
        {
            // With a null prefix the concatenation below adds nothing, so the bare operation
            // number is posted.
            request.prefix = prefix;
            return Gateways.PostForm(manager.EndPointUrl, new Dictionary<string, string>
            {
                ["acquirerId"] = request.acquirerId, ["idCommerce"] = request.idCommerce,
                ["purchaseOperationNumber"] = request.prefix + request.purchaseOperationNumber,
                ["purchaseAmount"] = request.purchaseAmount, ["purchaseCurrencyCode"] = request.purchaseCurrencyCode.ToString(),
                ["purchaseVerification"] = request.purchaseVerification, ["reserved1"] = request.reserved1
            }).StatusCode;
        }

        /// <summary>
        /// The path joins the site id 8765 with the full operation number, prefix included.
        /// </summary>
        static void Settle(string operationNumber, string status) =>
            Gateways.Settle($"alignet/_settle/8765/{operationNumber}", status);

        [Fact]
        public void InitPayment_StoresAPendingPaymentWithLimaAsAddressAndCity()
        {
            var repo = new MemoryPaymentsRepository();
            var payment = NewPayment(NewManager(repo));

            Assert.Equal("Lima", payment.PayerAdress);
            Assert.Equal("Lima", payment.PayerCity);
            Assert.Equal("PEN", payment.Currency);
            Assert.True(repo.IsPending(payment.TransactionId));
        }

        [Fact]
        public void GenerateRequestInfo_SignsThePurchaseAndSplitsTheReturnUrl()
        {
            var manager = NewManager(new MemoryPaymentsRepository());
            var payment = NewPayment(manager);
            var returnUrl = "http://127.0.0.1/pagos/peru/respuesta?transaccion=" + payment.TransactionId + "&aplentId=" + payment.AplentId + "&volver=/alumnos/pagos";

            // The return URL comes back split across reserved2 to reserved5. The first and third
            // parts hold 40 characters each, and the four parts joined give the URL back
            // unchanged.
            var request = manager.GenerateRequestInfo(payment, returnUrl);

            Assert.Equal("12050", request.purchaseAmount);
            Assert.Equal(payment.AplentId, request.reserved1);
            Assert.Equal(40, request.reserved2.Length);
            Assert.Equal(40, request.reserved4.Length);
            Assert.Equal(returnUrl, request.reserved2 + request.reserved3 + request.reserved4 + request.reserved5);
            Assert.Equal(HttpStatusCode.OK, Open(manager, request, null));
        }

        [Fact]
        public void RecheckTransaction_StaysPendingUntilSettledThenApproves()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var payment = NewPayment(manager);
            var request = manager.GenerateRequestInfo(payment, "http://127.0.0.1/volver");
            // The operation is posted with the manager's own prefix, which the settle path below
            // spells out as "7".
            Open(manager, request, manager.prefixNumber);

            // Before settlement the recheck reports Pendiente and leaves the payment in the
            // pending list.
            Assert.Equal(TransactionStatus.Pendiente, manager.RecheckTransaction(payment).Status);
            Assert.True(repo.IsPending(payment.TransactionId));

            Settle("7" + request.purchaseOperationNumber, "approved");
            manager.RecheckTransaction(payment);

            var details = manager.GetTransactionDetails(payment);
            Assert.Equal(TransactionStatus.Aprobada, details.Status);
            Assert.Equal("VISA", details.Franchise);
            Assert.Equal("A12345", details.Authorization);
            Assert.False(repo.IsPending(payment.TransactionId));
            // Settling must fire the payment callback exactly once for this transaction.
            Assert.Equal(1, PaymentCallback.CountFor(payment.TransactionId));
        }

        [Fact]
        public void RecheckTransaction_RetriesAnUnregisteredOrderOnceWithThePrefixDoubled()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var doubled = NewPayment(manager);
            var request = manager.GenerateRequestInfo(doubled, "http://127.0.0.1/volver");
            // The operation is registered under "77", the configured prefix written twice. The
            // first query, made with a single "7", therefore finds nothing. The test expects the
            // retry with the doubled prefix to find the approved operation.
            Open(manager, request, "77");
            Settle("77" + request.purchaseOperationNumber, "approved");
            // This payment is never posted, so neither query finds it and the test expects
            // Fallida.
            var neverOpened = NewPayment(manager);

            Assert.Equal(TransactionStatus.Aprobada, manager.RecheckTransaction(doubled).Status);
            Assert.Equal(TransactionStatus.Fallida, manager.RecheckTransaction(neverOpened).Status);
        }

        [Fact]
        public void CheckPendingTransactions_SkipsAnInstitutionWithAnUnknownStatusAndRethrowsTheFirstFailure()
        {
            var repo = new MemoryPaymentsRepository();
            var manager = NewManager(repo);
            var approved = NewPayment(manager);
            var request = manager.GenerateRequestInfo(approved, "http://127.0.0.1/volver");
            Open(manager, request, manager.prefixNumber);
            Settle("7" + request.purchaseOperationNumber, "approved");
            // This pending payment is written straight into the repository for an institution
            // whose status is Suspendido. The job should log the wrong status and leave the
            // payment pending.
            var suspended = new PaymentInfo { AplentId = Institution(repo, status: "Suspendido").ToString(), ProcessorName = Providers.AligNet };
            suspended.TransactionId = repo.CreateTransaction(suspended);
            repo.CreatePendingTransaction(suspended);
            // A third institution signs with a different key, so the job's query for this payment
            // fails with a WebException.
            var wrongKey = NewPayment(new AligNetPaymentsManager(repo, Institution(repo, signatureKey: "otra-firma"), ""));
            var output = new StringWriter();

            // The job logs to output and rethrows the first failure. The asserts below show it
            // still handled the other payments: the approved one is settled, and all three pending
            // payments were counted.
            Assert.Throws<WebException>(() => AligNetPaymentsManager.CheckPendingTransactions(repo, new PerformContext(output)));

            Assert.Equal(TransactionStatus.Aprobada, manager.GetTransactionDetails(approved).Status);
            Assert.True(repo.IsPending(suspended.TransactionId));
            Assert.True(repo.IsPending(wrongKey.TransactionId));
            var lines = output.ToString();
            Assert.Contains("Revisando 3 transacciones pendientes", lines);
            Assert.Contains("[Red] Estado del comercio incorrecto", lines);
            Assert.Contains($"Transacción: {wrongKey.TransactionId}", lines);
        }
    }
}
