using System.Collections.Generic;
using DRAROLIO.Core;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void GetValue_ReadsCategoryAndName()
        {
            TestSettings.Apply(new Dictionary<string, string> { ["Sample.Count"] = "7" });
            Assert.Equal(7, Config.GetValue<int>("Sample", "Count"));
        }
    }
}
