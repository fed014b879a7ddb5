/*
 * Wraps one Azure table, opened from a connection string and created at construction if it is
 * absent, with typed queries, single-row lookup, insert-or-merge and delete. Every method works on
 * the same CloudTable field, so one instance serves one table.
 */
using Microsoft.Azure.Cosmos.Table;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DRAROLIO.Core.Azure
{
    public class TableStorage
    {
        CloudStorageAccount storageAccount;
        CloudTableClient tableClient;
        CloudTable table;

        public TableStorage(string connString, string tableName)
        {
            storageAccount = CloudStorageAccount.Parse(connString);
            
            // Create the table client.
            tableClient = storageAccount.CreateCloudTableClient(new TableClientConfiguration());

            // Create the CloudTable object that represents the table.
            table = tableClient.GetTableReference(tableName);
            // Runs synchronously and calls the service on every construction, so creating an
            // instance can block or throw on storage errors.
            table.CreateIfNotExists();
        }

        /// <summary>
        /// The filter text goes straight into Where; a malformed filter fails only when the query
        /// runs.
        /// </summary>
        public async Task<List<T>> GetRows<T>(string filter) where T : ITableEntity, new() => 
            await GetRows<T>(new TableQuery<T>().Where(filter));

        public async Task<List<T>> GetRows<T>(TableQuery<T> query = null) where T : ITableEntity, new()
        {
            if (query is null)
                query = new TableQuery<T>();

            TableContinuationToken token = null;
            var result = new List<T>();

            // Results come in segments; the loop keeps asking with the returned continuation token
            // until it is null, so the whole result is held in memory.
            do
            {
                TableQuerySegment<T> resultSegment = await table.ExecuteQuerySegmentedAsync(query, token);

                token = resultSegment.ContinuationToken;

                result.AddRange(resultSegment.Results);

            } while (token != null);

            return result;
        }

        public async Task<T> GetRow<T>(string partitionKey, string rowKey) where T : class, ITableEntity
        {
            TableOperation operation = TableOperation.Retrieve<T>(partitionKey, rowKey);
            TableResult result = await table.ExecuteAsync(operation).ConfigureAwait(false);

            // A missing row leaves Result null, so callers get null rather than an exception.
            return result.Result as T;
        }

        public async Task<T> AddOrUpdateRow<T>(T entity) where T : class, ITableEntity
        {
            // Merge keeps stored properties that the entity does not carry, so a partial entity
            // updates only its own values.
            TableOperation operation = TableOperation.InsertOrMerge(entity);
            TableResult result = await table.ExecuteAsync(operation).ConfigureAwait(false);

            return result.Result as T;
        }

        public async Task DeleteRow<T>(T entity) where T : class, ITableEntity
        {
            // Delete matches on the entity's ETag, so the entity needs one from a read, or "*".
            TableOperation operation = TableOperation.Delete(entity);
            TableResult result = await table.ExecuteAsync(operation).ConfigureAwait(false);
        }

        public CloudTable GetTable() => table;
    }
}
