using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Xunit;

// Config is process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAROLIO.Core.Tests
{
    /// <summary>
    /// The settings the tests read, given to Config as an in-memory configuration: they point the
    /// library at the services and stand-ins that test.sh starts on this machine.
    /// </summary>
    public static class TestSettings
    {
        public static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["Logging.Level"] = "Debug",
            ["ConnectionStrings:Redis"] = "127.0.0.1:6379,abortConnect=false",
            ["ConnectionStrings:AzureStorage"] = "UseDevelopmentStorage=true",
            ["S3.ServiceUrl"] = "https://localhost:5000",
            ["S3.AccessKey"] = "testing",
            ["S3.SecretAccessKey"] = "testing",
            // Mail, OpenAI, holidays and SMS go to the stand-in web APIs (stubs/WebApis).
            ["Mailing.ApiKey"] = "SG.tests.key",
            ["Mailing.Host"] = "http://127.0.0.1:5080",
            ["Mailing.TemplatesPath"] = "Data/Mail",
            ["OpenAI.UrlBase"] = "http://127.0.0.1:5080/v1",
            ["Holidays.UrlBase"] = "http://127.0.0.1:5080",
            ["Inalambria.UrlApi"] = "http://127.0.0.1:5080",
            ["Inalambria.UrlRest"] = "http://127.0.0.1:5080",
            ["Inalambria.User"] = "drarolio",
            ["Inalambria.Password"] = "clave",
            ["Masivian.UrlApi"] = "http://127.0.0.1:5080",
            ["Gamanet.UrlApi"] = "http://127.0.0.1:5080",
            ["SMS.UrlAltiria"] = "http://127.0.0.1:5080",
            ["SMS.DomainId"] = "drarolio",
            ["SMS.Login"] = "drarolio",
            ["SMS.Password"] = "clave",
            ["SMS.UrlEliborn"] = "http://127.0.0.1:5080",
            ["SMS.UserEliborn"] = "envios@example.com",
            ["SMS.ApiKeyEliborn"] = "clave",
            // Media Services: the stand-in client, signed in at the stand-in token endpoint on
            // https://localhost, whose known app test.sh gives it. Tenant "adfs" makes the authority
            // https://localhost/adfs, which ADAL takes for AD FS and so asks no instance discovery.
            ["Azure.AuthenticationEndpoint"] = "https://localhost/",
            ["Azure.TenantId"] = "adfs",
            ["Azure.ClientId"] = "media-app",
            ["Azure.ClientSecret"] = "media-app-secret",
            ["Azure.Subscription"] = "00000000-0000-0000-0000-000000000001",
            ["Azure.MediaServicesResourceGroup"] = "media",
            ["Azure.MediaServicesAccountName"] = "drarolio",
            ["Azure.MediaServicesCDN"] = "cdn.localhost",
            ["ConnectionStrings:MasterDB"] = "Data Source=127.0.0.1,1433;Initial Catalog=MasterDB;User ID=sa;Password=sa",
        };

        /// <summary>
        /// Gives Config the defaults, with the given values over them.
        /// </summary>
        public static void Apply(IDictionary<string, string> values = null)
        {
            var all = new Dictionary<string, string>(Defaults);
            if (values != null)
            {
                foreach (var pair in values) all[pair.Key] = pair.Value;
            }
            Config.SetConfigurationSettings(new ConfigurationBuilder().AddInMemoryCollection(all).Build());
        }
    }
}
