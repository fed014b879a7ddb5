/*
 * Wraps SQL Server access through Dapper and ADO.NET. Each public method turns a name/value
 * dictionary into '@' parameters, opens a new SqlConnection from the stored string, and runs
 * either text or a stored procedure. Depending on the method, it returns rows, a DataTable, a
 * return code or a JSON string. Failures go to HandleException, which either approves a retry, so
 * the method calls itself with retryCount plus one, or throws. Stored-procedure methods can add
 * @NmbError and @MsgError outputs and throw DatabaseException on a non-zero code. The paging
 * overloads add PageIndex and PageSize and read total_count from the first row.
 */
using Dapper;
using Newtonsoft.Json;
using DRAROLIO.Core.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DRAROLIO.Core.Data
{
    public class DataAccess
    {
        #region vars

        /// <summary>
        /// HandleException approves a retry only while retryCount is below 5, so an operation runs
        /// at most six times: the first try plus five retries.
        /// </summary>
        private const int MAX_RETRIES = 5;
        public string connectionString;
        /// <summary>
        /// The constructor sets database to null, and it is read only by the ChangeDatabase checks
        /// and the log texts in HandleException. _database_log holds the resolved catalog name and
        /// appears only in debug output.
        /// </summary>
        private string database, _database_log;
        /// <summary>
        /// SQL error numbers that HandleException treats as retryable, checked only after the
        /// request-limit message test has not matched.
        /// </summary>
        private readonly int[] LOCK_ERROR_NUMBERS = new int[] { 1205, 10928, 10929, 10053, 10054, 10060, 40197, 40540, 40143, 233, 64 };

        #endregion vars

        #region constructors

        /// <summary>
        /// SqlConnectionStringBuilder parses the string here, so a malformed string throws in the
        /// constructor rather than on first use. A non-null database replaces Initial Catalog; for
        /// example, ("...;Initial Catalog=A", "B") connects to B, while a null database keeps A.
        /// </summary>
        public DataAccess(string connectionString, string database = null)
        {
            var cx = new SqlConnectionStringBuilder(connectionString);
            cx.InitialCatalog = database ?? cx.InitialCatalog;
            _database_log = cx.InitialCatalog;
            // The stored string is the builder's normalized form, catalog override included, and
            // every CreateConnection call uses it.
            this.connectionString = cx.ToString();
            this.database = null;
        }

        #endregion constructors

        #region methods

        public int Execute(string query, Dictionary<string, object> parameters, int retryCount = 0, int commandTimeout = 300)
        {
            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                // Callers pass keys without the '@' and the prefix is added here, so a key "Id"
                // binds @Id; a fresh DynamicParameters is built on every attempt, including
                // retries.
                sqlParams.Add("@" + p.Key, p.Value);
            }
            sqlParams.Add("@Return", null, DbType.Int32, ParameterDirection.ReturnValue);
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        // The catalog normally comes from the connection string. ChangeDatabase
                        // runs only when database is non-empty, and the constructor leaves it
                        // null.
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        connection.Execute(query, sqlParams, commandTimeout: commandTimeout);
                    }
                    finally
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // HandleException either returns true or throws, so the statements after this
                // catch run only when the command succeeded. On true, the whole call repeats with
                // retryCount incremented.
                var exceptionManaged = this.HandleException(e, retryCount, query, parameters);
                if (exceptionManaged)
                    return this.Execute(query, parameters, ++retryCount, commandTimeout);
            }

            // Dapper copies output and return values back into DynamicParameters after execution,
            // so they can still be read after the connection is closed.
            int symbologyId = sqlParams.Get<int>("@Return");
            return symbologyId;
        }

        /// <summary>
        /// Runs command text and maps rows to T; ToList runs inside the using block, so every row
        /// is read before the connection closes.
        /// </summary>
        public IList<T> Query<T>(string query, Dictionary<string, object> parameters, int retryCount = 0, int commandTimeout = 300)
        {
            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }
            IList<T> result = null;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        result = connection.Query<T>(query, sqlParams, commandTimeout: commandTimeout).ToList();
                    }
                    finally
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionManaged = this.HandleException(e, retryCount, query, parameters);
                if (exceptionManaged)
                    return this.Query<T>(query, parameters, ++retryCount, commandTimeout);
            }

            return result;
        }

        /// <summary>
        /// Async counterpart of Query&lt;T&gt;. No timeout is passed, so Dapper's default applies,
        /// and ConfigureAwait(false) keeps continuations off the caller's context.
        /// </summary>
        public async Task<IList<T>> QueryAsync<T>(string query, Dictionary<string, object> parameters, int retryCount = 0)
        {
            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }

            IList<T> result = null;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        await connection.OpenAsync().ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        result = (await connection.QueryAsync<T>(query, sqlParams).ConfigureAwait(false)).ToList();
                    }
                    finally
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                var exceptionManaged = this.HandleException(ex, retryCount, query, parameters);
                if (exceptionManaged)
                    return await this.QueryAsync<T>(query, parameters, ++retryCount);
            }

            return result;
        }

        /// <summary>
        /// Runs a text script through a data adapter and returns only the first result set, or null
        /// when the script produces none; the timeout is fixed at 300 seconds.
        /// </summary>
        public DataTable QueryScript(string script, Dictionary<string, object> parameters, int retryCount = 0)
        {
            // Writes the command and parameters to debug output. The stopwatch it returns is
            // handed to LogFinalizarEjecucion in the finally block, which writes only for a
            // non-null stopwatch.
            var stopWatch = this.VerParametrosEnviados(script, parameters);
            DataSet dataSet = new DataSet();
            try
            {
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory("System.Data.SqlClient");
                using (var connection = this.CreateConnection())
                {
                    try
                    {
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = script;
                            command.CommandType = CommandType.Text;
                            command.CommandTimeout = 300;
                            foreach (var key in parameters)
                            {
                                // DBNull.Value replaces null so the parameter is sent as SQL NULL.
                                command.Parameters.Add(new SqlParameter("@" + key.Key, key.Value ?? DBNull.Value));
                            }
                            var adapter = dbFactory.CreateDataAdapter();
                            adapter.SelectCommand = command;
                            // Each result set the script returns becomes one table of dataSet, in
                            // order; only Tables[0] is returned.
                            adapter.Fill(dataSet);
                        }
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, script);
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionManaged = this.HandleException(e, retryCount, script, parameters);
                if (exceptionManaged)
                    return this.QueryScript(script, parameters, ++retryCount);
            }
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
        }

        public DataTable QueryDataTable(string spName, Dictionary<string, object> parameters, int retryCount = 0, int commandTimeout = 300)
        {
            var stopWatch = this.VerParametrosEnviados(spName, parameters);
            DataSet dataSet = new DataSet();
            try
            {
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory("System.Data.SqlClient");
                using (var connection = this.CreateConnection())
                {
                    try
                    {
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = spName;
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandTimeout = commandTimeout;
                            // Add in parms
                            foreach (var key in parameters)
                            {
                                command.Parameters.Add(new SqlParameter("@" + key.Key, key.Value ?? DBNull.Value));
                            }

                            // Output parameter for Error Code
                            var errorNumberParam = new SqlParameter("@NmbError", SqlDbType.Int) { Direction = ParameterDirection.Output };
                            command.Parameters.Add(errorNumberParam);

                            // Output parameter for Error Message
                            var errorMessageParam = new SqlParameter("@MsgError", SqlDbType.VarChar) { Direction = ParameterDirection.Output, Size = int.MaxValue };
                            command.Parameters.Add(errorMessageParam);

                            var adapter = dbFactory.CreateDataAdapter();
                            adapter.SelectCommand = command;
                            adapter.Fill(dataSet);

                            // Output values are filled only after Fill has read the results. A
                            // DBNull code makes errorCode null, and then nothing is thrown.
                            var errorCode = errorNumberParam.Value as int?;
                            var errorMessage = errorMessageParam.Value as string;
                            // This DatabaseException is thrown inside the try, so it reaches
                            // HandleException. Because SqlException is sealed, it takes the
                            // non-SQL branch there, where it is logged as unhandled and thrown
                            // again.
                            if (errorCode.HasValue && errorCode.Value != 0)
                                throw new DatabaseException(errorCode.Value, errorMessage, spName, parameters);
                        }
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, spName);
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionManaged = this.HandleException(e, retryCount, spName, parameters);
                if (exceptionManaged)
                    return this.QueryDataTable(spName, parameters, ++retryCount, commandTimeout);
            }
            // Table 0 is indexed directly, so a procedure that returns no result set throws
            // IndexOutOfRangeException here, whereas QueryScript returns null in that case.
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Maps each row of QueryDataTable's result onto a new T, which needs a public
        /// parameterless constructor. A column fills the public instance property whose name is
        /// exactly equal, case-sensitive, if it has a setter. Any other column goes into
        /// _additionalProperties under its name, as its column type and raw value, DBNull included.
        /// </summary>
        public IList<T> ExecuteQueryExtended<T>(string spName, Dictionary<string, object> parameters, bool sendErrorParams = true, int commandTimeout = 300)
            where T : BaseViewModel
        {
            var dataTable = this.QueryDataTable(spName, parameters, commandTimeout: commandTimeout);
            List<T> result = new List<T>();
            var type = typeof(T);
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (DataRow row in dataTable.Rows)
            {
                T view = (T)Activator.CreateInstance(type);
                foreach (DataColumn col in dataTable.Columns)
                {
                    var prop = properties.SingleOrDefault(p => p.Name == col.ColumnName);
                    if (prop != null && prop.GetSetMethod() != null)
                    {
                        // ChangeType converts DBNull and database types to the property type
                        // first, because SetValue rejects a value of a mismatched type.
                        prop.SetValue(view, ChangeType(row[col], prop.PropertyType));
                    }
                    else
                    {
                        view._additionalProperties[col.ColumnName] = new Tuple<Type, object>(col.DataType, row[col]);
                    }
                }
                result.Add(view);
            }
            return result;
        }

        /// <summary>
        /// Converts a database value to type, unwrapping Nullable&lt;T&gt; first. Null or DBNull
        /// gives int 0 for an int property, and null for int? or a reference type, since boxing an
        /// empty Nullable gives null. Otherwise Convert.ChangeType targets the underlying type; for
        /// example, a decimal 5.0 for an int? property becomes a boxed int 5.
        /// </summary>
        private object ChangeType(object value, Type type)
        {
            Type type1 = type;
            Type underlyingType = Nullable.GetUnderlyingType(type1);
            if ((object)underlyingType != null)
                type1 = underlyingType;
            if ((value == null || Convert.IsDBNull(value)))
            {
                if (type.IsValueType)
                    return Activator.CreateInstance(type);
                return (object)null;
            }
            return Convert.ChangeType(value, type1);
        }

        public IList<T> ExecuteQuery<T>(string spName, Dictionary<string, object> parameters, bool sendErrorParams = true, int retryCount = 0, int commandTimeout = 300)
        {
            var stopWatch = this.VerParametrosEnviados(spName, parameters);

            string jsonParameters = "";
            try
            {
                jsonParameters = JsonConvert.SerializeObject(parameters);
            }
            catch (Exception)
            {
            }

            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }
            if (sendErrorParams)
            {
                sqlParams.Add("@NmbError", null, DbType.Int32, ParameterDirection.Output);
                sqlParams.Add("@MsgError", null, DbType.String, ParameterDirection.Output, int.MaxValue);
            }
            IList<T> result = null;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);

                        result = connection.Query<T>(spName, sqlParams, commandType: CommandType.StoredProcedure, commandTimeout: commandTimeout).ToList();
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, spName);
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionManaged = this.HandleException(e, retryCount, spName, parameters);
                if (exceptionManaged)
                {
                    // retryCount still holds the pre-increment value here, so the first retry logs
                    // "Reintento #0".
                    Logger.Instance.Debug($"Reintento #{retryCount} - {spName}, {e.Message}", "DATAACCESS_REINTENTO");
                    return this.ExecuteQuery<T>(spName, parameters, sendErrorParams, ++retryCount, commandTimeout);
                }
            }

            if (sendErrorParams)
            {
                // Unlike in QueryDataTable, this check sits outside the try, so the
                // DatabaseException reaches the caller without passing through HandleException.
                int? code = sqlParams.Get<int?>("@NmbError");
                string message = sqlParams.Get<string>("@MsgError");
                if (code.HasValue && code.Value != 0)
                    throw new DatabaseException(code.Value, message, spName, parameters);
            }

            return result;
        }

        /// <summary>
        /// Async form of ExecuteQuery&lt;T&gt;, with the same output-parameter check and retry by
        /// recursion, but without the extra retry debug log line.
        /// </summary>
        public async Task<IList<T>> ExecuteQueryAsync<T>(string spName, Dictionary<string, object> parameters, bool sendErrorParams = true, int retryCount = 0, int commandTimeout = 300)
        {
            var stopWatch = this.VerParametrosEnviados(spName, parameters);

            string jsonParameters = "";
            try
            {
                jsonParameters = JsonConvert.SerializeObject(parameters);
            }
            catch (Exception)
            {
            }

            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }
            if (sendErrorParams)
            {
                sqlParams.Add("@NmbError", null, DbType.Int32, ParameterDirection.Output);
                sqlParams.Add("@MsgError", null, DbType.String, ParameterDirection.Output, int.MaxValue);
            }

            IList<T> result = null;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        await connection.OpenAsync().ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);

                        // The outputs read below are only populated once ToList has consumed the
                        // whole reader.
                        result = (await connection.QueryAsync<T>(spName, sqlParams,
                            commandType: CommandType.StoredProcedure, commandTimeout: commandTimeout).ConfigureAwait(false)).ToList();
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, spName);
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                var exceptionManaged = this.HandleException(ex, retryCount, spName, parameters);
                if (exceptionManaged)
                    return await this.ExecuteQueryAsync<T>(spName, parameters, sendErrorParams, ++retryCount, commandTimeout);
            }

            if (sendErrorParams)
            {
                var code = sqlParams.Get<int?>("@NmbError");
                var message = sqlParams.Get<string>("@MsgError");
                if (code.HasValue && code.Value != 0)
                    throw new DatabaseException(code.Value, message, spName, parameters);
            }

            return result;
        }

        /// <summary>
        /// Paged text query. PageIndex and PageSize are added to the caller's dictionary with
        /// Dictionary.Add, so a dictionary that already has either key, such as one reused from an
        /// earlier paged call, throws ArgumentException. totalCount stays 0 unless T is a
        /// BaseViewModel and at least one row came back.
        /// </summary>
        public IList<T> Query<T>(string query, Dictionary<string, object> parameters, int pageIndex, int pageSize, out int totalCount, int commandTimeout = 300)
        {
            totalCount = 0;
            parameters.Add("PageIndex", pageIndex);
            parameters.Add("PageSize", pageSize);
            var result = this.Query<T>(query, parameters, 0, commandTimeout);

            if (typeof(BaseViewModel).IsAssignableFrom(typeof(T)) && result.Count > 0)
            {
                // Only the first row's total_count is read; the values on later rows are ignored.
                totalCount = (result.First() as BaseViewModel).total_count;
            }
            return result;
        }

        /// <summary>
        /// Stored-procedure form of the paged query, under the same dictionary and totalCount
        /// rules, always with the error parameters on and starting from retryCount 0.
        /// </summary>
        public IList<T> ExecuteQuery<T>(string spName, Dictionary<string, object> parameters, int pageIndex, int pageSize, out int totalCount, int commandTimeout = 300)
        {
            totalCount = 0;
            parameters.Add("PageIndex", pageIndex);
            parameters.Add("PageSize", pageSize);
            var result = this.ExecuteQuery<T>(spName, parameters, true, 0, commandTimeout);

            if (typeof(BaseViewModel).IsAssignableFrom(typeof(T)) && result.Count > 0)
            {
                totalCount = (result.First() as BaseViewModel).total_count;
            }
            return result;
        }

        /// <summary>
        /// Async methods cannot have out parameters, so the rows come back as Item1 and the total
        /// count as Item2. The same paging rules apply, with the default 300-second timeout.
        /// </summary>
        public async Task<Tuple<IList<T>, int>> ExecuteQueryAsync<T>(string spName, Dictionary<string, object> parameters, int pageIndex, int pageSize)
        {
            int totalCount = 0;
            parameters.Add("PageIndex", pageIndex);
            parameters.Add("PageSize", pageSize);
            var result = await this.ExecuteQueryAsync<T>(spName, parameters, true).ConfigureAwait(false);

            if (typeof(BaseViewModel).IsAssignableFrom(typeof(T)) && result.Count > 0)
            {
                totalCount = (result.First() as BaseViewModel).total_count;
            }
            return new Tuple<IList<T>, int>(result, totalCount);
        }

        /// <summary>
        /// Runs a stored procedure for its effect and returns its RETURN value, not the affected
        /// rows. The default timeout is 180 seconds. retryCount comes before sendErrorParams in
        /// this signature, unlike in ExecuteQuery.
        /// </summary>
        public int ExecuteNonQuery(string spName, Dictionary<string, object> parameters, int retryCount = 0, bool sendErrorParams = true, int commandTimeout = 180)
        {
            var stopWatch = this.VerParametrosEnviados(spName, parameters);

            string jsonParameters = "";
            try
            {
                jsonParameters = JsonConvert.SerializeObject(parameters);
            }
            catch (Exception)
            {
            }

            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }
            if (sendErrorParams)
            {
                sqlParams.Add("@NmbError", null, DbType.Int32, ParameterDirection.Output);
                sqlParams.Add("@MsgError", null, DbType.String, ParameterDirection.Output, int.MaxValue);
            }
            sqlParams.Add("@Return", null, DbType.Int32, ParameterDirection.ReturnValue);
            int result;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        connection.Open();
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        // This row count is overwritten below by the @Return value.
                        result = connection.Execute(spName, sqlParams,
                            commandType: CommandType.StoredProcedure, commandTimeout: commandTimeout);
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, spName);
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionManaged = this.HandleException(e, retryCount, spName, parameters);
                if (exceptionManaged)
                    return this.ExecuteNonQuery(spName, parameters, ++retryCount, sendErrorParams, commandTimeout);
            }
            // A procedure that ends without an explicit RETURN gives 0 here.
            result = sqlParams.Get<int>("@Return");

            if (sendErrorParams)
            {
                int? code = sqlParams.Get<int?>("@NmbError");
                string message = sqlParams.Get<string>("@MsgError");
                if (code.HasValue && code.Value != 0)
                    throw new DatabaseException(code.Value, message, spName, parameters);
            }
            return result;
        }

        public async Task<int> ExecuteNonQueryAsync(string spName, Dictionary<string, object> parameters, int retryCount = 0, bool sendErrorParams = true)
        {
            var stopWatch = this.VerParametrosEnviados(spName, parameters);

            string jsonParameters = "";
            try
            {
                jsonParameters = JsonConvert.SerializeObject(parameters);
            }
            catch (Exception)
            {
            }

            DynamicParameters sqlParams = new DynamicParameters();
            foreach (var p in parameters)
            {
                sqlParams.Add("@" + p.Key, p.Value);
            }
            if (sendErrorParams)
            {
                sqlParams.Add("@NmbError", null, DbType.Int32, ParameterDirection.Output);
                sqlParams.Add("@MsgError", null, DbType.String, ParameterDirection.Output, int.MaxValue);
            }
            sqlParams.Add("@Return", null, DbType.Int32, ParameterDirection.ReturnValue);
            int result = 0;
            try
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        await connection.OpenAsync().ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(database))
                            connection.ChangeDatabase(database);
                        var numRows = await connection.ExecuteAsync(spName, sqlParams,
                            commandType: CommandType.StoredProcedure, commandTimeout: 180).ConfigureAwait(false);
                    }
                    finally
                    {
                        this.LogFinalizarEjecucion(stopWatch, spName);
                        connection.Close();
                        connection.Dispose();
                    }
                }
                // This read is inside the try, so a failure here also goes through HandleException
                // and can trigger a retry.
                result = sqlParams.Get<int>("@Return");
            }
            catch (Exception ex)
            {
                var exceptionManaged = this.HandleException(ex, retryCount, spName, parameters);
                if (exceptionManaged)
                    return await this.ExecuteNonQueryAsync(spName, parameters, ++retryCount, sendErrorParams);
            }

            if (sendErrorParams)
            {
                int? code = sqlParams.Get<int?>("@NmbError");
                string message = sqlParams.Get<string>("@MsgError");
                if (code.HasValue && code.Value != 0)
                    throw new DatabaseException(code.Value, message, spName, parameters);
            }

            return result;
        }

        public string ExecuteQueryFormJson<T>(string spName, Dictionary<string, object> parameters, bool sendErrorParams = true, int retryCount = 0, int commandTimeout = 300)
        {
            {
                var stopWatch = this.VerParametrosEnviados(spName, parameters);

                DynamicParameters sqlParams = new DynamicParameters();
                // For a stored procedure the parameters are sent by name, so adding @JsonResult
                // before the caller's parameters does not affect binding.
                sqlParams.Add("@JsonResult", null, DbType.String, ParameterDirection.Output, int.MaxValue);
                foreach (var p in parameters)
                    sqlParams.Add("@" + p.Key, p.Value);
                if (sendErrorParams)
                {
                    sqlParams.Add("@NmbError", null, DbType.Int32, ParameterDirection.Output);
                    sqlParams.Add("@MsgError", null, DbType.String, ParameterDirection.Output, int.MaxValue);
                }
                IList<T> result = null;
                try
                {
                    using (var connection = CreateConnection())
                    {
                        try
                        {
                            connection.Open();
                            if (!string.IsNullOrEmpty(database))
                                connection.ChangeDatabase(database);
                            result = connection.Query<T>(spName, sqlParams, commandType: CommandType.StoredProcedure, commandTimeout: commandTimeout).ToList();
                        }
                        finally
                        {
                            this.LogFinalizarEjecucion(stopWatch, spName);
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    var exceptionManaged = this.HandleException(e, retryCount, spName, parameters);
                    if (exceptionManaged)
                    {
                        Logger.Instance.Debug($"Reintento #{retryCount} - {spName}, {e.Message}", "DATAACCESS_REINTENTO");
                        return this.ExecuteQueryFormJson<T>(spName, parameters, sendErrorParams, ++retryCount, commandTimeout);
                    }
                }

                if (sendErrorParams)
                {
                    int? code = sqlParams.Get<int?>("@NmbError");
                    string message = sqlParams.Get<string>("@MsgError");
                    if (code.HasValue && code.Value != 0)
                        throw new DatabaseException(code.Value, message, spName, parameters);
                }

                // Read only after the error check, so a non-zero @NmbError throws before any JSON
                // is returned.
                return sqlParams.Get<string>("@JsonResult");
            }
        }

        #region privates

        private Stopwatch VerParametrosEnviados(string sp, Dictionary<string, object> parameters)
        {
            try
            {
                Debug.WriteLine("----------------------------------");
                // Dictionary keys are unique, so comparing each key to the last one leaves the
                // comma off the final line only.
                string lastParameter = parameters.Count == 0 ? "" : parameters.LastOrDefault().Key;
                string debugString = "Time: " + DateTime.Now.ToLongTimeString()
                    + " \nBD: " + _database_log + "\n"
                    + sp + "\n"
                    + string.Join("\n", parameters.Select(m => "@" + m.Key + " = " + (m.Value == null ? "NULL" : string.Format("'{0}'", m.Value)) + (m.Key != lastParameter ? "," : "")));
                Debug.WriteLine(debugString);
                Debug.WriteLine("----------------------------------");
            }
            catch
            {
            }
            Stopwatch stopWatch = null;
            return stopWatch;
        }

        /// <summary>
        /// Given a non-null stopwatch, stops it and writes the catalog, command, end time and
        /// elapsed time; a null stopwatch writes nothing. The elapsed time is TotalMinutes with no
        /// decimals plus the seconds component, so 75 seconds prints "1m 15s". Errors are
        /// swallowed.
        /// </summary>
        private void LogFinalizarEjecucion(Stopwatch stopWatch, string sp)
        {
            try
            {
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    string debugString = String.Format("Finaliza BD: {0} \n {1}\n" + "  Time: {2} \n" + " Elapsed: {3:N0}m {4}s",
                        _database_log,
                        sp,
                        DateTime.Now.ToLongTimeString(),
                        stopWatch.Elapsed.TotalMinutes,
                        stopWatch.Elapsed.Seconds);
                    Debug.WriteLine("----------------------------------");
                    Debug.WriteLine(debugString);
                    Debug.WriteLine("----------------------------------");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true to approve a retry and otherwise throws, so it never returns false. The
        /// checks run in order: the request-limit message text, then LOCK_ERROR_NUMBERS, then
        /// "Physical connection is not usable". Each retries only while retryCount is below
        /// MAX_RETRIES and otherwise logs an error and falls through.
        /// </summary>
        private bool HandleException(Exception ex, int retryCount, string query, Dictionary<string, object> parameters)
        {
            if (ex is SqlException)
            {
                SqlException sqlException = ex as SqlException;
                Debug.WriteLine("Exception: " + sqlException.Message);
                if (sqlException.Message.Contains("The request limit for the elastic pool")
                    || sqlException.Message.Contains("The request limit for the database"))
                {
                    if (retryCount < MAX_RETRIES)
                    {
                        Logger.Instance.Warn(string.Format("{0}-{1}-{2}- Limit Workers", sqlException.Number, sqlException.Message, database), "DataAccess");
                        // This empties every SqlConnection pool in the process, not just this
                        // string's, so the retry opens fresh physical connections.
                        SqlConnection.ClearAllPools();
                        return true;
                    }
                    else
                        Logger.Instance.Error(ex, "DataAccess", "Superó los reintentos y se arrojará la excepción    " + string.Format("{0}-{1}-{2}- Limit Workers", sqlException.Number, sqlException.Message, database));
                }
                else if (LOCK_ERROR_NUMBERS.Contains(sqlException.Number))
                {
                    if (retryCount < MAX_RETRIES)
                    {
                        Logger.Instance.Warn(string.Format("{0}-{1}-{2}- Retry", sqlException.Number, sqlException.Message, database), "DataAccess");
                        return true;
                    }
                    else
                        Logger.Instance.Error(ex, "DataAccess", "Superó los reintentos y se arrojará la excepción.   " + string.Format("{0}-{1}-{2}- Retry", sqlException.Number, sqlException.Message, database));
                }
                else if (sqlException.Message.Contains("Physical connection is not usable"))
                {
                    if (retryCount < MAX_RETRIES)
                    {
                        Logger.Instance.Warn(string.Format("{0}-{1}-{2}", sqlException.Number, sqlException.Message, database), "DataAccess");
                        return true;
                    }
                    else
                        Logger.Instance.Error(ex, "DataAccess", "Superó los reintentos y se arrojará la excepción.   " + string.Format("{0}-{1}-{2}", sqlException.Number, sqlException.Message, database));
                }
                // Reached by any SqlException that matched no retry rule or that used up its
                // retries; it carries the SQL error number and message along with the command and
                // parameters.
                throw new DatabaseException(sqlException.Number, sqlException.Message, query, parameters);
            }
            else
            {
                Logger.Instance.Error(ex, "DataAccess", "Se arroja excepción no controlada");

                // Dapper's multi-mapping errors are wrapped as DatabaseException with code -999.
                // Every other non-SQL exception is logged twice and thrown again.
                if (ex.Message.StartsWith("When using the multi-mapping APIs"))
                {
                    throw new DatabaseException(-999, ex.Message, query, parameters);
                }

                Logger.Instance.Error(ex, "DATAACCESS2", "Se arroja excepción no controlada");
                throw ex;
            }
        }

        /// <summary>
        /// Every operation and every retry gets a new SqlConnection. SqlClient pooling reuses
        /// physical connections for an identical string unless ClearAllPools has emptied the pools.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            return new SqlConnection(connectionString);
        }

        #endregion privates
        #endregion methods
    }
}
