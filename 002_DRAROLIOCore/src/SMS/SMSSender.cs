/*
 * Sends SMS through several HTTP gateways, queries one of them for delivery state and another for
 * credit, and each gateway has its own group of methods on SMSSender. Callers describe each
 * destination as an SMSRecipient whose Tokens map placeholder markers to that person's values. The
 * Send and SendMasivian overloads turn a single recipient or phone into a list and pass it down to
 * private methods that make the HTTP call. SendBatch, SendGamanet, SendElibom and the Altiria
 * methods build their own requests. Base addresses and some credentials are read from Config at
 * call time, with fallbacks where `??` is given. Replies are deserialized with Newtonsoft into the
 * result classes at the end, and several wrappers log failures under the SMS category before
 * rethrowing.
 */
using Newtonsoft.Json;
using DRAROLIO.Core.Logging;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace DRAROLIO.Core.SMS
{
    /// <summary>
    /// One destination: the phone, a name, tracking ids that SendBatch and SendGamanet attach to
    /// outgoing messages or results, and Tokens. The keys of Tokens are the exact markers to
    /// replace in the text, which for Send is the full "##Name##" form, and the values are this
    /// recipient's substitutions.
    /// </summary>
    public class SMSRecipient
    {
        /// <summary>
        /// Starts Tokens as an empty dictionary, so the token loops elsewhere see no entries rather
        /// than null when the caller passes no dictionary.
        /// </summary>
        private SMSRecipient()
        {
            this.Tokens = new Dictionary<string, string>();
        }

        public SMSRecipient(string celular, string nombre, int? tra_consecutivoP = null, int? tra_cam_consecutivo = null, string aplentID = null, Dictionary<string, string> tokens = null) : this()
        {
            this.Celular = celular;
            this.Nombre = nombre;
            this.tra_cam_consecutivo = tra_cam_consecutivo;
            this.tra_consecutivoP = tra_consecutivoP;
            this.aplentId = aplentID;
            // A passed dictionary is stored by reference, not copied, so the caller's later
            // changes to it show through here.
            if (tokens != null) this.Tokens = tokens;
        }

        public string Celular { get; set; }
        public string Nombre { get; set; }
        public Dictionary<string, string> Tokens { get; set; }

        /// <summary>
        /// Builds a dynamic object with one member per token key plus PhoneNumber. For example,
        /// Tokens {"##Nombre##":"Ana"} with Celular "300" gives the members "##Nombre##" = "Ana"
        /// and PhoneNumber = "300".
        /// </summary>
        public object GetRecipient()
        {
            // https://stackoverflow.com/questions/450005/anonymous-objecttype-to-dictionarystring-object-or-simpledictionary
            dynamic recipient = new ExpandoObject();
            foreach (KeyValuePair<string, string> token in this.Tokens)
            {
                (recipient as IDictionary<string, object>).Add(token.Key, token.Value);
            }
            // Set after the tokens are added, so a token keyed PhoneNumber is overwritten by the
            // phone.
            recipient.PhoneNumber = this.Celular;

            return recipient;
        }

        public int? tra_consecutivoP { get; set; }
        public int? tra_cam_consecutivo { get; set; }
        public string aplentId { get; set; }
    }

    public class SMSSender
    {
        /// <summary>
        /// Lazy match, so each marker is found separately: "##A## y ##B##" yields "##A##" and
        /// "##B##" rather than one match that spans both.
        /// </summary>
        private const string REGEX_TOKEN_DRAROLIO = "##.*?##";

        /// <summary>
        /// Read from Config once, when the sender is created. Both Altiria methods use it as their
        /// base address.
        /// </summary>
        string UrlClient = Config.GetValue("SMS.UrlAltiria") ?? "https://www.altiria.net";

        string formatTokens = "@{0}";

        public SMSSender()
        {
        }


        /// <summary>
        /// Wraps the single recipient in a list so that token handling lives only in the list
        /// overload.
        /// </summary>
        public async Task<ResultadoTransaccion> Send(SMSRecipient recipient, string msg)
        {
            return await Send(new List<SMSRecipient>()
            {
                recipient
            }, msg);
        }

        /// <summary>
        /// Goes through the phone-list overload, which sends the text as given with no token
        /// substitution.
        /// </summary>
        public async Task<ResultadoTransaccion> Send(string phone, string msg)
        {
            List<string> listado = new List<string>()
            {
                phone
            };
            return await Send(listado, msg);
        }

        /// <summary>
        /// Realiza un envio SMS a través de Inalambria API. Permite el envio de tokens de bases de datos distintas a la introducida en el sistema.
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task<ResultadoTransaccion> Send(List<SMSRecipient> recipients, string msg)
        {
            // The markers are collected before msg is rewritten, because after the replacement the
            // ## form is gone and nothing would match.
            MatchCollection matches = Regex.Matches(msg, SMSSender.REGEX_TOKEN_DRAROLIO);
            // Rewrites each marker to @{Name}, matching the keys written into each destination
            // object below. For example, "Hola ##Nombre##" becomes "Hola @{Nombre}".
            msg = Regex.Replace(msg, SMSSender.REGEX_TOKEN_DRAROLIO, match =>
            {
                return "@{" + match.Value.Replace("##", "") + "}";
            });

            List<string> datosMensaje = new List<string>();
            // Each recipient becomes one JSON object as text, keyed by the marker names without ##
            // plus PhoneNumber, e.g. {"Nombre":"Ana","PhoneNumber":"300"}.
            foreach (SMSRecipient recipient in recipients)
            {
                StringBuilder objeto = new StringBuilder();
                objeto.Append("{");
                foreach (var token in matches)
                {
                    // Tokens is indexed with the full "##Name##" match, so every recipient needs
                    // that exact key or a KeyNotFoundException is thrown. Names and values are
                    // written as JSON strings, escaped.
                    objeto.Append(JsonConvert.ToString(token.ToString().Replace("##", "")) + ":" + JsonConvert.ToString(recipient.Tokens[token.ToString()]) + ",");
                }
                // The phone is a JSON string too, so a plus sign or spaces keep the array valid.
                objeto.Append("\"PhoneNumber\":" + JsonConvert.ToString(recipient.Celular));
                objeto.Append("}");
                datosMensaje.Add(objeto.ToString());
            };

            // The objects are joined into JSON array text and kept as a string. As a result,
            // destinations is serialized as a single string value inside the request body, not as
            // a nested array.
            string finalJson = "[" + String.Join(",", datosMensaje) + "]";
            // The phone-list overload sends encoding 1 instead.
            var body = new
            {
                text = msg,
                encoding = 2, /* codificacion utf8 */
                destinations = finalJson
            };
            return await Send(body);
        }

        /// <summary>
        /// Shared by both Send paths. Builds a new RestClient per call from the UrlApi setting,
        /// posts body as JSON to MTMessage with Basic credentials, and deserializes the raw
        /// response content.
        /// </summary>
        private async Task<ResultadoTransaccion> Send(object body)
        {
            try
            {
                Logger.Instance.Debug($"Se inicia el envio de la campaña: {SerializeToString(body)}", "SMS");

                RestClient client = new RestClient(Config.GetValue("Inalambria", "UrlApi"));
                string user = Config.GetValue("Inalambria", "User");
                string password = Config.GetValue("Inalambria", "Password");
                // Base64 of "user:password". For example, user "u" and password "p" encode "u:p"
                // to "dTpw". Passing "Basic" as the token type makes the Authorization header read
                // "Basic dTpw".
                string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password));
                client.Authenticator =
                    new RestSharp.Authenticators.OAuth2AuthorizationRequestHeaderAuthenticator(token, "Basic");


                RestRequest req = new RestRequest("MTMessage", RestSharp.Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.RequestFormat = DataFormat.Json;
                req.AddJsonBody(body);
                IRestResponse<ResultadoTransaccion> response = await client.ExecuteAsync<ResultadoTransaccion>(req);
                // The typed response from ExecuteAsync is not read; the result comes from
                // Newtonsoft on the raw content. An empty body gives null, and a body that is not
                // JSON throws, which the catch below logs.
                var result = JsonConvert.DeserializeObject<ResultadoTransaccion>(response.Content);

                Logger.Instance.Debug($"Se finaliza el envio de la campaña: {SerializeToString(result)}", "SMS");

                return result;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "SMS");
                // A bare throw keeps the original stack trace for the caller; the other wrappers
                // in this class use the same pattern.
                throw;
            }

        }


        /// <summary>
        /// Enviar campañas - Nueva integracion de inalambria mas eficiente
        /// </summary>
        /// <param name="recipients"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task<ResultadoTransaccion> SendBatch(List<SMSRecipient> recipients, string msg)
        {
            try
            {
                // This check's exception, like a failed block's, reaches the caller.
                if (recipients == null || recipients.Count == 0) throw new UserException("No se puede enviar la campaña sin destinatarios.", "0");

                // Sorting into a new list means the removals below never touch the caller's list,
                // and the blocks are cut from the sequence ordered by phone.
                recipients = recipients.OrderBy(m => m.Celular).ToList();

                Int32 cantidadBloques = 1;
                // Rounds up to whole blocks of 250. For example, 600 recipients give 2.4, so 3
                // blocks of 250, 250 and 100.
                cantidadBloques = (Int32)Math.Ceiling(recipients.Count / Convert.ToDecimal(250));
                // The loop runs while cantidadBloques, which counts down, is at least 1. Each pass
                // takes the first 250 of the remaining recipients. Only the last block's reply is
                // returned; the replies of earlier blocks are dropped.
                for (Int32 bloque = 1; cantidadBloques >= 1; bloque++)
                {
                    var destinatariosParciales = recipients.Take(250).ToList();
                    List<SMSinalambriamessageViewModel> detinatarios = new List<SMSinalambriamessageViewModel>();
                    foreach (var item in destinatariosParciales)
                    {
                        string mensajeDestinatario = msg;
                        foreach (KeyValuePair<string, string> token in item.Tokens)
                        {
                            // Keys are replaced literally wherever they occur, so a key must carry
                            // its own delimiters. A null token value throws at ToString.
                            mensajeDestinatario = mensajeDestinatario.Replace(token.Key.ToString(), token.Value.ToString());
                        }
                        // Serialized into callbackData below, so the campaign, tracking and app
                        // ids go out with each message. Parts are counted in 160-character units
                        // rounded up: 161 characters give 2, and an empty text gives 0. A null id
                        // becomes an empty string through Nullable ToString.
                        var objCallbackData =
                        new
                        {
                            // Envio del id de la campaña
                            consecutivoP = item.tra_cam_consecutivo.ToString(),
                            // Envio del id del tracking para guardar la respuesta al envio
                            transaccionId = item.tra_consecutivoP.ToString(),
                            origenEnvio = "V-1-DRAROLIO-Batch-Inalambria",
                            // Id para la aplicacion movil V3
                            appNotificationId = item.aplentId,
                            //Cantidad de partes del mensaje
                            cantidadPartesMensaje = ((Int32)Math.Ceiling(mensajeDestinatario.Length / new decimal(160))).ToString()
                        };
                        // Each recipient is a separate message with a single destination, which
                        // lets every entry in one batch carry its own text and messageId.
                        SMSinalambriamessageViewModel des = new SMSinalambriamessageViewModel()
                        {
                            from = "DRAROLIO",
                            destinations = new List<SMSinalambriadestinationsViewModel>()
                            {
                                new SMSinalambriadestinationsViewModel()
                                {
                                    to = item.Celular,
                                    messageId = item.tra_consecutivoP.ToString() //Con esto inalambria nos envia en el callback el tra_consecutivoP
                }
                            },
                            tra_cam_consecutivo = item.tra_cam_consecutivo,
                            text = mensajeDestinatario,
                            flash = false,
                            intermediateReport = false,
                            notifyUrl = "https://campaigns.example/SMS/Campanias/Sms/Callback",
                            notifyContentType = "application/json",
                            callbackData = SerializeToString(objCallbackData)
                        };
                        detinatarios.Add(des);
                        // Removing from the sorted copy is what moves the next Take(250) on to the
                        // following block. destinatariosParciales is a separate list, so this
                        // foreach is not disturbed.
                        recipients.Remove(item);
                    }
                    // bulkId joins the first recipient's campaign id, its aplentId and the number
                    // of blocks still pending. With campaign 7, app "x" and 3 blocks, the ids are
                    // "7-x-3", then "7-x-2", then "7-x-1".
                    SMSinalambriaBatchViewModel bloqueEnvios = new SMSinalambriaBatchViewModel()
                    {
                        messages = detinatarios,
                        bulkId = string.Format("{0}-{1}-{2}", destinatariosParciales.First().tra_cam_consecutivo.ToString(), destinatariosParciales.First().aplentId, cantidadBloques)
                    };
                    // Sending the last block is the method's normal exit, and its reply becomes
                    // the result.
                    if (cantidadBloques == 1)
                    {
                        return await SendBatch(bloqueEnvios);
                    }
                    await SendBatch(bloqueEnvios);
                    cantidadBloques = cantidadBloques - 1;

                }
            }
            catch (Exception)
            {
                throw;
            }

            return new ResultadoTransaccion();

        }

        /// <summary>
        /// Posts one block to MTMessage/massive at the UrlRest address with Basic credentials. The
        /// batch is first turned into JSON text with SerializeToString, and that text is handed to
        /// the request. The reply is deserialized from the raw content.
        /// </summary>
        private async Task<ResultadoTransaccion> SendBatch(SMSinalambriaBatchViewModel body)
        {
            try
            {
                var messages = SerializeToString(body);

                RestClient client = new RestClient(Config.GetValue("Inalambria", "UrlRest") ?? "https://restaws.inalambria.com/");
                string user = "INALAMBRIA_USER";
                string password = "INALAMBRIA_PASSWORD";
                string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password));
                client.Authenticator =
                    new RestSharp.Authenticators.OAuth2AuthorizationRequestHeaderAuthenticator(token, "Basic");


                RestRequest req = new RestRequest("/MTMessage/massive", RestSharp.Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.RequestFormat = DataFormat.Json;
                req.AddBody(messages);
                IRestResponse<object> response = await client.ExecuteTaskAsync<Object>(req);
                var result = JsonConvert.DeserializeObject<ResultadoTransaccion>(response.Content);

                DRAROLIO.Core.Logging.Logger.Instance.Debug("Se finaliza el envio de la campaña: " + SerializeToString(result), "SMS");

                return result;

            }
            catch (Exception e)
            {
                DRAROLIO.Core.Logging.Logger.Instance.Error(e, "SMS");
                throw;
            }
        }

        /// <summary>
        /// Realiza un envio SMS a través de Inalambria API
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task<ResultadoTransaccion> Send(List<string> phones, string msg)
        {
            // Joins the phones with hyphens into one destinations string, so ["300","301"] gives
            // "300-301". The text is sent unchanged, with encoding 1 and no token handling.
            var body = new
            {
                text = msg,
                encoding = 1,
                destinations = string.Join("-", phones)
            };
            return await Send(body);
        }
        /// <summary>
        /// Se conecta con Inalambria para verificar el estado de una transaccion enviada
        /// </summary>
        /// <param name="idTransaccion"></param>
        /// <returns></returns>
        public async Task<List<ResultadosTransaccionEstados>> ValidarEstados(string idTransaccion)
        {
            try
            {
                RestClient client = new RestClient(Config.GetValue("Inalambria", "UrlRest") ?? "https://restaws.inalambria.com");
                string user = "INALAMBRIA_USER";
                string password = "INALAMBRIA_PASSWORD";
                string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password));
                client.Authenticator =
                    new RestSharp.Authenticators.OAuth2AuthorizationRequestHeaderAuthenticator(token, "Basic");
                // idTransaccion is concatenated into the query exactly as given.
                RestRequest req = new RestRequest("MTMessage?idrequest=" + idTransaccion, RestSharp.Method.GET);
                req.AddHeader("Content-Type", "application/json");
                req.RequestFormat = DataFormat.Json;
                IRestResponse<Object> response = await client.ExecuteTaskAsync<Object>(req);
                
                // Expects a JSON array with one state per phone. An empty body gives null rather
                // than an empty list.
                List<ResultadosTransaccionEstados> result =
                    JsonConvert.DeserializeObject<List<ResultadosTransaccionEstados>>(response.Content);
                return result;
            }
            catch (Exception e)
            {
                DRAROLIO.Core.Logging.Logger.Instance.Error(e, "SMS");
                throw;
            }

        }


        #region Inicio de metodos SMS Masivian

        /// <summary>
        /// Wraps the single recipient in a list for the token-aware overload.
        /// </summary>
        public async Task<ResultadoTransaccion> SendMasivian(SMSRecipient recipient, string msg)
        {
            return await SendMasivian(new List<SMSRecipient>()
            {
                recipient
            }, msg);
        }

        /// <summary>
        /// Goes straight to URL building, with no token substitution.
        /// </summary>
        public async Task<ResultadoTransaccion> SendMasivian(string phone, string msg)
        {
            List<string> listado = new List<string>()
            {
                phone
            };
            return await SendMasivian(listado, msg);
        }

        public async Task<ResultadoTransaccion> SendMasivian(List<SMSRecipient> recipients, string msg)
        {
            // The untouched text is kept because the sends below substitute each recipient's token
            // keys into it directly. Recipients are sent one at a time, each awaited before the
            // next.
            string original = msg;
            MatchCollection matches = Regex.Matches(msg, SMSSender.REGEX_TOKEN_DRAROLIO);
            msg = Regex.Replace(msg, SMSSender.REGEX_TOKEN_DRAROLIO, match =>
            {
                return "@{" + match.Value.Replace("##", "") + "}";
            });

            List<string> datosMensaje = new List<string>();
            foreach (SMSRecipient recipient in recipients)
            {
                StringBuilder objeto = new StringBuilder();
                objeto.Append("{");
                foreach (var token in matches)
                {
                    objeto.Append("\"" + token.ToString().Replace("##", "") + "\":\"" + recipient.Tokens[token.ToString()] + "\",");
                }
                objeto.Append("\"PhoneNumber\":" + recipient.Celular);
                objeto.Append("}");
                datosMensaje.Add(objeto.ToString());
            };

            string finalJson = "[" + String.Join(",", datosMensaje) + "]";
            var body = new
            {
                text = msg,
                encoding = 2, /* codificacion utf8 */
                destinations = finalJson
            };
            // Each recipient gets the text with its own token values through the URL template.
            foreach (SMSRecipient recipient in recipients)
                await SendMasivian(new List<string>() { recipient.Celular }, recipient.Tokens.Aggregate(original, (m, t) => m.Replace(t.Key, t.Value)));
            // Always returns null, so callers of this path get no gateway result.
            return null;
        }

        /// <summary>
        /// Realiza un envio SMS a través de MASSIVIAN API
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task<ResultadoTransaccion> SendMasivian(List<string> phones, string msg)
        {
            // Builds one GET URL per phone from the template. Only the message is URL-encoded, so
            // "Hola Ana" becomes "Hola+Ana", while the phone is inserted as given.
            List<String> listado = new List<String>();
            string template = (Config.GetValue("Masivian", "UrlApi") ?? "https://api.masiv.co") + "/SmsHandlers/sendhandler.ashx?action=sendmessage&username=MASIVIAN_USER&password=MASIVIAN_PASSWORD&recipient={0}&messagedata={1}&longMessage=true&flash=false&premium=false";
            foreach (string item in phones)
            {
                listado.Add(string.Format(template, item, HttpUtility.UrlEncode(msg)));
            }
            return await SendMasivian(listado);
        }


        /// <summary>
        /// Runs synchronously despite returning a Task. Parallel.ForEach blocks until every URL has
        /// been requested, with at most twice the processor count running at once, e.g. 8 on four
        /// cores.
        /// </summary>
        private async Task<ResultadoTransaccion> SendMasivian(List<string> sms)
        {
            try
            {
                Parallel.ForEach(sms, new ParallelOptions() { MaxDegreeOfParallelism = (Environment.ProcessorCount * 2) },
                item =>
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item);
                    request.Method = "GET";
                    string responseStr = String.Empty;

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseStr = reader.ReadToEnd();
                        }
                        // Greedy match from the first '<' to the last '>' on that same line,
                        // because . does not cross newlines. Parse succeeds only if that span is
                        // well-formed XML.
                        Match m = Regex.Match(responseStr, @"<.*>");
                        XDocument doc = XDocument.Parse(m.Value);
                        // Only the first recipient, statuscode and statusmessage elements are
                        // read, and only to debug output. First throws if any of them is missing.
                        Debug.WriteLine("MENSAJE ENVIADO - " + doc.Descendants("recipient").First().Value);
                        Debug.WriteLine(doc.Descendants("statuscode").First().Value);
                        Debug.WriteLine(doc.Descendants("statusmessage").First().Value);
                    }
                });
                return null;
            }
            catch (Exception e)
            {
                // A failure in any request reaches here as an AggregateException from
                // Parallel.ForEach, and no new requests start after it.
                DRAROLIO.Core.Logging.Logger.Instance.Error(e, "SMS");
                throw;
            }

        }


        #endregion
        #region Inicio de metodos SMS Eliborn

        /// <summary>
        /// Blocks on .Result instead of awaiting. A non-success status throws from
        /// EnsureSuccessStatusCode, and like a timeout after 60 seconds, it is logged and rethrown.
        /// </summary>
        public void SendElibom(List<string> phones, string msg)
        {
            try
            {
                string user = Config.GetValue("SMS.UserEliborn");
                string APIKEY = Config.GetValue("SMS.ApiKeyEliborn");
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(Config.GetValue("SMS.UrlEliborn") ?? "https://www.elibom.com");
                client.Timeout = TimeSpan.FromSeconds(60);
                // Elibom takes the account user and its API key as Basic credentials, and the
                // numbers comma separated in a single "destination" field.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + APIKEY)));
                HttpContent content = new StringContent(SerializeToString(new { destination = string.Join(",", phones), text = msg }), Encoding.UTF8, "application/json");
                var response = client.PostAsync("/messages", content).Result;
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                DRAROLIO.Core.Logging.Logger.Instance.Error(e, "SMS");
                throw;
            }

        }

        #endregion
        #region Inicio de metodos SMS Altiria

        /// <summary>
        /// Posts a form with one repeated dest field per phone, so two phones give
        /// dest=300&amp;dest=301, followed by the text and concat=true.
        /// </summary>
        public void SendAltiria(List<string> phones, string msg)
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(this.UrlClient);
            client.Timeout = TimeSpan.FromSeconds(60);
            string DomainId = Config.GetValue("SMS.DomainId");
            string Login = Config.GetValue("SMS.Login");
            string Password = Config.GetValue("SMS.Password");
            List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
            postData.Add(new KeyValuePair<string, string>("cmd", "sendsms"));
            postData.Add(new KeyValuePair<string, string>("domainId", DomainId));
            postData.Add(new KeyValuePair<string, string>("login", Login));
            postData.Add(new KeyValuePair<string, string>("passwd", Password));
            foreach (string item in phones)
            {
                postData.Add(new KeyValuePair<string, string>("dest", item));
            }
            postData.Add(new KeyValuePair<string, string>("msg", msg));
            postData.Add(new KeyValuePair<string, string>("concat", "true"));
            HttpContent content = new FormUrlEncodedContent(postData);
            string err = "";
            string resp = "";
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/api/http");
                request.Content = content;
                content.Headers.ContentType.CharSet = "UTF-8";
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                // Blocks on .Result. Only failures to send or to read the reply throw, and they
                // propagate to the caller without being logged.
                var response = client.SendAsync(request).Result;
                Task<string> responseString = response.Content.ReadAsStringAsync();
                resp = responseString.Result;
            }
            catch (Exception e)
            {
                err = e.Message;
                throw;
            }
        }
        /// <summary>
        /// Consulta al API de Altiria el saldo cargador en la plataforma.
        /// No arroja mensajes informativos.
        /// </summary>
        /// <returns></returns>
        public string getCreditAvailableAltiria()
        {
            // The same form post as SendAltiria, but with cmd getcredit and no destinations. The
            // raw reply text is returned unparsed.
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(this.UrlClient);
            client.Timeout = TimeSpan.FromSeconds(60);
            string DomainId = Config.GetValue("SMS.DomainId");
            string Login = Config.GetValue("SMS.Login");
            string Password = Config.GetValue("SMS.Password");
            List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
            postData.Add(new KeyValuePair<string, string>("cmd", "getcredit"));
            postData.Add(new KeyValuePair<string, string>("domainId", DomainId));
            postData.Add(new KeyValuePair<string, string>("login", Login));
            postData.Add(new KeyValuePair<string, string>("passwd", Password));
            HttpContent content = new FormUrlEncodedContent(postData);
            string err = "";
            string resp = "";
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/api/http");
                request.Content = content;
                content.Headers.ContentType.CharSet = "UTF-8";
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                var response = client.SendAsync(request).Result;
                Task<string> responseString = response.Content.ReadAsStringAsync();
                resp = responseString.Result;
                return resp;
            }
            catch (Exception e)
            {
                err = e.Message;
                throw;
            }
        }

        #endregion
        #region Inicio de metodos Gamanet

        /// <summary>
        /// Substitutes each recipient's token keys into its own copy of msg, as SendBatch does,
        /// then sends the list through the overload below.
        /// </summary>
        public async Task<List<ResultadoTransaccionGamanet>> SendGamanet(List<SMSRecipient> recipients, string msg)
        {
            List<SMSDestinatariosGamanet> detinatarios = new List<SMSDestinatariosGamanet>();
            foreach (var item in recipients)
            {
                string mensajeDestinatario = msg;
                foreach (KeyValuePair<string, string> token in item.Tokens)
                {
                    mensajeDestinatario = mensajeDestinatario.Replace(token.Key.ToString(), token.Value.ToString());
                }
                SMSDestinatariosGamanet des = new SMSDestinatariosGamanet()
                {
                    Celular = item.Celular,
                    mensaje = mensajeDestinatario,
                    tra_cam_consecutivo = item.tra_cam_consecutivo,
                    tra_consecutivoP = item.tra_consecutivoP
                };
                detinatarios.Add(des);
            }
            return await SendGamanet(detinatarios);
        }

        public async Task<List<ResultadoTransaccionGamanet>> SendGamanet(List<SMSDestinatariosGamanet> destinatarios)
        {
            List<ResultadoTransaccionGamanet> resultadoFinal = new List<ResultadoTransaccionGamanet>();
            // Sends one form post per destination, in sequence and blocking, each with its own
            // HttpClient and a 160-second timeout. The results keep the input order.
            foreach (var item in destinatarios)
            {
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(Config.GetValue("Gamanet", "UrlApi") ?? "https://api2.gamanet.pe/"); ;
                client.Timeout = TimeSpan.FromSeconds(160);
                //{ "failure":"false","uniqueid":"HA6B130C6979316524","description":"Mensaje enviado","message":"success"}
                string apikey = "GAMANET_API_KEY"; // Api KEY de conexion permanente
                string apicard = "GAMANET_API_CARD"; // Api Card

                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();

                postData.Add(new KeyValuePair<string, string>("apikey", apikey));
                postData.Add(new KeyValuePair<string, string>("apicard", apicard));
                postData.Add(new KeyValuePair<string, string>("smsnumber", item.Celular));
                postData.Add(new KeyValuePair<string, string>("smstext", item.mensaje));
                HttpContent content = new FormUrlEncodedContent(postData);
                string err = "";
                string resp = "";
                try
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/smssend");
                    request.Content = content;
                    content.Headers.ContentType.CharSet = "UTF-8";
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    var response = client.SendAsync(request).Result;
                    Task<string> responseString = response.Content.ReadAsStringAsync();
                    resp = responseString.Result;

                    // An empty reply body deserializes to null.
                    ResultadoTransaccionGamanet respuestaGamanet = JsonConvert.DeserializeObject<ResultadoTransaccionGamanet>(resp);
                    // The tracking fields are copied only when both ids are present. If either is
                    // null, the reply is kept without them.
                    if (item.tra_consecutivoP != null && item.tra_cam_consecutivo != null)
                    {
                        respuestaGamanet.tra_consecutivoP = item.tra_consecutivoP;
                        respuestaGamanet.tra_cam_consecutivo = item.tra_cam_consecutivo;
                        respuestaGamanet.tra_destinatario_celular = item.Celular;
                    }
                    resultadoFinal.Add(respuestaGamanet);
                }
                catch (Exception e)
                {
                    err = e.Message;
                    // The first failing destination ends the loop: the results gathered so far are
                    // dropped and the remaining destinations are not sent.
                    throw;
                }
            }
            return resultadoFinal;
        }

        #endregion
        /// <summary>
        /// Uses default Newtonsoft settings. It serves for log text, callbackData and batch bodies.
        /// </summary>
        private string SerializeToString(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }
    }
    #region Clases Resultado SMS
    /// <summary>
    /// Filled by name from the gateway's JSON. Every field is a string, so a JSON number or boolean
    /// in them is converted to text.
    /// </summary>
    public class ResultadoTransaccion
    {
        public string Error { get; set; }
        public string ErrorDetails { get; set; }
        public string MessageText { get; set; }
        public string Status { get; set; }
        public string Success { get; set; }
        public string TransactionNumber { get; set; }

    }
    #region SMS Gamanet - Clases

    /// <summary>
    /// One entry per phone in the list that ValidarEstados returns.
    /// </summary>
    public class ResultadosTransaccionEstados
    {
        public string PhoneNumber { get; set; }
        public string State { get; set; }
        public string StateDescription { get; set; }
    }
    /// <summary>
    /// A per-recipient message for SendGamanet after token substitution, carrying the tracking ids
    /// copied from SMSRecipient.
    /// </summary>
    public class SMSDestinatariosGamanet
    {
        public string Celular { get; set; }
        public string mensaje { get; set; }
        public Int32? tra_consecutivoP { get; set; }
        public Int32? tra_cam_consecutivo { get; set; }
    }
    /// <summary>
    /// message, uniqueid and description come from the gateway reply; SendGamanet sets the tra_
    /// fields locally.
    /// </summary>
    public class ResultadoTransaccionGamanet
    {
        public string message { get; set; }
        public string uniqueid { get; set; }
        public string description { get; set; }
        public Int32? tra_consecutivoP { get; set; }
        public Int32? tra_cam_consecutivo { get; set; }
        public string tra_destinatario_celular { get; set; }
    }
    #endregion

    #endregion
}
