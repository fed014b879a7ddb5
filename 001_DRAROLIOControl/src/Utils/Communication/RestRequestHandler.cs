using RestSharp;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Control.Utils.Communication
{
    /// <summary>
    /// Sends every request of the program to the server at baseUrl. The institution id travels in
    /// the requests that need it, not here.
    /// </summary>
    public class RestRequestHandler
    {
        readonly RestClient client;

        public RestRequestHandler(string baseUrl, string aplentId)
        {
            client = new RestClient(baseUrl);
        }

        /// <summary>
        /// Set by login and sent as a bearer token with every later request.
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// The server's clock, in local time, from the Date header of the last response.
        /// </summary>
        public DateTime? LastServerTime { get; private set; }

        public async Task<IRestResponse<T>> Execute<T>(IRestRequest request, CancellationToken ct = default(CancellationToken))
        {
            var token = AuthToken;
            if (token != null)
                request.AddHeader("Authorization", "Bearer " + token);
            var response = await client.ExecuteAsync<T>(request, ct);
            var date = response.Headers?.FirstOrDefault(h => h.Name == "Date")?.Value?.ToString();
            if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime serverTime))
                LastServerTime = serverTime;
            return response;
        }

        public void LogOff()
        {
            AuthToken = null;
        }
    }
}
