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
            ["ConnectionStrings:Redis"] = "127.0.0.1:6379",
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
