// Stand-in for SQLite.Net-PCL's SQLite.Net.Async: each call runs on the thread pool under the
// shared connection's lock.
using SQLite.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace SQLite.Net.Async
{
    public class SQLiteAsyncConnection
    {
        readonly Func<SQLiteConnectionWithLock> connectionFactory;

        public SQLiteAsyncConnection(Func<SQLiteConnectionWithLock> connectionFactory)
        {
            this.connectionFactory = connectionFactory;
        }

        internal Task<T> Run<T>(Func<SQLiteConnection, T> action, CancellationToken ct = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                var conn = connectionFactory();
                lock (conn)
                    return action(conn);
            }, ct);
        }

        public Task CreateTableAsync<T>() where T : new() => Run(c => c.CreateTable<T>());

        public AsyncTableQuery<T> Table<T>() where T : new() => new AsyncTableQuery<T>(this, row => true);

        public Task<T> FindAsync<T>(Expression<Func<T, bool>> predicate) where T : new() => Table<T>().Where(predicate).FirstOrDefaultAsync();

        public Task<int> InsertAsync(object item) => Run(c => c.Insert(item));

        public Task<int> InsertAllAsync(IEnumerable items) => Run(c => c.InTransaction(() => items.Cast<object>().Sum(c.Insert)));

        public Task<int> UpdateAsync(object item) => Run(c => c.Update(item));

        public Task<int> DeleteAllAsync<T>() => DeleteAllAsync(typeof(T));

        public Task<int> DeleteAllAsync(Type type) => Run(c => c.Execute($"delete from \"{type.Name}\""));

        public Task RunInTransactionAsync(Action<SQLiteConnection> action, CancellationToken ct) =>
            Run(c => c.InTransaction(() => { action(c); return 0; }), ct);
    }

    /// <summary>
    /// Where filters the table's rows in memory with the compiled predicate.
    /// </summary>
    public class AsyncTableQuery<T> where T : new()
    {
        readonly SQLiteAsyncConnection conn;
        readonly Func<T, bool> predicate;

        internal AsyncTableQuery(SQLiteAsyncConnection conn, Func<T, bool> predicate)
        {
            this.conn = conn;
            this.predicate = predicate;
        }

        /// <summary>
        /// Any predicate that compiles is accepted here, where SQLite.Net-PCL translates it to SQL
        /// and throws NotSupportedException for expressions it cannot translate.
        /// </summary>
        public AsyncTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var added = predicate.Compile();
            return new AsyncTableQuery<T>(conn, row => this.predicate(row) && added(row));
        }

        public Task<List<T>> ToListAsync() => conn.Run(c => c.Table<T>().Where(predicate).ToList());

        public Task<T> FirstOrDefaultAsync() => conn.Run(c => c.Table<T>().FirstOrDefault(predicate));
    }
}
