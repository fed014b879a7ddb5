using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace DRAROLIO.Core.Tests
{
    /// <summary>
    /// What the stand-in web APIs (stubs/WebApis) accepted, by service name.
    /// </summary>
    public static class WebApisReceived
    {
        private static readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };

        public static JArray Of(string service) => JArray.Parse(http.GetStringAsync("_received/" + service).Result);

        public static void Clear(string service) => http.DeleteAsync("_received/" + service).Result.EnsureSuccessStatusCode();
    }
}
