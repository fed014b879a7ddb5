using System;
using System.Net;
using System.Net.NetworkInformation;

namespace DRAROLIO.Control.Utils.Communication
{
    /// <summary>
    /// Checks, on RefreshStatus, each step towards the server: a network, its host name, an answer.
    /// </summary>
    public class ConnectionChecker
    {
        readonly Uri url;

        public ConnectionChecker(string url)
        {
            this.url = new Uri(url);
        }

        public bool IsNetworkEnabled { get; private set; }
        public bool CanConnectToInternet { get; private set; }
        public bool CanConnectToServer { get; private set; }

        public void RefreshStatus()
        {
            IsNetworkEnabled = NetworkInterface.GetIsNetworkAvailable();
            try
            {
                CanConnectToInternet = Dns.GetHostAddresses(url.Host).Length > 0;
            }
            catch (Exception)
            {
                CanConnectToInternet = false;
            }
            try
            {
                var request = WebRequest.CreateHttp(url);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (request.GetResponse()) { }
                CanConnectToServer = true;
            }
            catch (WebException ex)
            {
                // An error status is still an answer from the server.
                CanConnectToServer = ex.Response != null;
                ex.Response?.Dispose();
            }
        }
    }
}
