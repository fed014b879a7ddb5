using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Control.Utils
{
    public static class WebHelper
    {
        static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// The Last-Modified of a HEAD request, in local time; null when the server does not tell.
        /// </summary>
        public static async Task<DateTime?> GetLastModified(string url, CancellationToken ct)
        {
            using (var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), ct).ConfigureAwait(false))
                return response.Content.Headers.LastModified?.LocalDateTime;
        }

        public static DateTime? GetLastModifiedNo(string url, CancellationToken ct)
        {
            return Core.AsyncHelpers.RunSync(() => GetLastModified(url, ct));
        }
    }
}
