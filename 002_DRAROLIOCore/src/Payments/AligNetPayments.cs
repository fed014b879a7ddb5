/*
 * Runs online payments through an external gateway for one institution (aplentId). The constructor
 * loads that institution's settings and chooses an integration or production endpoint. InitPayment
 * validates a payment and records a transaction plus a pending-detail row. GenerateRequestInfo
 * builds the signed request object the payment form sends. RecheckTransaction queries the gateway
 * through QueryRequest, maps the answer to a TransactionStatus and, unless the call is read-only,
 * stores it through UpdateTransactionInfo. That method drops the pending row and fires the stored
 * callback when a final status differs from the one saved. CheckPendingTransactions is the static
 * Hangfire job that rechecks every pending transaction, grouped by institution.
 */
using Hangfire.Console;
using Hangfire.Server;
using Newtonsoft.Json;
using DRAROLIO.Core.Logging;
using DRAROLIO.Core.Payments.Models;
using DRAROLIO.Core.Payments.Peru;
using DRAROLIO.Core.Payments.Utils;
using DRAROLIO.Core.Security.Encryption;
using DRAROLIO.Core.Web;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace DRAROLIO.Core.Payments
{
    /// <summary>
    /// An instance holds one institution's credentials, read once in the constructor, so
    /// CheckPendingTransactions builds a separate instance for each institution group.
    /// </summary>
    public class AligNetPaymentsManager
	{
        private BasePaymentsRepository repository { get; set; }
        private string uid { get; set; }
        private Guid aplentId { get; set; }
        public string ResponseUrl { get; set; }
        private string customerID { get; set; }
        private string acquiredID { get; set; }
        /// <summary>
        /// Prepended to the zero-padded transaction id to form the operation number that
        /// QueryRequest sends and hashes; RecheckTransaction copies it into the request's prefix.
        /// </summary>
        public string prefixNumber;
        /// <summary>
        /// Secret appended last to the text hashed with SHA-512 for purchaseVerification, both in
        /// QueryRequest and in each RequestInfoObj it is copied into.
        /// </summary>
        private string signatureKey;
        /// <summary>
        /// Scheme and host only, with a trailing slash; QueryRequest appends the REST path to it.
        /// </summary>
        private string URI;
        public string RazonSocial { get; set; }
        public string Nit { get; set; }
        public string EmailContacto { get; set; }
        public string TelefonoContacto { get; set; }
        public string NombreAplicacion { get; set; }
        public string EndPointUrl { get; set; }


        private const int MAX_RETRIES = 1;
        public const int VERSION = 2;
        /// <summary>
        /// Every key read below must exist in the dictionary the repository returns, since a
        /// missing key makes the indexer throw KeyNotFoundException and no manager is built.
        /// </summary>
        public AligNetPaymentsManager(BasePaymentsRepository repository, Guid aplentId, string uid)
		{
			this.repository = repository;
			this.uid = uid;
			this.aplentId = aplentId;

            var dt = GetConfigurations(aplentId.ToString(), "AligNet");
            prefixNumber = dt["prefix"];
			signatureKey = dt["signature_key"];
			customerID = dt["customer_site_id"];
            acquiredID = dt["acquired_id"];
            RazonSocial = dt["razon_social"];
            Nit = dt["nit"];
            EmailContacto = dt["email"];
            TelefonoContacto = dt["telefono"];
            NombreAplicacion = dt["nombre_aplicacion"];

            var status = dt["status"];

            // "Pruebas" and "Integracion" share the integration URL, while any other value, null
            // included, falls to default and throws a UserException.
            switch (status)
			{
				case "Pruebas":
				case "Integracion":
                    EndPointUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue("PayMe", "UrlServicioIntegracion"));
                    break;
				case "Produccion":
                    EndPointUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue("PayMe", "UrlServicioProduccion"));
                    break;
				default:
					throw new UserException("Estado del comercio incorrecto", "0");
			}

            URI = "https://" + new Uri(EndPointUrl).Host + "/";
        }

        /// <summary>
        /// Validation runs before any repository call, so a rejected payment leaves no rows. The
        /// transaction is created first to obtain the id that the pending row needs. Currency
        /// defaults to "PEN".
        /// </summary>
        public PaymentInfo InitPayment(string description, decimal total, decimal tax, DocumentType payerDocumentType,
            string payerDocument, string payerName, string payerLastName, string payerEmail,
            Type callback = null, string payerAddress = null, string payerCity = null, string currency = "PEN")
        {
            // A null or empty address or city becomes "Lima". The callback type is stored as its
            // assembly-qualified name without version so that FireCallback can resolve it later
            // with Type.GetType.
            var payment = new PaymentInfo
            {
                Description = description,
                Total = total,
                Tax = tax,
                PayerDocumentType = payerDocumentType,
                PayerDocument = payerDocument,
                PayerName = payerName,
                PayerLastName = payerLastName,
                PayerEmail = payerEmail,
                AplentId = aplentId.ToString(),
                ProcessorName = Providers.AligNet,
                PayerAdress = payerAddress.IsNullOrEmpty() ? "Lima" : payerAddress,
                PayerCity = payerCity.IsNullOrEmpty() ? "Lima" : payerCity,
                Callback = callback != null ? callback.GetAssemblyQualifiedNameWithoutVersion() : null,
                Currency = currency,
            };

            ValidatePayment(payment);

            //Crear transacción asociada
            var id = repository.CreateTransaction(payment);
            // Must be set before CreatePendingTransaction so that the pending row refers to the
            // newly created transaction.
            payment.TransactionId = id;

            //Crear detalle de transacción
            repository.CreatePendingTransaction(payment);

            Logger.Instance.Debug($"Se creó la transacción {id}", "PAGOS_ONLINE_PERU");
            return payment;
        }

        /// <summary>
        /// Same flow as the overload above, except the document type arrives as a code string
        /// mapped for country "PE". For example, "PE03" becomes PPN and an unknown code becomes
        /// DNI.
        /// </summary>
        public PaymentInfo InitPayment(string description, decimal total, decimal tax, string payerDocumentType,
            string payerDocument, string payerName, string payerLastName, string payerEmail,
            Type callback = null, string payerAddress = null, string payerCity = null, string currency = "PEN")
        {
            var payment = new PaymentInfo
            {
                Description = description,
                Total = total,
                Tax = tax,
                PayerDocumentType = TipoDocumentoPago.IgualarTipoDocumento("PE",payerDocumentType),
                PayerDocument = payerDocument,
                PayerName = payerName,
                PayerLastName = payerLastName,
                PayerEmail = payerEmail,
                AplentId = aplentId.ToString(),
                ProcessorName = Providers.AligNet,
                PayerAdress = payerAddress.IsNullOrEmpty() ? "Lima" : payerAddress,
                PayerCity = payerCity.IsNullOrEmpty() ? "Lima" : payerCity,
                Callback = callback != null ? callback.GetAssemblyQualifiedNameWithoutVersion() : null,
                Currency = currency,
            };

            ValidatePayment(payment);

            //Crear transacción asociada
            var id = repository.CreateTransaction(payment);
            payment.TransactionId = id;

            //Crear detalle de transacción
            repository.CreatePendingTransaction(payment);

            Logger.Instance.Debug($"Se creó la transacción {id}", "PAGOS_ONLINE_PERU");
            return payment;
        }

        /// <summary>
        /// Builds the request the browser form posts. The amount is sent as text with the decimal
        /// point removed: a Total of 12.5 gives "12.50", then "1250". HTTPSessionId carries the
        /// client IP and is null outside a web request. reserved1 carries the institution id.
        /// </summary>
        public RequestInfoObj GenerateRequestInfo(PaymentInfo payment, string returnUrl)
        {
            var request = new RequestInfoObj
            {
                URI = URI,
                signatureKey = signatureKey,
                acquirerId = acquiredID,
                idCommerce = customerID,
                TransactionId = payment.TransactionId,
                purchaseAmount = payment.Total.ToString(".00").Replace(".", ""),
                currencyCode = payment.Currency,
                descriptionProducts = payment.Description,
                shippingDNI = payment.PayerDocument,
                shippingFirstName = payment.PayerName,
                shippingLastName = payment.PayerLastName,
                shippingEmail = payment.PayerEmail,
                shippingAddress = payment.PayerAdress,
                shippingZIP = "070001",
                shippingCity = payment.PayerCity,
                shippingState = payment.PayerCity,
                shippingCountry = "PE",
                shippingPhone = payment.PayerMobile,
                HTTPSessionId = HttpContext.Current?.Request.GetClientIpAddress(),
                reserved1 = aplentId.ToString(),
                ReturnUrl = UrlUtils.ToAbsoluteUrl(returnUrl),
            };

            // Must run after ReturnUrl is set: it splits the URL into 40-character pieces in
            // reserved2 to reserved5. For example, a 95-character URL fills reserved2 (0-39),
            // reserved3 (40-79) and reserved4 (80-94) and leaves reserved5 null.
            request.ConfigurarReturnUrl();


            return request;
        }

        /// <summary>
        /// Minimal request holding only credentials, id, amount and currency, with no payer data or
        /// return URL; ConfigurarReturnUrl is not called here.
        /// </summary>
        public RequestInfoObj GenerateRequestInfo(int TransactionId, decimal total, string currencyCode)
        {
            var request = new RequestInfoObj
            {
                URI = URI,
                signatureKey = signatureKey,
                acquirerId = acquiredID,
                idCommerce = customerID,
                TransactionId = TransactionId,
                purchaseAmount = total.ToString(".00").Replace(".", ""),
                currencyCode = currencyCode,

            };


            return request;
        }

        /// <summary>
        /// Returns only the details half of the repository's tuple, keyed by the payment's own
        /// AplentId and TransactionId.
        /// </summary>
        public TransactionDetails GetTransactionDetails(PaymentInfo paymentInfo)
        {
            return repository.GetTransactionDetails(paymentInfo.AplentId, paymentInfo.TransactionId).Item2;
        }

        /// <summary>
        /// Posts a JSON query for one operation and turns the gateway's answer into a
        /// RedirectInformation holding at most one Transaction. The verification hash covers the
        /// acquirer, commerce, prefix, operation number and secret, but not the amount or currency
        /// that RequestInfoObj.purchaseVerification includes.
        /// </summary>
        private RedirectInformation QueryRequest(RequestInfoObj request, bool retry = false)
        {
            string srtG = request.acquirerId + request.idCommerce + request.prefix + request.purchaseOperationNumber + signatureKey;
            string purchaseVerification = CryptographyHelper.SHA512(srtG).ToLower();

            Logger.Instance.Debug($"Consultando Transaccion: {request.TransactionId}", "PAGOS_ONLINE_PERU");
            // operationNumber is the same prefix-plus-padded-id text hashed above, so the two must
            // change together. For example, prefix "AB" and id 42 give "AB000042".
            var objModel = "{\"idAcquirer\":\"" + request.acquirerId + "\",\"idCommerce\":\"" + request.idCommerce + "\",\"operationNumber\":\"" + request.prefix + request.purchaseOperationNumber + "\",\"purchaseVerification\":\"" + purchaseVerification + "\"}";
            var rptaData = "";
            try
            {
                WebRequest wrGetURL1 = WebRequest.Create(request.URI + "VPOS2/rest/operationAcquirer/consulte");
                wrGetURL1.ContentType = "application/json"; wrGetURL1.Method = "POST";
                // ContentLength is taken from this byte array, so it matches what is written; any
                // non-ASCII character is sent as '?'.
                ASCIIEncoding encoding = new ASCIIEncoding();
                var data = encoding.GetBytes(objModel);
                wrGetURL1.ContentLength = data.Length;
                using (Stream newStream = wrGetURL1.GetRequestStream())
                    //Ejecutamos el envió
                    newStream.Write(data, 0, data.Length);
                using (WebResponse objResponse = wrGetURL1.GetResponse())
                using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
                    rptaData = objReader.ReadToEnd();
                
                Logger.Instance.Debug($"Resultado {request.TransactionId}: {rptaData}", "PAGOS_ONLINE_PERU");
                var ser = new JavaScriptSerializer();

                var result =ser.Deserialize<ResponseInfoObj>(rptaData);

                // The text checked is what IsNullOrEmptyThen returns for errorMessage and
                // answerMessage, with null treated as empty. An unregistered reference aborts the
                // query with an exception, which the catch below logs and rethrows.
                if (result!=null && (result.errorMessage.IsNullOrEmptyThen(result.answerMessage) ?? "").Contains("Reference number is not registered"))
                {
                    throw new Exception($"Reference number is not registered {request.TransactionId}");
                }

                // On the first "Order is not registered" answer, the prefix is doubled (for
                // example "AB" becomes "ABAB") and the query runs once more with retry set. A
                // second miss falls through and is returned as a status. The caller's request
                // object keeps the doubled prefix.
                if(result != null && (result.errorMessage.IsNullOrEmptyThen(result.answerMessage) ?? "").Contains("Order is not registered") && !retry)
                {
                    request.prefix = request.prefix + request.prefix;
                    return QueryRequest(request, true);
                }
                else
                return new RedirectInformation
                {
                    Payment = new List<Transaction> { new Transaction {
                        // The franchise is the brand, or the card type when brand is null. The
                        // status text comes from ResponseInfoObj.Status (APPROVED, FAILED or
                        // PENDING), which GetInternalStatus later maps. Date is the local time of
                        // this query.
                        Authorization = result.authorizationCode,
                        Franchise = result.brand ?? result.cardType,
                    } },
                    Status = new ReqStatus
                    {
                        Status = result.Status,
                        Message = !string.IsNullOrEmpty(result.errorMessage) ? result.errorMessage : result.answerMessage,
                        Date = DateTime.Now,
                    }
                };
            }catch(Exception ex)
			{
                // throw; keeps the original stack trace while making sure every failure is logged
                // once here.
                Logger.Instance.Error(ex, "PAGOS_ONLINE_PERU");
                throw;
			}
        }

        /// <summary>
        /// Reads the stored details before overwriting them, so the comparison below uses the
        /// previous status. A non-pending result removes the pending row, which stops the job
        /// rechecking it. The callback fires only when the status actually changed, so repeating
        /// the same final status does not fire it again.
        /// </summary>
        public void UpdateTransactionInfo(PaymentInfo paymentInfo, TransactionDetails transactionDetails, bool dontRetry = false)
        {
            var old = GetTransactionDetails(paymentInfo);

            repository.UpdateTransaction(paymentInfo, transactionDetails);

            if (transactionDetails.Status != TransactionStatus.Pendiente)
            {
                repository.DeletePendingTransaction(paymentInfo.AplentId, paymentInfo.TransactionId, false);
                if (old.Status != transactionDetails.Status)
                    FireCallback(paymentInfo, transactionDetails, repository);
            }
        }

        /// <summary>
        /// Queries the gateway for one transaction, rebuilds its stored details from the answer and
        /// persists them unless paymentInfo.OnlyRead is set. Any error is logged and rethrown.
        /// </summary>
        public TransactionDetails RecheckTransaction(PaymentInfo paymentInfo)
		{
			try
			{
                RedirectInformation tps = null;
                try
                {
                    
                    // Unlike GenerateRequestInfo, this request carries the configured prefix, so
                    // the operation number queried is prefix plus padded id.
                    var request = new RequestInfoObj{
                        prefix = prefixNumber,
                        URI = URI,
                        signatureKey = signatureKey,
                        acquirerId = acquiredID,
                        idCommerce = customerID,
                        TransactionId = paymentInfo.TransactionId,
                        purchaseAmount = paymentInfo.Total.ToString(".00").Replace(".", ""),
                        currencyCode = paymentInfo.Currency,
                    };


                    tps = QueryRequest(request);
                }
                catch (Exception e)
                {
                    // A failed query becomes a synthetic FAILED status. In read-only mode that
                    // status is shown without being stored. Otherwise the exception is rethrown,
                    // so nothing is written and the transaction stays pending for the next run.
                    Logger.Instance.Error(e, "PAGOS_ONLINE_PERU", $"Error: {paymentInfo.TransactionId}");
                    tps = new RedirectInformation
                    {
                        Status = new ReqStatus
                    {
                        Message = e.Message,
                            Status = "FAILED",
                            Date = DateTime.Now,
                        }
                    };
                    if (!paymentInfo.OnlyRead)
                        throw;
                }

                // Reloads the stored payment and details using this manager's institution id.
                // Item2 is overwritten field by field below, and Retries is carried over from the
                // caller's copy.
                var tuple = repository.GetTransactionDetails(aplentId.ToString(), paymentInfo.TransactionId);
                var payInfo = tuple.Item1;
                var pay = tuple.Item2;
                payInfo.Retries = paymentInfo.Retries;

                var payment = tps.Payment?.FirstOrDefault();

                // Uses the first payment's own status if present and otherwise the response
                // status. The response status is the only one available on the error path, where
                // Payment is null.
                var status = payment?.Status ?? tps.Status;

                Logger.Instance.Debug($"Revisando transaccion: {paymentInfo.TransactionId}  - aplent: {aplentId} - status: {status.Status} {status.Reason} {status.Message}", "PAGOS_ONLINE_PERU");
                pay.Authorization = payment?.Authorization;
                pay.Bank = payment?.IssuerName;
                pay.Error = status.Message;
                pay.Franchise = payment?.Franchise;

                // Without a payment the stored PaymentForm is left unchanged, while the other
                // fields below are overwritten with nulls.
                if (payment != null) pay.PaymentForm = GetPaymentForm(payment);

                pay.ReferenceNumber = payment != null ? payment.InternalReference.ToString() : null;
                // Mapped through GetInternalStatus, so an unrecognised gateway status is stored as
                // Pendiente and the transaction is rechecked on a later run.
                pay.Status = GetInternalStatus(status);
                pay.StatusText = status.Message;
                pay.Time = status.Date;
                pay.TransactionCode = payment?.Receipt;
                pay.AplentId = aplentId.ToString();
                // Filled from the converted total of the payment amount, or null when there is no
                // payment, amount or conversion.
                pay.TasaConversion = payment?.Amount?.To?.Total;

                //Only update if not in "Details" action (ReadOnly)
                if (!paymentInfo.OnlyRead)
                    UpdateTransactionInfo(payInfo, pay);

                Logger.Instance.Debug($"Revisando transacción: {paymentInfo.TransactionId} - Actualizada OK", "PAGOS_ONLINE_PERU");
                return pay;
            }
			catch (Exception ex)
			{
                Logger.Instance.Error(ex, "PAGOS_ONLINE_PERU");
                throw;
            }
		}

        /// <summary>
        /// Hangfire job. Transactions are grouped by AplentId so each institution's settings are
        /// loaded once. A failing transaction is written in red to the console, and the first such
        /// exception is rethrown only after every group has been processed, so one bad transaction
        /// does not stop the rest. A failure to build an institution's manager is logged but does
        /// not fail the job.
        /// </summary>
        public static void CheckPendingTransactions(BasePaymentsRepository repo, PerformContext context)
        {
            Exception lastEx = null;
            var pending = repo.GetAllPendingTransactions(Providers.AligNet.ToString());
            context.WriteLine($"Revisando {pending.Count} transacciones pendientes");
            if (pending != null && pending.Count > 0)
            {
                Logger.Instance.Debug($"Revisando {pending.Count} transacciones pendientes", "PAGOS_ONLINE_PERU");

                foreach (var v in pending.GroupBy(r => r.AplentId))
                {
                    try
                    {
                        // uid is passed empty because no user is behind a background run.
                        var manager = new AligNetPaymentsManager(repo, new Guid(v.Key), "");
                        context.WriteLine("Institucion: " + manager.RazonSocial);
                        foreach (var payInfo in v)
                        {
                            try
                            {
                                context.WriteLine($"Transacción: {payInfo.TransactionId}");
                                manager.RecheckTransaction(payInfo);
                            }
                            catch (Exception ex)
                            {
                                context.WriteLine(ConsoleTextColor.Red, ex.Message);
                                // Keeps the first failure and ignores later ones, which are still
                                // written to the console.
                                lastEx = lastEx ?? ex;
                            }
                        }
                    }catch(Exception ex)
                    {
                        context.WriteLine(ConsoleTextColor.Red, ex.Message);
                        Logger.Instance.Error(ex, "PAGOS_ONLINE_PERU", "Inst: " + v.First().AplentId);
                    }
                }
            }
            // Rethrown after the loop so the job run is marked failed while all other transactions
            // were still checked.
            if (lastEx != null)
                throw lastEx;
        }

        #region Aux Methods
        /// <summary>
        /// Only the single franchise value listed maps to Cash; any other franchise, null included,
        /// maps to CreditCard.
        /// </summary>
        private PaymentForm GetPaymentForm(DRAROLIO.Core.Payments.Models.Transaction payment)
        {
            var PaymentFormCash = new string[] { "PAGOEFECTIVO" };
            if (PaymentFormCash.Contains(payment.Franchise))
                return PaymentForm.Cash;

            return PaymentForm.CreditCard;
        }

        /// <summary>
        /// "OK" and "APPROVED" both mean approved. Any unknown status, null included, is logged as
        /// a warning and treated as Pendiente, which keeps the pending row so the job retries
        /// later.
        /// </summary>
        private TransactionStatus GetInternalStatus(ReqStatus status)
        {
            switch (status.Status)
            {
                case "OK":
                case "APPROVED":
                    return TransactionStatus.Aprobada;

                case "FAILED":
                    return TransactionStatus.Fallida;

                case "REJECTED":
                    return TransactionStatus.Rechazada;

                case "PENDING":
                case "PENDING_VALIDATION":
                    return TransactionStatus.Pendiente;

                default:
                    Logger.Instance.Warn($"Estado de transacción desconocido: {status.Status}, {status.Reason} {status.Message}", "PAGOS_ONLINE_PERU");
                    return TransactionStatus.Pendiente;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. Email format is checked only after
        /// the empty check, and a Total of zero or less is rejected while Tax is not checked.
        /// </summary>
        private void ValidatePayment(PaymentInfo payment)
        {
            if (string.IsNullOrEmpty(payment.Description))
                throw new UserException("Debe especificar la descripción del pago", "0");

            if (payment.Total <= 0)
                throw new UserException("El valor del pago es incorrecto", "0");

            if (string.IsNullOrEmpty(payment.PayerEmail))
                throw new UserException("Se debe tener un correo electrónico para realizar la transacción.", "0");

            if (!payment.PayerEmail.ValidateEmail())
                throw new UserException("El correo registrado \"" + payment.PayerEmail + "\" es incorrecto, por favor verifique e inténtelo nuevamente.", "0");
        }

        private Dictionary<string, string> GetConfigurations(string aplentId, string processorName)
        {
            return repository.GetConfigurations(aplentId, processorName);
        }

        /// <summary>
        /// Contact phone and email come from the institution settings loaded in the constructor;
        /// the transaction is identified by details.Id and details.Authorization.
        /// </summary>
        public string GetPendingMessage(TransactionDetails details)
        {
            return $@"En este momento su #{details.Id} presenta un proceso de pago cuya transacción
                    se encuentra PENDIENTE de recibir confirmación por parte de su entidad financiera,
                    por favor espere unos minutos y vuelva a consultar más tarde para verificar si su pago fue
                    confirmado de forma exitosa. Si desea mayor información sobre el estado actual de su operación
                    puede comunicarse a nuestras líneas de atención al cliente {TelefonoContacto} o enviar un correo electrónico
                    a {EmailContacto} y preguntar por el estado de la transacción: {details.Authorization}";
        }

        /// <summary>
        /// Throws the transport exception first, then the raw content for any incomplete response,
        /// then for status codes outside 200-399, so redirects (3xx) pass.
        /// </summary>
        private void CheckForError(IRestResponse response)
        {
            if (response.ErrorException != null)
                throw response.ErrorException;

            if(response.ResponseStatus != ResponseStatus.Completed)
            {
                throw new Exception(response.Content);
            }

            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 399)
            {
                throw new Exception(response.Content);
            }
        }

        /// <summary>
        /// The type is resolved from the stored name. Type.GetType returns null for an unknown
        /// name, and IsAssignableFrom(null) is false, so that case lands in the warning branch.
        /// Activator needs a public parameterless constructor. The fired flag is stored only for
        /// approved payments, so non-approved outcomes can fire the callback again on a later
        /// status change.
        /// </summary>
        static void FireCallback(PaymentInfo paymentInfo, TransactionDetails details, BasePaymentsRepository repo)
        {
            if (!string.IsNullOrEmpty(paymentInfo.Callback))
            {
                if (!paymentInfo.FiredCallback)
                {
                    var type = Type.GetType(paymentInfo.Callback);
                    if (typeof(IPaymentCallback).IsAssignableFrom(type))
                    {
                        Logger.Instance.Warn($"Lanzando callback, transacción: {details.Id}", "PAGOS_ONLINE_PERU");
                        IPaymentCallback callback = (IPaymentCallback)Activator.CreateInstance(type);
                        callback.OnPaymentCompleted(paymentInfo, details);
                        if (details.Status == TransactionStatus.Aprobada) // si falla lo lanzamos en otra pasada
                        {
                            repo.UpdateStatusCallback(paymentInfo);
                        }
                    }
                    else
                    {
                        Logger.Instance.Warn($"callback incorrecto, no implementa IPaymentCallback, transacción: {details.Id}", "PAGOS_ONLINE_PERU");
                    }
                }
                else
                {
                    Logger.Instance.Warn($"Ya se ejecutó anteriormente el callback, transacción: {details.Id}", "PAGOS_ONLINE_PERU");
                }
            }
            else
            {
                Logger.Instance.Warn($"Pago sin Callback, transacción: {details.Id}", "PAGOS_ONLINE_PERU");
            }
        }
        #endregion

    }

    /// <summary>
    /// Details record that RecheckTransaction fills and the repository stores. Its Status decides
    /// in UpdateTransactionInfo whether the pending row is dropped and the callback fired.
    /// </summary>
    public class TransactionDetails
    {
        public DateTime? Time { get; set; }
        public DateTime? Time_Alternative { get; set; }
        public string Error { get; set; }
        public TransactionStatus Status { get; set; }
        public Providers ProcessorName { get; set; }
        public string ServiceCode { get; set; }
        public string Franchise { get; set; }
        public string Bank { get; set; }
        public string Authorization { get; set; }
        /// <summary>
        /// Set from the converted total of the gateway payment amount when a conversion is present.
        /// </summary>
        public decimal? TasaConversion { get; set; }
        public string TransactionCode { get; set; }
        public string TransactionCycle { get; set; }

        //Agregadas
        public int Id { get; set; }
        public string ReferenceNumber { get; set; }
        public string StatusText { get; set; }
        public string AplentId { get; set; }
        public PaymentForm PaymentForm { get; set; }
    }
}
