/*
 * Sends a prompt to a chat-completion endpoint and returns the parsed reply. SendRequestChat
 * checks the API key, builds a POST with a bearer header and a ChatRequest body, and lets
 * CheckForError turn failed responses into exceptions before deserializing. Any exception is
 * logged; a rejected key becomes a readable message.
 */
using DRAROLIO.Core.IA.OpenAI.Models;
using DRAROLIO.Core.Logging;
using RestSharp;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DRAROLIO.Core.IA.OpenAI
{
    public class OpenAIService
    {
        private readonly string _apiKey;

        public OpenAIService(string apiKey)
        {
            this._apiKey = apiKey;
        }

        public async Task<ChatResponse> SendRequestChat(string prompt) 
        {
            try
            {
                // The key is checked per call, not in the constructor, so a service built without
                // a key fails only when used.
                if (_apiKey.IsNullOrEmpty())
                    throw new Exception("No se ha proporcionado una API key válida, asegúrese de ingresar una clave antes de proceder.");

                var apiClient = new RestClient(Config.GetValue("OpenAI", "UrlBase"));

                Logger.Instance.Debug($"Se ejecutará petición para API de GPT. Prompt: '{prompt}'", Enums.CategoryEnum.PETICIONES_IA.ToString());

                // CABECERAS
                RestRequest request = new RestRequest("/chat/completions", Method.POST);
                request.AddHeader("Authorization", $"Bearer {this._apiKey}");

                // BODY
                var requestChat = new ChatRequest(prompt);
                // Serializes to {"model":..., "messages":[{"role":"user","content":prompt}]}.
                request.AddJsonBody(requestChat);

                var response = await apiClient.ExecuteAsync(request);
                // Must run before deserializing, so an error body is never parsed as a
                // ChatResponse.
                CheckForError(response);

                var responseChat = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatResponse>(response.Content);

                // Replies to the prompt "hi" are not logged; every other reply is.
                if (!prompt.Equals("hi"))
                    Logger.Instance.Debug($"Se obtuvo respuesta de la API de GPT. Response: '{responseChat?.MessageChat}'", Enums.CategoryEnum.PETICIONES_IA.ToString());

                return responseChat;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error en la petición para API de GPT. Ex: '{ex.Message}'", Enums.CategoryEnum.PETICIONES_IA.ToString());

                // A rejected key arrives here as the response body that CheckForError put in the
                // message, so a body containing "invalid_api_key" is swapped for a plain message;
                // other errors are rethrown unchanged.
                if(ex.Message.Contains("invalid_api_key"))
                    throw new Exception("La API Key registrada actualmente no es válida.");

                throw;
            }
        }

        /// <summary>
        /// Applies the same three checks as HolidayManager: transport exception, incomplete
        /// response, then status outside 200 to 399.
        /// </summary>
        private void CheckForError(IRestResponse response)
        {
            if (response.ErrorException != null)
                throw response.ErrorException;

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                throw new Exception(response.Content);
            }

            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 399)
            {
                throw new Exception(response.Content);
            }
        }
    }
}
