/*
 * Drives card payments through the GreenPay gateway for one AplentId, using settings loaded from
 * the repository at construction: secret, merchant, currency terminal and test or live endpoints.
 * InitPayment validates and stores a payment, which gives it a transaction id.
 * RedirectToPaymentGateway posts the payment, stores a pending record and sends the payer to the
 * returned session form. RecheckTransaction pulls the gateway result, maps it to an internal
 * status and hands it to UpdateTransactionInfo, which persists it, clears the pending record and
 * runs the callback on a status change. CheckPendingTransactions, a Hangfire job, repeats that
 * check for every pending GreenPay record.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RestSharp;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Hangfire.Console;
using DRAROLIO.Core.Payments.CostaRica;
using DRAROLIO.Core.Logging;
using DRAROLIO.Core.Web;

namespace DRAROLIO.Core.Payments
{
    public class GreenPayPaymentsManager
    {
        /// <summary>
        /// Callback URL template; the {aplentId} and {transactionId} placeholders are filled per
        /// payment in GetRequestInfo before being sent to the gateway.
        /// </summary>
        public string ResponseUrl { get; set; }
        /// <summary>
        /// Contact and display values read from the stored configuration; GetPendingMessage inserts
        /// TelefonoContacto and EmailContacto into the text shown to the payer.
        /// </summary>
        public string RazonSocial { get; set; }
        public string Nit { get; set; }
        public string EmailContacto { get; set; }
        public string TelefonoContacto { get; set; }
        public string NombreAplicacion { get; set; }

        /// <summary>
        /// Storage for configuration, transactions and pending records; every read and write in
        /// this class goes through it.
        /// </summary>
        private BasePaymentsRepository repository;
        string uid; Guid aplentId;
        private const int MAX_RETRIES = 1;

        /// <summary>
        /// Credentials and terminal sent in each gateway request; terminal depends on the currency
        /// given to the constructor.
        /// </summary>
        string secret, merchantId, terminal;
        /// <summary>
        /// True only when the stored "pruebas" value is "true" in any letter case; it selects the
        /// test base and form URLs.
        /// </summary>
        bool ambientePruebas;
        string endpointBase, endpointPaymentForm;

        public const int VERSION = 2;

        /// <summary>
        /// Every configuration key read below must exist, because the Dictionary indexer throws
        /// KeyNotFoundException for a missing key, so an incomplete setup fails here rather than at
        /// payment time.
        /// </summary>
        public GreenPayPaymentsManager(BasePaymentsRepository repository, Guid aplentId, string uid, string currency = "CRC")
        {
            this.repository = repository;
            ResponseUrl = UrlUtils.ToAbsoluteUrl(Config.GetValue("GreenPay", "UrlCallback"));
            this.uid = uid;
            this.aplentId = aplentId;
            var configurations = GetConfigurations(aplentId.ToString(), Providers.GreenPay.ToString());
            secret = configurations["secret"];
            merchantId = configurations["merchant_id"];
            // Exact, case-sensitive match: "USD" and "GTQ" pick their terminals, and any other
            // text, including "usd", falls back to terminal_crc. The terminal chosen here is sent
            // with every request this instance makes, so the manager should be built with the
            // currency its payments use.
            terminal = currency.Equals("USD") ? configurations["terminal_usd"] : currency.Equals("GTQ") ? configurations["terminal_gtq"] : configurations["terminal_crc"];
            RazonSocial = configurations["razon_social"];
            Nit = configurations["nit"];
            EmailContacto = configurations["email"];
            TelefonoContacto = configurations["telefono"];
            NombreAplicacion = configurations["nombre_aplicacion"];
            ambientePruebas = configurations["pruebas"]?.ToLower() == "true";
            endpointBase = DRAROLIO.Core.Web.UrlUtils.ToAbsoluteUrl(Config.GetValue("GreenPay", ambientePruebas ? "UrlBaseTest" : "UrlBase"));
            endpointPaymentForm = DRAROLIO.Core.Web.UrlUtils.ToAbsoluteUrl(Config.GetValue("GreenPay", ambientePruebas ? "UrlRedirectFormTest" : "UrlRedirectForm"));
            // Replaces RestSharp's static serializer strategy, so it affects all SimpleJson
            // serialization in the process, not only this instance, and is reset on each
            // construction.
            RestSharp.SimpleJson.CurrentJsonSerializerStrategy = new Utils.CamelCaseSerializerStrategy();
        }

        #region Iniciar, crear y redireccionar un pago

        /// <summary>
        /// Validates and stores a new payment but does not contact the gateway; the returned
        /// PaymentInfo carries the repository's transaction id, which RedirectToPaymentGateway
        /// needs next.
        /// </summary>
        public PaymentInfo InitPayment(
            string description,
            decimal total,
            string payerDocument,
            string payerFullName,
            string payerEmail,
            string payerCountry,
            string payerAddress,
            Type callback = null,
            string currency = "CRC")
        {
            var paymentInfo = new PaymentInfo
            {
                AplentId = aplentId.ToString(),
                ProcessorName = Providers.GreenPay,
                Description = description,
                Total = total,
                PayerDocument = payerDocument,
                PayerFullName = payerFullName,
                PayerEmail = payerEmail,
                PayerCountry = payerCountry,
                PayerAdress = payerAddress,
                Callback = callback != null ? callback.GetAssemblyQualifiedNameWithoutVersion() : null,
                Currency = currency
            };
            ValidatePayment(paymentInfo);

            // Storage happens only after validation, so a payment rejected by ValidatePayment
            // leaves no transaction behind.
            int transactionId = repository.CreateTransaction(paymentInfo);
            
            paymentInfo.TransactionId = transactionId;
            Logger.Instance.Debug($"Se creó la transacción {transactionId}", "PAGOSONLINECOSTARICA", false);
            return paymentInfo;

        }

        /// <summary>
        /// Posts the payment to the gateway root and, on success, records it as pending before
        /// sending the payer on. With redirectUrl true the form URL is returned; otherwise the
        /// current HTTP response is redirected without ending it and null is returned, and nothing
        /// happens when there is no HttpContext.
        /// </summary>
        public string RedirectToPaymentGateway(PaymentInfo payment, List<object> productsList, bool redirectUrl = false)
        {
            string token = null;
            try
            {
                var client = new RestClient(endpointBase);
                var request = new RestRequest("", Method.POST);
                request.AddHeader("Content-type", "application/json");

                var _request = GetRequestInfo(payment, productsList);
                request.AddJsonBody(_request);

                var response = client.Execute<dynamic>(request);
                CheckForError(response);
                // Reading the token marks the point of no return: failures before it mark the
                // transaction failed in the catch, failures after it only log and rethrow.
                token = response.Data["token"];
                repository.CreatePendingTransaction(payment);
                // The form URL is the configured form endpoint with the session value appended
                // directly, with no separator added.
                string session = endpointPaymentForm + response.Data["session"];
                if (redirectUrl)
                    return session;

                else
                    HttpContext.Current?.Response.Redirect(session, false);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"No se pudo crear la transacción greenPay", "PAGOSONLINECOSTARICA", false);
                Logger.Instance.Error(ex, "PAGOSONLINECOSTARICA");
                // Only when the gateway never returned a token is the stored transaction closed as
                // Fallida; UpdateTransactionInfo then removes any pending record and fires the
                // callback if the status changed.
                if (token.IsNullOrEmpty())
                {
                    var transactionData = repository.GetTransactionDetails(aplentId.ToString(), payment.TransactionId);
                    var payInfo = transactionData.Item1;
                    var details = transactionData.Item2;
                    details.Status = TransactionStatus.Fallida;
                    details.StatusText = details.Error = "Transacción fallida, la transacción no se inicio en greenpay";
                    details.Authorization = "000000";
                    details.Time = DateTime.Now;
                    UpdateTransactionInfo(payInfo, details);
                }
                // Rethrows the original exception after logging, so callers still see the failure.
                throw;
            }
        }

        /// <summary>
        /// Builds the creation request body. orderReference is our transaction id, which
        /// GetGreenPayTransaction later sends back as referenceNumber to find the same payment. For
        /// AplentId A and transaction 57 the callback URL gets A and 57 in place of its
        /// placeholders.
        /// </summary>
        private GreenPayRequestInfo GetRequestInfo(PaymentInfo payment, List<object> productosList)
        {

            var request = new GreenPayRequestInfo
            {
                secret = secret,
                merchantId = merchantId,
                terminal = terminal,
                amount = payment.Total,
                currency = payment.Currency,
                description = payment.Description,
                orderReference = payment.TransactionId.ToString(),
                callback = ResponseUrl.Replace("{aplentId}", aplentId.ToString()).Replace("{transactionId}", payment.TransactionId.ToString()),
                additional = new AdditionalInformation
                {
                    customer = new Customer
                    {
                        name = payment.PayerName,
                        email = payment.PayerEmail,
                        identification = payment.PayerDocument,
                        billingAddress = new AddressData
                        {
                            country = payment.PayerCountry.IsNullOrEmptyThen("CR"),
                            street1 = payment.PayerAdress
                        },
                        shippingAddress = new AddressData
                        {
                            country = payment.PayerCountry.IsNullOrEmptyThen("CR"),
                            street1 = payment.PayerAdress
                        }
                    },
                    products = productosList,
                    details = new object { }
                }
            };




            return request;
        }
        #endregion

        #region Transacciones

        private Dictionary<string, string> GetConfigurations(string aplentId, string processorName)
        {
            return repository.GetConfigurations(aplentId, processorName);
        }

        /// <summary>
        /// Checks run in order and the first failure throws a UserException with a message for the
        /// payer. A total of 0.5 passes the first check and fails the last one with the
        /// minimum-of-1 message; configuration problems are reported only after the payment's own
        /// fields pass.
        /// </summary>
        private void ValidatePayment(PaymentInfo paymentInfo)
        {
            if (paymentInfo.Total <= 0)
                throw new UserException("El valor del pago es incorrecto");
            if (paymentInfo.Description.IsNullOrEmpty())
                throw new UserException("Debe especificar la descripción del pago.");
            if (paymentInfo.PayerEmail.IsNullOrEmpty())
                throw new UserException("Debe de especificar un correo electrónico para realizar la transacción.");
            if (!paymentInfo.PayerEmail.ValidateEmail())
                throw new UserException($"El correo registrado \"{paymentInfo.PayerEmail}\" es incorrecto, por favor verifique e inténtelo nuevamente.");
            if (!Regex.IsMatch(paymentInfo.Currency, "(CRC|USD|GTQ)", RegexOptions.IgnoreCase))
                throw new UserException("El tipo de moneda no es valido para el proceso.");
            if (terminal.IsNullOrEmpty())
                throw new UserException("No es posible realizar el pago, debido a que no se tiene una configuración para la moneda.");
            if (secret.IsNullOrEmpty() || merchantId.IsNullOrEmpty())
                throw new UserException("No es posible realizar el pago, debido a que no se ha configurado correctamente los pagos en línea.");
            if (paymentInfo.Total < 1)
                throw new UserException("El valor del pago debe ser mínimo 1.");
        }

        /// <summary>
        /// Turns a gateway response into an exception at three levels: transport error, an HTTP
        /// status outside 200 to 399, then a code inside the JSON body. A body with code 400 and a
        /// message throws that message, while code 0, code 200 or an empty message passes.
        /// </summary>
        private void CheckForError(IRestResponse response)
        {
            if (response.ErrorException != null)
                throw response.ErrorException;
            else if (response.ResponseStatus != ResponseStatus.Completed)
                throw new Exception(response.Content);
            else if ((int)response.StatusCode < 200 || (int)response.StatusCode > 399)
                throw new Exception(response.Content);
            var content = JsonConvert.DeserializeObject<GreenPayTransaction>(response.Content);
            if (content.code != 0 && !content.message.IsNullOrEmpty())
                if (content.code < 200 || content.code > 399)
                {
                    throw new Exception(content.message);
                }
        }

        public TransactionDetails GetTransactionDetails(PaymentInfo paymentInfo)
        {
            return repository.GetTransactionDetails(paymentInfo.AplentId, paymentInfo.TransactionId).Item2;
        }

        /// <summary>
        /// Reads the stored details before writing the new ones so the old and new status can be
        /// compared. A pending status is only saved; any other status also deletes the pending
        /// record, and the callback fires only on a change, so Pendiente to Aprobada fires once
        /// while Aprobada to Aprobada does not.
        /// </summary>
        public void UpdateTransactionInfo(PaymentInfo paymentInfo, TransactionDetails transactionDetails)
        {
            var oldTransactionDetails = GetTransactionDetails(paymentInfo);
            Logger.Instance.Debug($"La transacción {transactionDetails.Id} fue {transactionDetails.Status}", "PAGOSONLINECOSTARICA", false);
            

            repository.UpdateTransaction(paymentInfo, transactionDetails);

            if (transactionDetails.Status != TransactionStatus.Pendiente)
            {
                repository.DeletePendingTransaction(paymentInfo.AplentId, paymentInfo.TransactionId, false);
                if (oldTransactionDetails.Status != transactionDetails.Status)
                    FireCallback(paymentInfo, transactionDetails, repository);
            }

        }

        /// <summary>
        /// Runs the payer's callback type at most as often as the FiredCallback flag allows; that
        /// flag is updated only for approved payments, so a rejected payment's callback can run
        /// again on a later status change.
        /// </summary>
        private static void FireCallback(PaymentInfo paymentInfo, TransactionDetails details, BasePaymentsRepository repository)
        {
            if (paymentInfo.Callback.IsNullOrEmpty())
                Logger.Instance.Warn($"Pago sin Callback, transacción: {details.Id}", "PAGOSONLINECOSTARICA", false);
            else if (paymentInfo.FiredCallback)
                Logger.Instance.Warn($"Ya se ejecutó anteriormente el callback, transacción: {details.Id}", "PAGOSONLINECOSTARICA", false);
            else
            {
                // An unresolvable name yields null, and IsAssignableFrom(null) is false, so it
                // ends in the "callback incorrecto" warning instead of throwing. The type needs a
                // public parameterless constructor for Activator.CreateInstance.
                var type = Type.GetType(paymentInfo.Callback);
                if (typeof(IPaymentCallback).IsAssignableFrom(type))
                {
                    Logger.Instance.Warn($"Lanzando callback, transacción: {details.Id}", "PAGOSONLINECOSTARICA", false);
                    var caller = (IPaymentCallback)Activator.CreateInstance(type);
                    caller.OnPaymentCompleted(paymentInfo, details);
                    if (details.Status == TransactionStatus.Aprobada)
                        repository.UpdateStatusCallback(paymentInfo);
                }
                else
                    Logger.Instance.Warn($"callback incorrecto, no implementa IPaymentCallback, transacción: {details.Id}", "PAGOSONLINECOSTARICA", false);
            }
        }
        #endregion

        #region Revisar una transacción

        /// <summary>
        /// Queries the gateway by merchant and our transaction id; errors surface through
        /// CheckForError as exceptions.
        /// </summary>
        private GreenPayTransaction GetGreenPayTransaction(int transactionId)
        {
            var client = new RestClient(endpointBase);
            var request = new RestRequest("transactions/get", Method.POST);
            request.AddHeader("Content-type", "application/json");
            var _request = new { merchantId = merchantId, referenceNumber = transactionId.ToString() };
            request.AddJsonBody(_request);
            var response = client.Execute<GreenPayTransaction>(request);
            CheckForError(response);
            return response.Data;
        }

        /// <summary>
        /// Brings one stored transaction up to date with the gateway. With cancel true the rejected
        /// or failed text says the user cancelled it. When paymentInfo.OnlyRead is set the details
        /// are computed and returned but not saved.
        /// </summary>
        public TransactionDetails RecheckTransaction(PaymentInfo paymentInfo, bool cancel = false)
        {
            try
            {

                Logger.Instance.Debug($"Revisando transaccion: {paymentInfo.TransactionId} - aplent: {aplentId}", "PAGOSONLINECOSTARICA", false);
                GreenPayTransaction response = null;
                GreenPayResultTransaction result = null;
                try
                {
                    response = GetGreenPayTransaction(paymentInfo.TransactionId);
                }
                catch (Exception ex)
                {
                    // A failed lookup is replaced by a synthetic response with status "FAILED", an
                    // empty state and the exception message, so the rest of the method still runs;
                    // GetInternalStatus has no case for "FAILED", so such a transaction is treated
                    // as Pendiente.
                    response = new GreenPayTransaction
                    {
                        code = (int)HttpStatusCode.NotFound,
                        status = "FAILED",
                        result = new GreenPayResultTransaction
                        {
                            state = ""
                        },
                        errors = new List<string>
                        {
                            ex.Message
                        }
                    };
                }

                var allData = repository.GetTransactionDetails(aplentId.ToString(), paymentInfo.TransactionId);
                var savedInfo = allData.Item1;
                var details = allData.Item2;
                // The gateway's result state takes priority; the top-level status is used when the
                // state is empty.
                var status = response.result.state.IsNullOrEmptyThen(response.status);
                var internalStatus = GetInternalStatus(status);
                // For a pending status result stays null, so authorization, bank, card and
                // reference fields are cleared, the time becomes now and the payment form becomes
                // DebitCard.
                if (internalStatus != TransactionStatus.Pendiente)
                    result = response.result;

                Logger.Instance.Debug($"Revisando transaccion: {paymentInfo.TransactionId} - status: {status} {result?.transactionError}", "PAGOSONLINECOSTARICA", false);
                string error = null;

                if (new[] { TransactionStatus.Rechazada, TransactionStatus.Fallida }.Contains(internalStatus))
                {
                    if (internalStatus == TransactionStatus.Fallida && !cancel)
                        error = "Transaction " + response.status + " Errors: " + string.Join("-", response.errors);
                    else if (cancel)
                        error = "Transaction " + response.status + ", la transacción ha sido cancelada por el usuario.";
                    else
                        error = "Transaction " + response.result.state + " Errors: " + response.result.transactionError;
                }
                else
                {
                    error = "Transaction " + response.result.state;
                }

                details.Authorization = result?.authorizationID;
                details.Bank = result?.authorizer;
                details.Error = error;
                details.Franchise = GetCardFranchise(result?.creditCardBin);
                details.PaymentForm = GetPaymentForm(result?.creditCardBin);
                details.ReferenceNumber = result?.referenceNumber;
                details.Status = GetInternalStatus(status);
                details.StatusText = error;
                details.Time = result?.date ?? DateTime.Now;
                details.TransactionCode = result?.referenceNumber;
                details.AplentId = aplentId.ToString();

                if (!paymentInfo.OnlyRead)
                    UpdateTransactionInfo(savedInfo, details);

                Logger.Instance.Debug($"Revisando transacción: {paymentInfo.TransactionId} - Actualizada OK", "PAGOSONLINECOSTARICA", false);

                return details;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PAGOSONLINECOSTARICA");
                throw;
            }
        }

        /// <summary>
        /// Case-sensitive match on the gateway text; any other value, including null, is logged and
        /// treated as still pending, which keeps the transaction in the pending list for the next
        /// check.
        /// </summary>
        public TransactionStatus GetInternalStatus(string status)
        {
            switch (status)
            {
                case "approved":
                    return TransactionStatus.Aprobada;
                case "FAIL":
                    return TransactionStatus.Fallida;
                case "not approved":
                    return TransactionStatus.Rechazada;
                default:
                    Logger.Instance.Warn("Estado de transacción desconocido: " + status, "PAGOSONLINECOSTARICA", false);
                    return TransactionStatus.Pendiente;
            }
        }

        /// <summary>
        /// Classifies by leading digits: "4" is VISA, "51" to "55" Mastercard, "34" or "37"
        /// American Express. For example "541234" gives Mastercard and "2221" gives null.
        /// </summary>
        public string GetCardFranchise(string cardNumber)
        {
            if (cardNumber.IsNullOrEmpty())
                return null;
            else if (cardNumber[0] == '4')
                return "VISA";
            else if (Regex.IsMatch(cardNumber, "^5[1-5]"))
                return "Mastercard";
            else if (Regex.IsMatch(cardNumber, "^3(4|7)"))
                return "American Express";
            else
                return null;
        }

        /// <summary>
        /// Any non-empty card prefix counts as credit card; a missing one, as in every pending
        /// check, counts as debit card.
        /// </summary>
        public PaymentForm GetPaymentForm(string creditCardNumber)
        {
            if (!creditCardNumber.IsNullOrEmpty())
                return PaymentForm.CreditCard;
            else
                return PaymentForm.DebitCard;
        }

        #endregion

        #region Tarea periódica, chequear transacciones

        /// <summary>
        /// Groups pending transactions by AplentId and builds one manager per group, so
        /// configuration is loaded once per group and the default CRC terminal is used. An error on
        /// one transaction does not stop the others; the first is rethrown at the end so the job is
        /// reported as failed. A group error, such as a key that is not a Guid or missing
        /// configuration, is logged and skips only that group.
        /// </summary>
        public static void CheckPendingTransactions(BasePaymentsRepository repository, Hangfire.Server.PerformContext context)
        {
            Exception firstException = null;

            var transactions = repository.GetAllPendingTransactions(Providers.GreenPay.ToString());
            context.WriteLine($"Revisando {transactions.Count} transacciones pendientes");
            if (transactions != null && transactions.Count > 0)
            {
                Logger.Instance.Debug($"Revisando {transactions.Count} transacciones pendientes", "PAGOSONLINECOSTARICA", false);
                var agrupedTransactions = transactions.GroupBy(transaction => transaction.AplentId);
                foreach (var group in agrupedTransactions)
                {
                    try
                    {
                        var manager = new GreenPayPaymentsManager(repository, new Guid(group.Key), "");
                        context.WriteLine("Institucion: " + manager.RazonSocial);
                        foreach (var transaction in group)
                        {
                            try
                            {
                                context.WriteLine($"Transacción: {transaction.TransactionId}");  
                                manager.RecheckTransaction(transaction);
                            }
                            catch (Exception ex)
                            {
                                context.WriteLine(Hangfire.Console.ConsoleTextColor.Red, ex.Message);
                                firstException = firstException ?? ex;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        context.WriteLine(Hangfire.Console.ConsoleTextColor.Red, ex.Message);
                        Logger.Instance.Error(ex, "PAGOSONLINECOSTARICA", "Institucion: " + group.Key, false);
                    }

                }

            }
            if (firstException != null)
                throw firstException;
        }
        #endregion

        /// <summary>
        /// The verbatim string keeps the line breaks and leading spaces of the source lines in the
        /// message text.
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
    }
}
