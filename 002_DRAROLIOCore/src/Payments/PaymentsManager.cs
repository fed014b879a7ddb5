/*
 * Runs payments through a hosted checkout REST service. The constructor loads the institution's
 * P2P settings from the repository and picks the service URL. InitPayment validates and stores a
 * new transaction, and RedirectToPaymentGateway opens a checkout session, saves its request id and
 * sends the payer to the checkout page. RecheckTransaction later queries that session under a
 * Redis lock and maps the gateway status to a TransactionStatus. UpdateTransactionInfo then saves
 * the result, clears the pending entry and fires the stored callback type when the status changes.
 * CheckPendingTransactions runs that recheck as a Hangfire job for every pending transaction,
 * using one manager per institution.
 */
using Hangfire.Console;
using Newtonsoft.Json;
using DRAROLIO.Core.Cache;
using DRAROLIO.Core.Payments.Models;
using DRAROLIO.Core.Payments.Utils;
using DRAROLIO.Core.Web;
using RestSharp;
using DRAROLIO.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using RestSharpMethod = RestSharp.Method;

namespace DRAROLIO.Core.Payments
{
    public class PaymentsManager
    {
        /// <summary>
        /// Shared by every call on this instance and also passed to FireCallback, so callback
        /// bookkeeping goes to the same store.
        /// </summary>
        BasePaymentsRepository repository;
        string uid;
        Guid aplentId;
        string login;
        string tranKey;
        /// <summary>
        /// UpdateTransactionInfo only allows a retry while Retries is below this value, so only a
        /// payment with Retries 0 can take the retry path.
        /// </summary>
        const int MAX_RETRIES = 1;
        RestClient client;
        /// <summary>
        /// Upper-cased country from the P2P settings. It sets the locale and the config section for
        /// the service URL. The value "EC" also clears the payment method list and sends a summary
        /// email on every update.
        /// </summary>
        string pais;
        string locale;

        public const int VERSION = 2;
        public string ResponseUrl { get; set; }

        //PLACETOPAY
        public string RazonSocial { get; set; }
        public string Nit { get; set; }
        public string EmailContacto { get; set; }
        public string TelefonoContacto { get; set; }
        public string NombreAplicacion { get; set; }

        /// <summary>
        /// The dictionary indexer throws if any of the nine keys read below is absent. Only pais
        /// and pruebas tolerate a null value, through the null-conditional calls.
        /// </summary>
        public PaymentsManager(BasePaymentsRepository repository, Guid aplentId, string uid)
        {
            this.repository = repository;
            ResponseUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue("Pagos", "UrlRespuesta"));
            this.uid = uid;
            this.aplentId = aplentId;

