/*
 * In-memory doubles for the payment library's collaborators. A repository keeps payments, details,
 * pending rows and per-institution settings in dictionaries. A callback records each completed
 * payment in a static list shared across tests. Helpers act as the payer against the local
 * gateways over HTTP. PaymentsManager reads settings through GetConfigurations and writes back
 * through CreateTransaction, CreatePendingTransaction, UpdateTransaction and
 * DeletePendingTransaction. Reads hand out MemberwiseClone copies, so a test sees only what was
 * written back; Gateways.Settle settles a session so a later recheck finds it decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRAROLIO.Core.Payments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DRAROLIO.Core.Tests
{
    /// <summary>
    /// The payment store that the library's caller hands in, kept in memory. Like a database it
    /// hands out copies, so a manager sees the stored state and not its own changes.
    /// </summary>
    public class MemoryPaymentsRepository : BasePaymentsRepository
    {
        // Transaction ids are unique in the whole run, as the stand-in gateways outlive a test.
        static int lastId = 1000;
        /// <summary>
        /// Keyed by "{aplentId}/{processor}"; GetConfigurations builds the same key, so a null
        /// processor name matches only a key ending in "/".
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> configurations = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<int, PaymentInfo> payments = new Dictionary<int, PaymentInfo>();
        readonly Dictionary<int, TransactionDetails> details = new Dictionary<int, TransactionDetails>();
        /// <summary>
        /// Ids with a pending row; GetAllPendingTransactions reads the payments through this set.
        /// </summary>
        readonly HashSet<int> pending = new HashSet<int>();
        /// <summary>
        /// Counts SendEmailSummaryTransaction calls so a test can read how many summaries were
        /// sent.
        /// </summary>
        public int EmailSummaries;

        public void Configure(Guid aplentId, string processor, Dictionary<string, string> values) =>
            configurations[aplentId + "/" + processor] = values;

        public bool IsPending(int transactionId) => pending.Contains(transactionId);

        public int Count => payments.Count;

        /// <summary>Drops a transaction and keeps its pending row, as a half-deleted record would.</summary>
        public void Forget(int transactionId) => details.Remove(transactionId);

        public override int CreateTransaction(PaymentInfo paymentInfo)
        {
            // Interlocked keeps ids distinct on the shared static counter even under parallel
            // tests; the first id handed out is 1001.
            var id = Interlocked.Increment(ref lastId);
            // Only the stored copy gets the id; the caller's PaymentInfo is not changed here and
            // learns the id from the return value.
            payments[id] = Copy(paymentInfo);
            payments[id].TransactionId = id;
            // Each new transaction starts Pendiente, and its details carry the processor and
            // institution.
            details[id] = new TransactionDetails { Id = id, Status = TransactionStatus.Pendiente, ProcessorName = paymentInfo.ProcessorName, AplentId = paymentInfo.AplentId };
            return id;
        }

        public override void CreatePendingTransaction(PaymentInfo paymentInfo)
        {
            // A transaction never created throws KeyNotFoundException here. Only RequestId is
            // copied from the argument; other changes to it are not stored.
            payments[paymentInfo.TransactionId].RequestId = paymentInfo.RequestId;
            pending.Add(paymentInfo.TransactionId);
        }

        public override Dictionary<string, string> GetConfigurations(string aplentId, string processorName = null) =>
            configurations.TryGetValue(aplentId + "/" + processorName, out var values) ? new Dictionary<string, string>(values) : new Dictionary<string, string>();

        public override List<PaymentInfo> GetAllPendingTransactions(string service = null, string pais = null) =>
            pending.Select(id => payments[id]).Where(p => service == null || p.ProcessorName.ToString() == service).Select(Copy).ToList();

        public override Tuple<PaymentInfo, TransactionDetails> GetTransactionDetails(string aplentId, int transactionId) =>
            details.TryGetValue(transactionId, out var d) && payments[transactionId].AplentId == aplentId
                ? Tuple.Create(Copy(payments[transactionId]), Copy(d)) : null;

        public override void SetTransactionRequestId(string aplentId, int transactionId, int requestId) =>
            payments[transactionId].RequestId = requestId;

        public override void UpdateTransaction(PaymentInfo paymentInfo, TransactionDetails details) =>
            this.details[paymentInfo.TransactionId] = Copy(details);

        /// <summary>A retry keeps the pending row and counts the retry.</summary>
        public override void DeletePendingTransaction(string aplentId, int transactionId, bool retry)
        {
            // With retry the row stays pending and Retries grows by one; without it the row leaves
            // the pending set.
            if (retry)
                payments[transactionId].Retries++;
            else
                pending.Remove(transactionId);
        }

        public override void UpdateStatusCallback(PaymentInfo paymentInfo) => payments[paymentInfo.TransactionId].FiredCallback = true;

        public override void SendEmailSummaryTransaction(PaymentInfo paymentInfo, TransactionDetails details) => EmailSummaries++;

        /// <summary>
        /// These members throw NotSupportedException, so any call to them fails the test at once.
        /// </summary>
        public override List<string> GetEnabledProcessors(string aplentId) => throw new NotSupportedException();
        public override List<PaymentInfo> SearchTransactions(DocumentType? documentType, string document, TransactionStatus status, string aplentId, string service = null) => throw new NotSupportedException();
        public override List<Tuple<PaymentInfo, TransactionDetails>> GetTransactionMultipleDetails(string aplentId, string transactionId) => throw new NotSupportedException();
        public override string GetPendingMessage(TransactionDetails paymentInfo) => throw new NotSupportedException();

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached by reflection. The copy is
        /// shallow: nested objects stay shared with the stored value.
        /// </summary>
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static T Copy<T>(T value) => (T)memberwiseClone.Invoke(value, null);
    }

    /// <summary>The module's callback: records each completed payment.</summary>
    public class PaymentCallback : IPaymentCallback
    {
        /// <summary>
        /// Static because a payment is given only the callback's type. The lock guards the list
        /// against tests running in parallel.
        /// </summary>
        public static readonly List<TransactionDetails> Calls = new List<TransactionDetails>();

        public static int CountFor(int transactionId)
        {
            lock (Calls) return Calls.Count(c => c.Id == transactionId);
        }

        public Task OnPaymentCompleted(PaymentInfo paymentInfo, TransactionDetails details)
        {
            lock (Calls) Calls.Add(details);
            // Recording is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }
    }

    /// <summary>Calls on the stand-in gateways that only a test makes: the payer's side.</summary>
    public static class Gateways
    {
        public const string Url = "http://127.0.0.1:5080/";
        /// <summary>
        /// One HttpClient is shared by all payer-side calls.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Applied by the payment tests through TestSettings.Apply. Service URLs point at the local
        /// gateway under Url, and the {transaction_id}, {aplentId} and {transactionId} placeholders
        /// stay as written.
        /// </summary>
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            ["Pagos.UrlRespuesta"] = "http://127.0.0.1/pagos/respuesta/{transaction_id}",
            ["Pagos.UrlServicio"] = Url + "placetopay/",
            ["PagosEcuador.UrlServicio"] = Url + "placetopay/",
            ["PagosIVR.UrlServicio"] = Url + "placetopay/",
            ["PagosP2P.PaymentFormCredit"] = "VISA,MASTERCARD,AMEX",
            ["PagosP2P.PaymentFormDebit"] = "PSE",
            ["PagosP2P.PaymentFormCash"] = "EFECTY",
            ["PayMe.UrlServicioIntegracion"] = "https://localhost/VPOS2/faces/pages/startPayme.xhtml",
            ["PayMe.UrlServicioProduccion"] = "https://localhost/VPOS2/faces/pages/startPayme.xhtml",
            ["GreenPay.UrlCallback"] = "http://127.0.0.1/pagos/greenpay/{aplentId}/{transactionId}",
            ["GreenPay.UrlBase"] = Url + "greenpay/",
            ["GreenPay.UrlRedirectForm"] = Url + "greenpay/form/",
        };

        /// <summary>The payer's attempt: status approved, rejected or failed.</summary>
        public static JToken Settle(string path, string status, string franchise = "VISA", string bin = "411111", string authorization = "A12345")
        {
            // Posts the outcome as JSON to a path such as "placetopay/_settle/{requestId}".
            // Blocking on .Result keeps the test synchronous, and a non-success status throws
            // HttpRequestException. An empty body gives null; otherwise the parsed reply is
            // returned, from which the IVR test reads internalReference.
            var body = JsonConvert.SerializeObject(new { status, franchise, bin, authorization });
            var response = http.PostAsync(Url + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
            var text = response.Content.ReadAsStringAsync().Result;
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>The payer's browser posting a payment form.</summary>
        public static HttpResponseMessage PostForm(string url, Dictionary<string, string> fields) =>
            http.PostAsync(url, new FormUrlEncodedContent(fields)).Result;
    }
}
