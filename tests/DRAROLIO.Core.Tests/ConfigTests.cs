/*
 * Checks that Config reads values stored as Category.Name with typed conversion, and connection
 * strings stored under ConnectionStrings-prefixed keys, once TestSettings.Apply has loaded them.
 */
using System.Collections.Generic;
using DRAROLIO.Core;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void GetValue_ReadsCategoryAndNameTypedAndConnectionStrings()
        {
            TestSettings.Apply(new Dictionary<string, string>
            {
                ["Sample.Count"] = "7",
                ["ConnectionStrings:Main"] = "Server=db;Initial Catalog=Main",
            });

            Assert.Equal(7, Config.GetValue<int>("Sample", "Count"));
            // A missing key yields the type's default: null for int? and 0 for int.
            Assert.Null(Config.GetValue<int?>("Sample", "Missing"));
            Assert.Equal(0, Config.GetValue<int>("Sample", "Missing"));
            Assert.Equal("Server=db;Initial Catalog=Main", Config.GetConnectionString("Main"));
        }
    }
}
