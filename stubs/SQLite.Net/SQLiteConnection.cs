// Stand-in for SQLite.Net-PCL's connection (SQLite.Net, SQLite.Net.Interop, SQLite.Net.Platform.Win32):
// maps classes to tables and writes them through Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;
using SQLite.Net.Attributes;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SQLite.Net.Interop
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadWrite = 0x2,
        Create = 0x4,
        FullMutex = 0x10000,
        SharedCache = 0x20000
    }
}

namespace SQLite.Net.Platform.Win32
{
    /// <summary>
    /// The native SQLite comes with Microsoft.Data.Sqlite, so the platform carries nothing.
    /// </summary>
    public class SQLitePlatformWin32 { }
}

namespace SQLite.Net
{
    /// <summary>
    /// Dates are stored as text, as with storeDateTimeAsTicks false; the serializer and the
    /// contract resolver are not used.
    /// </summary>
    public class SQLiteConnectionString
    {
        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks, object serializer, object resolver, SQLiteOpenFlags openFlags)
        {
            DatabasePath = databasePath;
            OpenFlags = openFlags;
        }

        public string DatabasePath { get; }
        public SQLiteOpenFlags OpenFlags { get; }
    }

    public class SQLiteConnection
    {
        readonly SqliteConnection db;

        public SQLiteConnection(SQLitePlatformWin32 platform, SQLiteConnectionString connectionString)
        {
            // FullMutex and every flag other than Create and SharedCache are ignored here, where
            // SQLite.Net-PCL hands all the flags to SQLite's open call.
            db = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = connectionString.DatabasePath,
                Mode = connectionString.OpenFlags.HasFlag(SQLiteOpenFlags.Create) ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
                Cache = connectionString.OpenFlags.HasFlag(SQLiteOpenFlags.SharedCache) ? SqliteCacheMode.Shared : SqliteCacheMode.Default
            }.ToString());
            db.Open();
        }

        public int Insert(object obj) => Insert(obj, "insert");

        public int InsertOrReplace(object obj) => Insert(obj, "insert or replace");

        public int InsertOrReplaceAll(IEnumerable objects) => objects.Cast<object>().Sum(InsertOrReplace);

        public int Update(object obj)
        {
            var key = Key(obj.GetType());
            var cols = Columns(obj.GetType()).Where(c => c != key).ToList();
            return Execute($"update \"{obj.GetType().Name}\" set {string.Join(", ", cols.Select(c => $"\"{c.Name}\" = ?"))} where \"{key.Name}\" = ?",
                cols.Append(key).Select(c => c.GetValue(obj)).ToArray());
        }

        public int Delete(object obj)
        {
            var key = Key(obj.GetType());
            return Execute($"delete from \"{obj.GetType().Name}\" where \"{key.Name}\" = ?", key.GetValue(obj));
        }

        /// <summary>
        /// Each ? in the query takes the next argument.
        /// </summary>
        public int Execute(string query, params object[] args)
        {
            using (var cmd = db.CreateCommand())
            {
                int n = 0;
                cmd.CommandText = Regex.Replace(query, @"\?", m => "@p" + n++);
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                return cmd.ExecuteNonQuery();
            }
        }

        internal int CreateTable<T>()
        {
            var cols = Columns(typeof(T));
            string name = typeof(T).Name;
            // Columns get no declared type and an existing table is left unchanged, where
            // SQLite.Net-PCL declares a type for each property and adds columns for new
            // properties.
            Execute($"create table if not exists \"{name}\" ({string.Join(", ", cols.Select(c => $"\"{c.Name}\"" + (!c.IsDefined(typeof(PrimaryKeyAttribute), true) ? "" : c.IsDefined(typeof(AutoIncrementAttribute), true) ? " integer primary key autoincrement" : " primary key")))})");
            foreach (var c in cols.Where(c => c.IsDefined(typeof(IndexedAttribute), true)))
                Execute($"create index if not exists \"{name}_{c.Name}\" on \"{name}\" (\"{c.Name}\")");
            return 0;
        }

        internal List<T> Table<T>() where T : new()
        {
            var cols = Columns(typeof(T));
            var rows = new List<T>();
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = $"select * from \"{typeof(T).Name}\"";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new T();
                        foreach (var c in cols)
                        {
                            // A property with no column in the table makes GetOrdinal throw here,
                            // where SQLite.Net-PCL leaves such a property at its default.
                            int i = reader.GetOrdinal(c.Name);
                            if (!reader.IsDBNull(i))
                                c.SetValue(row, Read(reader, i, Nullable.GetUnderlyingType(c.PropertyType) ?? c.PropertyType));
                        }
                        rows.Add(row);
                    }
            }
            return rows;
        }

        /// <summary>
        /// Runs the action inside one transaction: committed when it returns, rolled back when it
        /// throws.
        /// </summary>
        internal T InTransaction<T>(Func<T> action)
        {
            // A nested call fails, since SQLite refuses a begin inside a transaction, where
            // SQLite.Net-PCL's RunInTransaction nests through savepoints.
            Execute("begin");
            try
            {
                var result = action();
                Execute("commit");
                return result;
            }
            catch
            {
                Execute("rollback");
                throw;
            }
        }

        int Insert(object obj, string verb)
        {
            var type = obj.GetType();
            var auto = Columns(type).FirstOrDefault(c => c.IsDefined(typeof(AutoIncrementAttribute), true));
            var cols = Columns(type).Where(c => c != auto || verb != "insert").ToList();
            int n = Execute($"{verb} into \"{type.Name}\" ({string.Join(", ", cols.Select(c => $"\"{c.Name}\""))}) values ({string.Join(", ", cols.Select(c => "?"))})",
                cols.Select(c => c.GetValue(obj)).ToArray());
            if (auto != null && verb == "insert")
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "select last_insert_rowid()";
                    auto.SetValue(obj, Convert.ChangeType(cmd.ExecuteScalar(), auto.PropertyType));
                }
            return n;
        }

        static object Read(SqliteDataReader reader, int i, Type type)
        {
            if (type == typeof(Guid)) return reader.GetGuid(i);
            if (type == typeof(DateTime)) return reader.GetDateTime(i);
            if (type == typeof(bool)) return reader.GetBoolean(i);
            // An enum property cannot be read back, because Convert.ChangeType throws for enum
            // types, where SQLite.Net-PCL reads enums stored as integers.
            return Convert.ChangeType(reader.GetValue(i), type, CultureInfo.InvariantCulture);
        }

        static List<PropertyInfo> Columns(Type type) =>
            type.GetProperties().Where(p => p.CanWrite && !p.IsDefined(typeof(IgnoreAttribute), true)).ToList();

        static PropertyInfo Key(Type type) =>
            Columns(type).FirstOrDefault(c => c.IsDefined(typeof(PrimaryKeyAttribute), true))
            ?? throw new NotSupportedException($"{type.Name} has no primary key");
    }

    /// <summary>
    /// One connection shared by every caller, who takes its lock around each use.
    /// </summary>
    public class SQLiteConnectionWithLock : SQLiteConnection
    {
        public SQLiteConnectionWithLock(SQLitePlatformWin32 platform, SQLiteConnectionString connectionString) : base(platform, connectionString) { }
    }
}