            var configsP2P = GetConfigurations(aplentId.ToString(), "P2P");
            login = configsP2P["login"];
            tranKey = configsP2P["tran_key"];
            pais = configsP2P["pais"]?.ToUpper();
            // For example, pais "EC" gives "es_EC", and a null or empty pais gives "es_CO".
            locale = $"es_{(string.IsNullOrEmpty(pais) ? "CO" : pais)}";
            RazonSocial = configsP2P["razon_social"];
            Nit = configsP2P["nit"];
            EmailContacto = configsP2P["email"];
            TelefonoContacto = configsP2P["telefono"];
            NombreAplicacion = configsP2P["nombre_aplicacion"];
            var confKey = "Pagos";
            // Only "EC" selects a different config section. Every other value, including null,
            // falls to the default "Pagos".
            switch (pais)
            {
                default:
                    confKey = "Pagos";
                    break;
                case "EC":
                    confKey = "PagosEcuador";
                    break;
            }
            var serviceUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue(confKey, "UrlServicio"));
            // The value is lower-cased first, so "True" also switches the client to the beta URL
            // of the same section.
            var pruebas = configsP2P["pruebas"]?.ToLower();
            if (pruebas == "true")
            {
                serviceUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue(confKey, "UrlServicioBeta"));
            }
            client = new RestClient(serviceUrl);
            // This is a process-wide static setting, so each new manager sets the same camel-case
            // strategy used when request bodies are serialized.
            SimpleJson.CurrentJsonSerializerStrategy = new CamelCaseSerializerStrategy();
        }

        /// <summary>
        /// Validation runs before the repository write, so bad input throws UserException and
        /// nothing is stored. The callback type is saved as an assembly-qualified name without a
        /// version so FireCallback can resolve it later with Type.GetType.
        /// </summary>
        public PaymentInfo InitPayment(string description, decimal total, decimal tax, DocumentType payerDocumentType,
            string payerDocument, string payerName, string payerLastName, string payerEmail, Type callback = null,
            string payerAddress = null, string payerCity = null, string currency = "COP", string mobile = null)
        {
            var paymentInfo = new PaymentInfo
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
                ProcessorName = Providers.P2P,
                PayerAdress = payerAddress,
                PayerCity = payerCity,
                Callback = callback != null ? callback.GetAssemblyQualifiedNameWithoutVersion() : null,
                Currency = currency,
                PayerMobile = mobile
            };
            ValidatePayment(paymentInfo);
            var transactionId = repository.CreateTransaction(paymentInfo);
            paymentInfo.TransactionId = transactionId;
            Logger.Instance.Debug($"Se creó la transacción {transactionId}", "PAGOSONLINE");
            return paymentInfo;
        }

        /// <summary>
        /// Same as the other overload, except the document type string is converted by
        /// TipoDocumentoPago.IgualarTipoDocumento using the configured country.
        /// </summary>
        public PaymentInfo InitPayment(string description, decimal total, decimal tax, string payerDocumentType,
            string payerDocument, string payerName, string payerLastName, string payerEmail, Type callback = null,
            string payerAddress = null, string payerCity = null, string currency = "COP", string mobile = null)
        {
            var paymentInfo = new PaymentInfo
            {
                Description = description,
                Total = total,
                Tax = tax,
                PayerDocumentType = TipoDocumentoPago.IgualarTipoDocumento(pais, payerDocumentType),
                PayerDocument = payerDocument,
                PayerName = payerName,
                PayerLastName = payerLastName,
                PayerEmail = payerEmail,
                AplentId = aplentId.ToString(),
                ProcessorName = Providers.P2P,
                PayerAdress = payerAddress,
                PayerCity = payerCity,
                Callback = callback != null ? callback.GetAssemblyQualifiedNameWithoutVersion() : null,
                Currency = currency,
                PayerMobile = mobile
            };
            ValidatePayment(paymentInfo);
            var transactionId = repository.CreateTransaction(paymentInfo);
            paymentInfo.TransactionId = transactionId;
            Logger.Instance.Debug($"Se creó la transacción {transactionId}", "PAGOSONLINE");
            return paymentInfo;
        }

        /// <summary>
        /// Returns the checkout URL when redirectUrl is true. Otherwise it redirects the current
        /// HTTP response, if there is one, and returns null. The payment must already have a
        /// TransactionId from InitPayment.
        /// </summary>
        public string RedirectToPaymentGateway(PaymentInfo payment, string returnUrl, bool efectivo = false, bool credit = true, bool debit = true, bool redirectUrl = false)
        {
            int? requestId = null;
            var expira = DateTime.Now.AddMinutes(15);
            var paymentForm = "";
            // The payment method list is built from config values. Credit and debit together give
            // "creditValue,debitValue", and debit alone gives just its value. Cash replaces the
            // whole list and stretches expiry from 15 minutes to 24 hours, and country EC clears
            // the list whatever the flags are.
            if (credit)
            {
                paymentForm = Config.GetValue("PagosP2P", "PaymentFormCredit");
            }
            if (debit)
            {
                paymentForm = (!string.IsNullOrEmpty(paymentForm) ? paymentForm  + "," : "") + Config.GetValue("PagosP2P", "PaymentFormDebit");
            }
            if (efectivo)
            {
                expira = DateTime.Now.AddHours(24);
                paymentForm = Config.GetValue("PagosP2P", "PaymentFormCash");
            }
            if (pais == "EC")
            {
                paymentForm = "";
            }
            try
            {
                var request = new RestRequest("api/session", RestSharpMethod.POST);
                request.AddHeader("Content-type", "application/json");
                // Each request carries fresh credentials: a new nonce, the UTC time as seed, and
                // the base64 of StringHelpers.Hash over nonce, seed and the institution's secret
                // key. The nonce itself is sent base64-encoded.
                var NONCE = Guid.NewGuid().ToString();
                var SEED = DateTime.UtcNow.ToString("s") + "Z";
                var sha256_SEDD_NONCE_TranKey = Convert.ToBase64String(StringHelpers.Hash(NONCE + SEED + tranKey));
                var nonce64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(NONCE));
                // Both return URLs replace "{transaction_id}" in ResponseUrl. For example, a base
                // ending in "/pago/{transaction_id}" and transaction 42 give
                // ".../pago/42?returnUrl=…&aplentId=…", and the cancel URL adds "&cancel=true".
                var body = new RedirectRequest
                {
                    Auth = new AuthData
                    {
                        Login = login,
                        Seed = SEED,
                        Nonce = nonce64,
                        TranKey = sha256_SEDD_NONCE_TranKey
                    },
                    Locale = locale,
                    Buyer = new Person
                    {
                        Document = payment.PayerDocument,
                        DocumentType = payment.PayerDocumentType,
                        Name = payment.PayerName,
                        Surname = payment.PayerLastName,
                        Email = payment.PayerEmail,
                        Mobile = payment.PayerMobile,
                        Address = new Address
                        {
                            Street = payment.PayerAdress,
                            City = payment.PayerCity
                        }
                    },
                    Payment = new PaymentRequest
                    {
                        Reference = payment.TransactionId.ToString(),
                        Description = payment.Description,
                        Amount = new Amount
                        {
                            Currency = payment.Currency,
                            Total = payment.Total
                        },
                        AllowPartial = false
                    },
                    PaymentMethod = paymentForm,
                    Expiration = expira,
                    ReturnUrl =
                        $"{ResponseUrl.Replace("{transaction_id}", payment.TransactionId.ToString())}?returnUrl={Uri.EscapeDataString(returnUrl)}&aplentId={aplentId}",
                    CancelUrl =
                        $"{ResponseUrl.Replace("{transaction_id}", payment.TransactionId.ToString())}?returnUrl={Uri.EscapeDataString(returnUrl)}&aplentId={aplentId}&cancel=true",
                    UserAgent = HttpContext.Current?.Request.UserAgent,
                    IpAddress = HttpContext.Current?.Request.GetClientIpAddress()
                };

                request.AddJsonBody(body);

                var response = client.Execute<RedirectResponse>(request);
                // Throws before the request id is read, so any transport or HTTP error leaves
                // requestId null for the catch block.
                CheckForError(response);
                // requestId is set before the repository writes. If those writes fail, the catch
                // block sees a session exists and does not mark the transaction failed.
                requestId = response.Data.RequestId;
                payment.RequestId = response.Data.RequestId;
                repository.CreatePendingTransaction(payment);
                repository.SetTransactionRequestId(aplentId.ToString(), payment.TransactionId, payment.RequestId);
                if (redirectUrl)
                {
                    return response.Data.ProcessUrl;
                }
                // Passing false means the response is not ended, so code after the redirect still
                // runs and null is returned.
                HttpContext.Current?.Response.Redirect(response.Data.ProcessUrl, false);
                return null;
            }
            catch (Exception ex)
            {
                //Si salió alguna excepción, revisar si se ha generado una request id válida, de resto se establece la transacción como fallida
                Logger.Instance.Error("No se pudo crear la transacción en place to pay", "PAGOSONLINE");
                Logger.Instance.Error(ex, "PAGOSONLINE");
                // Only when no session was created is the stored transaction marked Fallida. It
                // passes dontRetry true so it is saved at once instead of held for a retry. The
                // exception is rethrown either way.
                if (!requestId.HasValue)
                {
                    var x = repository.GetTransactionDetails(aplentId.ToString(), payment.TransactionId);
                    var paymentInfo = x.Item1;
                    var details = x.Item2;
                    details.Status = TransactionStatus.Fallida;
                    details.StatusText = details.Error = "Transacción fallida, la transacción no se inicio en place to pay";
                    details.Authorization = "000000";
                    details.Time = DateTime.Now;
                    UpdateTransactionInfo(paymentInfo, details, true);
                }
                throw;
            }
        }


        /// <summary>
        /// Fetches the current state of a checkout session by request id, with newly generated
        /// credentials. Any error response throws through CheckForError.
        /// </summary>
        RedirectInformation QueryRequest(int requestId)
        {
            var request = new RestRequest("api/session/{request_id}", RestSharpMethod.POST);
            request.AddHeader("Content-type", "application/json");
            var NONCE = Guid.NewGuid().ToString();
            var SECDD = DateTime.UtcNow.ToString("s") + "Z";
            var sha256_SECDD_NONCE_TranKey = Convert.ToBase64String(StringHelpers.Hash(NONCE + SECDD + tranKey));
            var nonce64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(NONCE));
            request.AddParameter("request_id", requestId, ParameterType.UrlSegment);

            var body = new AuthenticatedModel
            {
                Auth = new AuthData
                {
                    Login = login,
                    Seed = SECDD,
                    Nonce = nonce64,
                    TranKey = sha256_SECDD_NONCE_TranKey
                }
            };
            request.AddJsonBody(body);
            var response = client.Execute<RedirectInformation>(request);
            CheckForError(response);
            return response.Data;
        }


        /// <summary>
        /// Uses its own login and key, hashed with StringHelpers.Hash2, and sends the request id as
        /// internalReference. It builds a new client per call from the PagosIVR config, falling
        /// back to a fixed endpoint when that setting is empty.
        /// </summary>
        public RedirectInformationIVR QueryRequestIVR(int requestId)
        {
            var request = new RestRequest("gateway/query", RestSharpMethod.POST);
            request.AddHeader("Content-type", "application/json");
            var loginIVR = "<IVR_LOGIN_PLACEHOLDER>";
            var tranKeyIVR = "<IVR_TRANKEY_PLACEHOLDER>";

            var NONCE = Guid.NewGuid().ToString();
            var SECDD = DateTime.UtcNow.ToString("s") + "Z";
            var sha256_SECDD_NONCE_TranKey = Convert.ToBase64String(StringHelpers.Hash2(NONCE + SECDD + tranKeyIVR));
            var nonce64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(NONCE));
            request.AddParameter("request_id", requestId, ParameterType.UrlSegment);
            var body = new AuthenticatedModelIVR()
            {
                auth = new AuthDataIVR()
                {
                    login = loginIVR,
                    tranKey = sha256_SECDD_NONCE_TranKey,
                    nonce = nonce64,
                    seed = SECDD
                },
                internalReference = requestId.ToString()
            };
            request.AddJsonBody(body);
            var urlPruebas = Config.GetValue("PagosIVR", "UrlServicio").IsNullOrEmptyThen("https://secure.placetopay.com/rest/");
            var clientIVR = new RestClient(urlPruebas);
            var response = clientIVR.Execute<RedirectInformationIVR>(request);
            CheckForError(response);
            return response.Data;
        }

        /// <summary>
        /// Reads the stored details fresh from the repository and discards the PaymentInfo half of
        /// the pair.
        /// </summary>
        public TransactionDetails GetTransactionDetails(PaymentInfo paymentInfo)
        {
            return repository.GetTransactionDetails(paymentInfo.AplentId, paymentInfo.TransactionId).Item2;
        }

        /// <summary>
        /// For example, status Fallida with Retries 0 and dontRetry false sets retry true. The
        /// update is skipped, the pending entry is deleted with retry true, and no callback fires.
        /// Status Aprobada sets retry false: the update is saved, the pending entry is deleted and
        /// the callback fires if the stored status was different.
        /// </summary>
        public void UpdateTransactionInfo(PaymentInfo paymentInfo, TransactionDetails transactionDetails, bool dontRetry = false)
        {
            var retry = transactionDetails.Status == TransactionStatus.Fallida && paymentInfo.Retries < MAX_RETRIES && !dontRetry;
            // Read before anything is written, so the status comparison below is against the
            // previously stored status.
            var prevTransactionDetails = GetTransactionDetails(paymentInfo);

            //Para los que no se actualiza en el la consulta
            if (prevTransactionDetails.Time_Alternative.HasValue)
            {
                // A stored alternative time takes precedence over the time that came from the
                // gateway query.
                transactionDetails.Time = prevTransactionDetails.Time_Alternative.Value;
            }


            Logger.Instance.Debug($"La transacción {transactionDetails.Id} fue {transactionDetails.Status}", "PAGOSONLINE");
            if (!retry)
                repository.UpdateTransaction(paymentInfo, transactionDetails);
            // A Pendiente result keeps the pending entry, so the scheduled job rechecks it on its
            // next run.
            if (transactionDetails.Status != TransactionStatus.Pendiente)
            {
                repository.DeletePendingTransaction(paymentInfo.AplentId, paymentInfo.TransactionId, retry);
                // Comparing with the stored status stops a recheck that returns the same final
                // status from firing the callback again.
                if (!retry && prevTransactionDetails.Status != transactionDetails.Status)
                    FireCallback(paymentInfo, transactionDetails, repository);
            }

            // For Ecuador the summary email is sent on every update, pending results included.
            if (pais == "EC")
                repository.SendEmailSummaryTransaction(paymentInfo, transactionDetails);
        }

        /// <summary>
        /// Rechequea una transacción en el servicio P2P y actualiza el resultado
        /// </summary>
        /// <param name="paymentInfo"></param>
        /// <returns></returns>
        public TransactionDetails RecheckTransaction(PaymentInfo paymentInfo)
        {
            try
            {

                Logger.Instance.Debug($"Revisando transaccion: {paymentInfo.TransactionId} - aplent: {aplentId}", "PAGOSONLINE");
                // Redis lock key scoped to institution and transaction. It stops concurrent
                // rechecks of the same transaction within 2 minutes; it is taken in the same step
                // that finds it free.
                var tranKey = $"P2P_{aplentId}_{paymentInfo.TransactionId}";

                // When another recheck holds the key, this returns the stored details without
                // querying the gateway.
                if (!RedisCacheManager.SetIfNotExists(tranKey, "Procesando", TimeSpan.FromMinutes(2)))
                {
                    var parWait = repository.GetTransactionDetails(aplentId.ToString(), paymentInfo.TransactionId);
                    return parWait.Item2;
                }
                else
                {
                    RedirectInformation rd;

                    try
                    {
                        // If the query throws, a synthetic FAILED status is built instead. The
                        // transaction then goes through the normal failure and retry handling
                        // rather than aborting the recheck.
                        rd = QueryRequest(paymentInfo.RequestId);
                    }
                    catch (Exception ex)
                    {
                        //Cuando la consulta no ha tenido éxito y no genera una generación válida se marca falla
                        rd = new RedirectInformation
                        {
                            Status = new ReqStatus
                            {
                                Message = ex.Message,
                                Status = "FAILED",
                                Date = DateTime.Now
                            }
                        };

                    }

                    var x = repository.GetTransactionDetails(aplentId.ToString(), paymentInfo.TransactionId);
                    var newPaymentInfo = x.Item1;
                    var newTransactionDetails = x.Item2;

                    // The retry count comes from the caller's object because UpdateTransactionInfo
                    // uses it to decide whether to retry.
                    newPaymentInfo.Retries = paymentInfo.Retries;
                    Transaction payment = null;
                    // A pending session leaves payment null, so the payment-derived fields below
                    // become null and the status stays Pendiente.
                    if (GetInternalStatus(rd.Status) == TransactionStatus.Pendiente)
                    {
                        //PENDIENTE NO HACER NADA
                    }
                    else
                    {
                        // An approved attempt wins over the others, and otherwise the first
                        // attempt is used. Its status then replaces the session status. For
                        // example, attempts [REJECTED, APPROVED] give Aprobada.
                        if (rd.Payment != null && rd.Payment.Any(m => GetInternalStatus(m.Status) == TransactionStatus.Aprobada))
                        {
                            payment = rd.Payment.FirstOrDefault(m => GetInternalStatus(m.Status) == TransactionStatus.Aprobada);
                        }
                        else
                        {
                            payment = rd.Payment?.FirstOrDefault();
                        }
                        rd.Status = payment?.Status ?? rd.Status;

                    }


                    Logger.Instance.Debug($"Revisando transaccion: {paymentInfo.TransactionId} - status: {rd.Status.Status} {rd.Status.Reason} {rd.Status.Message}", "PAGOSONLINE");
                    newTransactionDetails.Authorization = payment?.Authorization;
                    newTransactionDetails.Bank = payment?.IssuerName;
                    // A null Reason gives ": message", because string concatenation treats null as
                    // empty.
                    newTransactionDetails.Error = rd.Status.Reason + ": " + rd.Status.Message;
                    newTransactionDetails.Franchise = payment?.Franchise;
                    if (payment != null)
                    {
                        newTransactionDetails.PaymentForm = GetPaymentForm(payment);
                        // TransactionCycle is only set when processor fields exist.
                        // GetProcessorField returns an empty string when the keyword is absent.
                        if (payment.ProcessorFields.Count > 0)
                            newTransactionDetails.TransactionCycle = GetProcessorField(payment, "transactionCycle");
                    }
                    newTransactionDetails.ReferenceNumber = payment?.InternalReference.ToString();
                    newTransactionDetails.Status = GetInternalStatus(rd.Status);
                    
                    newTransactionDetails.StatusText = rd.Status.Reason;
                    newTransactionDetails.Time = rd.Status.Date;
                    newTransactionDetails.TransactionCode = payment?.Receipt;
                    newTransactionDetails.AplentId = aplentId.ToString();
                    newTransactionDetails.TasaConversion = payment?.Amount?.To?.Total;
                    // With OnlyRead set, the mapped details are returned without saving, clearing
                    // or firing callbacks.
                    if (!paymentInfo.OnlyRead)
                        UpdateTransactionInfo(newPaymentInfo, newTransactionDetails, false);
                    Logger.Instance.Debug($"Revisando transacción: {paymentInfo.TransactionId} - Actualizada OK", "PAGOSONLINE");
                    return newTransactionDetails;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PAGOSONLINE");
                throw;
            }
        }

        /// <summary>
        /// Pending transactions are grouped by institution, so each institution's configuration is
        /// loaded once. A failing transaction is written to the console and the job moves on. The
        /// first such exception is rethrown after all groups finish, so the job reports failure
        /// only after every transaction was tried. Errors while creating a group's manager are
        /// logged but not rethrown.
        /// </summary>
        public static void CheckPendingTransactions(BasePaymentsRepository repo, Hangfire.Server.PerformContext context, string pais = null)
        {
            Exception firstException = null;

            var transactions = repo.GetAllPendingTransactions(Providers.P2P.ToString(), pais);
            // Used only as a label in the console and log output.
            var tituloPais = (pais == "es-EC" ? "Ecuador" : "Colombia");
            context.WriteLine(Hangfire.Console.ConsoleTextColor.Cyan, "Validando " + tituloPais);
            context.WriteLine($"Revisando {transactions.Count} transacciones pendientes {tituloPais}");
            if (transactions != null && transactions.Count > 0)
            {
                Logger.Instance.Debug($"Revisando {transactions.Count} transacciones pendientes {tituloPais}", "PAGOSONLINE");
                var grouped = transactions.GroupBy(r => r.AplentId);
                foreach (var transactionGroup in grouped)
                {
                    try
                    {
                        var paymentsManager = new PaymentsManager(repo, new Guid(transactionGroup.Key), "");
                        context.WriteLine($"Institucion: {paymentsManager.RazonSocial}");
                        foreach (var transaction in transactionGroup)
                        {
                            try
                            {
                                context.WriteLine($"Transacción: {transaction.TransactionId}");
                                var status = paymentsManager.RecheckTransaction(transaction);
                                context.WriteLine($"Resultado: {transaction.TransactionId} - {status.Status}");
                            }
                            catch (Exception ex)
                            {
                                context.WriteLine(Hangfire.Console.ConsoleTextColor.Red, $"Error: {transaction.TransactionId} - {ex.Message}");
                                firstException = firstException ?? ex;
                            }
                        }
                        context.WriteLine("TERMINA INSTITUCIÓN");
                    }
                    catch (Exception ex)
                    {
                        context.WriteLine(Hangfire.Console.ConsoleTextColor.Red, ex.Message);
                        Logger.Instance.Error(ex, "PAGOSONLINE", "Inst: " + transactionGroup.First().AplentId);
                    }

                }
            }

            if (firstException != null)
                throw firstException;
        }

        /// <summary>
        /// The franchise is matched against the comma-separated credit list first, then the cash
        /// list. Anything in neither list counts as DebitCard.
        /// </summary>
        public PaymentForm GetPaymentForm(Transaction payment)
        {
            var formasDeCredito = Config.GetValue("PagosP2P", "PaymentFormCredit").Split(',');
            var formasDeEfectivo = Config.GetValue("PagosP2P", "PaymentFormCash").Split(',');

            if (formasDeCredito.Contains(payment.Franchise))
                return PaymentForm.CreditCard;
            if (formasDeEfectivo.Contains(payment.Franchise))
                return PaymentForm.Cash;
            return PaymentForm.DebitCard;
        }

        /// <summary>
        /// Statuses it does not recognise are logged and treated as Pendiente, so those
        /// transactions stay pending and are checked again later.
        /// </summary>
        public TransactionStatus GetInternalStatus(ReqStatus status)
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
                //Se mapean PENDING PENDING_VALIDATION igual
                case "PENDING":
                case "PENDING_VALIDATION":
                    return TransactionStatus.Pendiente;
                default:
                    Logger.Instance.Warn($"Estado de transacción desconocido: {status.Status}, {status.Reason} " + status.Message, "PAGOSONLINE");
                    return TransactionStatus.Pendiente;
            }
        }
        /// <summary>
        /// Returns the value of the first field whose keyword matches, or an empty string when none
        /// matches.
        /// </summary>
        public string GetProcessorField(Transaction payment, string Keyword)
        {
            if (!payment.ProcessorFields.Any(m => m.Keyword == Keyword))
                return string.Empty;
            return payment.ProcessorFields.First(m => m.Keyword == Keyword).Value;
        }
        #region privados
        /// <summary>
        /// Checks run in a fixed order: description, total above zero, email present, then email
        /// format. The first failure throws a UserException with code "0".
        /// </summary>
        void ValidatePayment(PaymentInfo payment)
        {
            if (string.IsNullOrEmpty(payment.Description))
                throw new UserException("Debe especificar la descripción del pago", "0");
            if (payment.Total <= decimal.Zero)
                throw new UserException("El valor del pago es incorrecto", "0");
            if (string.IsNullOrEmpty(payment.PayerEmail))
                throw new UserException("Se debe tener un correo electrónico para realizar la transacción.", "0");
            if (!payment.PayerEmail.ValidateEmail())
                throw new UserException($"El correo registrado \"{payment.PayerEmail}\" es incorrecto, por favor verifique e inténtelo nuevamente.", "0");
        }

        Dictionary<string, string> GetConfigurations(string aplentId, string processorName)
        {
            return repository.GetConfigurations(aplentId, processorName);
        }
        #endregion
        /// <summary>
        /// Fills in the contact phone and email loaded from the institution's settings in the
        /// constructor.
        /// </summary>
        public string GetPendingMessage(TransactionDetails details)
        {
            return $@"En este momento la transacción #{details.Id} se encuentra en curso y está PENDIENTE por recibir confirmación de parte de su entidad financiera. 
                                   Le recomendamos que por favor verifique más tarde si su pago fue confirmado de forma exitosa. 
                                   En caso de requerir más información sobre su transacción, puede comunicarse a la línea de atención {TelefonoContacto} o enviar un correo electrónico al correo {EmailContacto}.";
        }

        /// <summary>
        /// Throws on a transport exception, an incomplete response, or a status code outside
        /// 200–399. For example, 401 throws with the response body as the message, while 204
        /// passes.
        /// </summary>
        void CheckForError(RestSharp.IRestResponse response)
        {
            if (response.ErrorException != null)
                throw response.ErrorException;
            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                throw new Exception(response.Content);
            }
            if (response.StatusCode < HttpStatusCode.OK || response.StatusCode >= HttpStatusCode.BadRequest)
            {
                throw new Exception(response.Content);
            }
        }

        /// <summary>
        /// Skipped when no callback type is stored or the callback already ran. Type.GetType gives
        /// null for an unresolvable name, and IsAssignableFrom(null) is false, so that case only
        /// logs a warning. Only an approved result is recorded through UpdateStatusCallback, so
        /// other final statuses do not set FiredCallback here.
        /// </summary>
        void FireCallback(PaymentInfo paymentInfo, TransactionDetails details, BasePaymentsRepository repo)
        {
            if (string.IsNullOrEmpty(paymentInfo.Callback))
            {
                Logger.Instance.Warn($"Pago sin Callback, transacción: {details.Id}", "PAGOSONLINE");
                return;
            }
            if (paymentInfo.FiredCallback)
            {
                Logger.Instance.Warn($"Ya se ejecutó anteriormente el callback, transacción: {details.Id}", "PAGOSONLINE");
                return;
            }
            var type = Type.GetType(paymentInfo.Callback);
            if (typeof(IPaymentCallback).IsAssignableFrom(type))
            {
                Logger.Instance.Warn($"Lanzando callback, transacción: {details.Id}", "PAGOSONLINE");
                var callback = Activator.CreateInstance(type) as IPaymentCallback;
                callback.OnPaymentCompleted(paymentInfo, details);
                if (details.Status == TransactionStatus.Aprobada)
                {
                    repo.UpdateStatusCallback(paymentInfo);
                }

            }
            else
                Logger.Instance.Warn($"callback incorrecto, no implementa IPaymentCallback, transacción: {details.Id}", "PAGOSONLINE");


        }
    }


}
