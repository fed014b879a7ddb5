/*
 * Runs TableStorage against the storage emulator named by the AzureStorage connection string. It
 * writes rows into a partition named by a new GUID, so rows from other runs stay apart, and checks
 * merge on update, point reads, filtered queries and deletes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DRAROLIO.Core.Azure;
using Microsoft.Azure.Cosmos.Table;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class TableStorageTests
    {
        public class Row : TableEntity
        {
            /// <summary>
            /// The table SDK needs a parameterless constructor to build Row objects when rows are
            /// read back.
            /// </summary>
            public Row() { }
            public Row(string partition, string row) : base(partition, row) { }
            public string Name { get; set; }
            public int Count { get; set; }
        }

        public TableStorageTests() => TestSettings.Apply();

        [Fact]
        public async Task AddOrUpdateGetRowsDelete_AgainstTableStorage()
        {
            var storage = new TableStorage(Config.GetConnectionString("AzureStorage"), "TestRows");
            // The "N" format gives 32 hex digits without hyphens.
            var partition = Guid.NewGuid().ToString("N");

            await storage.AddOrUpdateRow(new Row(partition, "1") { Name = "first", Count = 1 });
            await storage.AddOrUpdateRow(new Row(partition, "2") { Name = "second", Count = 2 });
            // A row in a different partition, which the partition filter below must leave out.
            await storage.AddOrUpdateRow(new Row("other" + partition, "1") { Name = "elsewhere" });
            // A merge leaves out the null Name: the stored one stays, Count changes.
            await storage.AddOrUpdateRow(new Row(partition, "1") { Count = 10 });

            var row = await storage.GetRow<Row>(partition, "1");
            Assert.Equal("first", row.Name);
            Assert.Equal(10, row.Count);

            var rows = await storage.GetRows<Row>(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partition));
            // Sorting by RowKey makes the comparison independent of the order in which the service
            // returns rows.
            Assert.Equal(new[] { "first", "second" }, rows.OrderBy(r => r.RowKey).Select(r => r.Name));

            await storage.DeleteRow(row);
            // A missing row reads as null rather than throwing.
            Assert.Null(await storage.GetRow<Row>(partition, "1"));
            Assert.NotNull(await storage.GetRow<Row>(partition, "2"));
        }
    }
}
