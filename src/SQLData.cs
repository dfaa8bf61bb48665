/*
 * Runs SQL Server text queries, stored procedures and bulk loads as static helpers that return a
 * scalar, a DataTable or an open SqlDataReader, or return nothing. Most operations come in layers.
 * A plain method makes one attempt, an "r" method wraps a plain one in the shared Polly pipeline
 * built in the static constructor, and a SafeAccessTokenHandle overload runs one of them through
 * WindowsIdentity.RunImpersonated, so Windows-authenticated connections opened inside use that
 * account. StringBuilder overloads only call ToString and forward. Methods taking a connection
 * string open their own connection and dispose it when done, or for readers when the reader
 * closes; methods taking a SqlConnection expect it already open and leave it to the caller. Only a
 * SqlException whose Number is in _sqlExceptions is retried, and every other exception passes
 * straight through.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32.SafeHandles;
using Polly;
using Polly.Retry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace TelteFen.Tools
{
    /// <summary>
    /// Stateless apart from the two static fields below, which are set once in the static
    /// constructor and only read afterwards.
    /// </summary>
    internal static class SQLData
    {
        /// <summary>
        /// Shared by every r-method and built once. It allows 3 retries after the first try, so at
        /// most four attempts, with exponential delays starting at 750 ms (about 750, 1500 and 3000
        /// ms before jitter is applied).
        /// </summary>
        private static ResiliencePipeline rPipeline;
        /// <summary>
        /// SqlException.Number values that the retry predicate treats as retryable; any number not
        /// listed fails on the first attempt.
        /// </summary>
        private static readonly int[] _sqlExceptions;

        static SQLData()
        {
            // The predicate lambda reads _sqlExceptions only when an exception is being judged,
            // which is after this constructor has finished, so assigning the array after Build
            // still works.
            rPipeline = new ResiliencePipelineBuilder().AddRetry(new RetryStrategyOptions()
            {
                ShouldHandle = new PredicateBuilder().Handle<SqlException>(exception => _sqlExceptions.Contains(exception.Number)),
                MaxRetryAttempts = 3,
                BackoffType = DelayBackoffType.Exponential,
                Delay = TimeSpan.FromMilliseconds(750),
                UseJitter = true                
            }).Build();

            // Keep this list in step with the errors that are worth retrying, because a number
            // left out here makes that failure final at once.
            _sqlExceptions = new int[] { -2, 2, 53, 64, 233, 258, 1205, 10053, 10054, 10060, 10929, 11001, 40197, 40501, 40549, 40550, 40613, 41301, 41302, 41305, 41325, 41839, 49918, 49919, 49920 };
        }

        #region (XLS Export) ExecuteScaler Int Methods

        /// <summary>
        /// Forwards to the string overload, which runs on the caller's open connection.
        /// </summary>
        internal static int ExecuteScaler_Int(SqlConnection SQLConn, StringBuilder Query)
        {
            return ExecuteScaler_Int(SQLConn, Query.ToString());
        }
        /// <summary>
        /// Runs on a connection the caller has opened, with CommandTimeout 0, which means no time
        /// limit. The (int) unboxing needs the first column of the first row to be a boxed int. No
        /// rows gives null, so unboxing throws NullReferenceException; a NULL value gives DBNull,
        /// which throws InvalidCastException; a bigint or decimal value also throws
        /// InvalidCastException.
        /// </summary>
        internal static int ExecuteScaler_Int(SqlConnection SQLConn, string Query)
        {
            DbCommand dbCommand = new SqlCommand(Query, SQLConn);
            dbCommand.CommandTimeout = 0;
            dbCommand.CommandType = CommandType.Text;

            return (int)dbCommand.ExecuteScalar();
        }

        /// <summary>
        /// Forwards with the same timeout, which defaults to 120 seconds.
        /// </summary>
        internal static int ExecuteScaler_Int(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return ExecuteScaler_Int(connString, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// Opens a private connection for this one query. The using block disposes it on return and
        /// also when the cast or the query throws.
        /// </summary>
        internal static int ExecuteScaler_Int(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                SQLConn.Open();

                DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                dbCommand.CommandTimeout = commandTimeout;
                dbCommand.CommandType = CommandType.Text;

                return (int)dbCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs the connection-string overload under the token's Windows identity, so the
        /// connection is opened as that account.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static int ExecuteScaler_Int(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return WindowsIdentity.RunImpersonated(
                    sfToken,
                    () => ExecuteScaler_Int(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Forwards to the retrying string overload.
        /// </summary>
        internal static int rExecuteScaler_Int(SqlConnection SQLConn, StringBuilder Query)
        {
            return rExecuteScaler_Int(SQLConn, Query.ToString());
        }
        /// <summary>
        /// Every retry reuses the same caller-owned connection, so the pipeline can help only if
        /// that connection is still usable after the failure.
        /// </summary>
        internal static int rExecuteScaler_Int(SqlConnection SQLConn, string Query)
        {
            return rPipeline.Execute(
                   () => ExecuteScaler_Int(SQLConn, Query)
                );
        }

        /// <summary>
        /// Forwards every argument, including retries and delay_ms, to the string overload.
        /// </summary>
        internal static int rExecuteScaler_Int(string connString, StringBuilder Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return rExecuteScaler_Int(connString, Query.ToString(), commandTimeout, retries, delay_ms);
        }
        /// <summary>
        /// Each attempt opens and disposes a fresh connection. Attempt count and delays come from
        /// the shared pipeline.
        /// </summary>
        internal static int rExecuteScaler_Int(string connString, string Query, int commandTimeout= 120, int retries = 3, int delay_ms=750)
        {
            return rPipeline.Execute(
                   () => ExecuteScaler_Int(connString, Query, commandTimeout)
               );
        }

        /// <summary>
        /// Retrying sits outside the impersonation here, so each attempt enters the token's
        /// identity again before it opens its connection.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static int rExecuteScaler_Int(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {

            return rPipeline.Execute(
                     () => ExecuteScaler_Int(connString, Query, sfToken, commandTimeout)
                );
        }

        /// <summary>
        /// Passes 120 explicitly, overriding the default of 0 in the string overload it calls.
        /// </summary>
        internal async static Task<int?> rExecuteScalerAsync_Int(SqlConnection SQLConn, StringBuilder Query, int commandTimeout = 120)
        {
            return await rExecuteScalerAsync_Int(SQLConn, Query.ToString(), commandTimeout);
        }

        /// <summary>
        /// Runs once on the caller's open connection; no pipeline is involved. Casting to int?
        /// turns a missing row (null) into null, but a NULL value (DBNull) still throws
        /// InvalidCastException.
        /// </summary>
        internal async static Task<int?> rExecuteScalerAsync_Int(SqlConnection SQLConn, string Query, int commandTimeout = 0)
        {
            DbCommand dbCommand = new SqlCommand(Query, SQLConn);
            dbCommand.CommandTimeout = commandTimeout;
            dbCommand.CommandType = CommandType.Text;

            return (int?)await dbCommand.ExecuteScalarAsync();
        }

        /// <summary>
        /// Each attempt opens its own connection with no command time limit. retVal is captured by
        /// the lambda, so the value from the attempt that succeeds is the one returned.
        /// </summary>
        internal async static Task<int?> rExecuteScalerAsync_Int(string connString, string Query)
        {
            // Stays null when the query returns no row.
            int? retVal = null;

            await rPipeline.ExecuteAsync(async cancellationToken =>
            {
                using (SqlConnection SQLConn = new SqlConnection(connString))
                {
                    await SQLConn.OpenAsync();

                    DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                    dbCommand.CommandTimeout = 0;
                    dbCommand.CommandType = CommandType.Text;

                    object oReturnVal = await dbCommand.ExecuteScalarAsync();
                    
                    // Only null is filtered here; a DBNull result makes the (int) cast throw
                    // InvalidCastException, which the pipeline does not retry.
                    if (oReturnVal != null)                    
                        retVal = (int)oReturnVal;                    
                }
            });

            return retVal;
        }

        /// <summary>
        /// Forwards to the string overload with the same arguments.
        /// </summary>
        internal async static Task<int> rExecuteScalerAsync_Int(string connString, StringBuilder Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return await rExecuteScalerAsync_Int(connString, Query.ToString(), commandTimeout, retries, delay_ms);
        }

        /// <summary>
        /// Delegates to the two-argument overload above.
        /// </summary>
        internal async static Task<int> rExecuteScalerAsync_Int(string connString, string Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            // The inner call runs its own pipeline, and this pipeline wraps it as well. If the
            // inner call returns null, the (int) cast throws InvalidOperationException, which is
            // not a SqlException and so is not retried.
            return await rPipeline.ExecuteAsync(async cancellationToken =>
            {
                return (int)await rExecuteScalerAsync_Int(connString, Query);
            });
        }

        [SupportedOSPlatform("windows")]
        internal async static Task<int> rExecuteScalerAsync_Int(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            // The whole retrying call, inner and outer pipelines included, runs under the token's
            // identity.
            return await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await rExecuteScalerAsync_Int(connString, Query, commandTimeout, retries, delay_ms)
                );
        }

        #endregion

        #region (XLS Export) ExecuteScaler String Methods

        /// <summary>
        /// Opens a private connection, runs the query, converts the first column of the first row
        /// with ToString and disposes the connection.
        /// </summary>
        internal static string ExecuteScaler_String(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                SQLConn.Open();
                DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                dbCommand.CommandTimeout = commandTimeout;
                dbCommand.CommandType = CommandType.Text;

                // No rows makes ExecuteScalar return null, and calling ToString on it throws
                // NullReferenceException. A NULL value returns DBNull, whose ToString result is
                // returned rather than null.
                return dbCommand.ExecuteScalar().ToString();
            }
        }

        /// <summary>
        /// Forwards to the string overload with the same timeout.
        /// </summary>
        internal static string ExecuteScaler_String(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return ExecuteScaler_String(connString, Query.ToString(), commandTimeout);
        }

        /// <summary>
        /// Forwards every argument to the string overload.
        /// </summary>
        internal static string rExecuteScaler_String(string connString, StringBuilder Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return rExecuteScaler_String(connString, Query.ToString(), commandTimeout, retries, delay_ms);
        }
        /// <summary>
        /// Each retry runs ExecuteScaler_String again on a new connection.
        /// </summary>
        internal static string rExecuteScaler_String(string connString, string Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return rPipeline.Execute(
                   () => ExecuteScaler_String(connString, Query, commandTimeout)
               );
        }
        
        /// <summary>
        /// Async form that maps a missing row to null instead of throwing.
        /// </summary>
        internal async static Task<string> ExecuteScalerAsync_String(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                await SQLConn.OpenAsync();
                DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                dbCommand.CommandTimeout = commandTimeout;
                dbCommand.CommandType = CommandType.Text;

                object oReturnVal = await dbCommand.ExecuteScalarAsync();

                // A NULL value arrives as DBNull, which is not null, so it is converted with
                // ToString like any other value.
                if (oReturnVal != null)
                    return oReturnVal.ToString();
            }

            // Reached only when the query returned no row at all.
            return null;
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal async static Task<string> ExecuteScalerAsync_String(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return await ExecuteScalerAsync_String(connString, Query.ToString(), commandTimeout);
        }

        /// <summary>
        /// Opens the connection under the token's identity via RunImpersonatedAsync; no retry is
        /// involved.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task<string> ExecuteScalerAsync_String(string connString, StringBuilder Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await ExecuteScalerAsync_String(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Forwards every argument to the string overload.
        /// </summary>
        internal async static Task<string> rExecuteScalerAsync_String(string connString, StringBuilder Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return await rExecuteScalerAsync_String(connString, Query.ToString(), commandTimeout, retries, delay_ms);
        }

        /// <summary>
        /// Each attempt opens a new connection inside ExecuteScalerAsync_String; a missing row
        /// returns null and is not treated as a failure.
        /// </summary>
        internal async static Task<string> rExecuteScalerAsync_String(string connString, string Query, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return await rPipeline.ExecuteAsync(
                   async cancellationToken => await ExecuteScalerAsync_String(connString, Query, commandTimeout)
               );
        }

        /// <summary>
        /// Impersonation wraps the retrying call, so every attempt runs as the token's account.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task<string> rExecuteScalerAsync_String(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120, int retries = 3, int delay_ms = 750)
        {
            return await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await rExecuteScalerAsync_String(connString, Query, commandTimeout, retries, delay_ms)
                );
        }


        #endregion

        #region (XLS Export) DataTable Methods

        /// <summary>
        /// Forwards to the string overload on the same caller-owned connection.
        /// </summary>
        internal static DataTable GetDataTable(SqlConnection SQLConn, StringBuilder Query, int commandTimeout = 120)
        {
            return GetDataTable(SQLConn, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// Uses GetSQLReader on the caller's open connection, so the connection stays open
        /// afterwards. Nothing else may read on it while the reader is active.
        /// </summary>
        internal static DataTable GetDataTable(SqlConnection SQLConn, string Query, int commandTimeout = 120)
        {
            // When the query returns no rows, the table still gets its columns from the reader's
            // schema but has no rows.
            DataTable dt = new DataTable();
            using (SqlDataReader dReader = GetSQLReader(SQLConn, Query, commandTimeout))
            {
                // Load consumes the reader to the end; the reader is closed even if it fails.
                dt.Load(dReader);
            }
            return dt;
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static DataTable GetDataTable(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return GetDataTable(connString, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// Opens a connection, fills the table through the connection overload, then disposes the
        /// connection. The table is fully loaded before disposal, so it stays usable.
        /// </summary>
        internal static DataTable GetDataTable(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                SQLConn.Open();
                return GetDataTable(SQLConn, Query, commandTimeout);
            }
        }

        /// <summary>
        /// Runs GetDataTable under the token's identity, with no retry.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static DataTable GetDataTable(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return WindowsIdentity.RunImpersonated(sfToken,
                    () => GetDataTable(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Forwards to the retrying string overload.
        /// </summary>
        internal static DataTable rGetDataTable(SqlConnection SQLConn, StringBuilder Query, int commandTimeout = 120)
        {
            return rGetDataTable(SQLConn, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// Every retry reuses the caller's connection, and each attempt builds a new DataTable.
        /// </summary>
        internal static DataTable rGetDataTable(SqlConnection SQLConn, string Query, int commandTimeout = 120)
        {
            return rPipeline.Execute(
                   () => GetDataTable(SQLConn, Query, commandTimeout)
               );
        }

        /// <summary>
        /// Forwards to the retrying string overload.
        /// </summary>
        internal static DataTable rGetDataTable(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return rGetDataTable(connString, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// Each attempt opens, fills and disposes its own connection, so only a table from a
        /// successful attempt is returned.
        /// </summary>
        internal static DataTable rGetDataTable(string connString, string Query, int commandTimeout = 120)
        {
            return rPipeline.Execute(
                   () => GetDataTable(connString, Query, commandTimeout)
               );
        }

        /// <summary>
        /// Impersonation wraps the retrying call, unlike rExecuteScaler_Int with a token, where
        /// retrying wraps impersonation.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static DataTable rGetDataTable(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {

            return WindowsIdentity.RunImpersonated(sfToken,
                    () => rGetDataTable(connString, Query, commandTimeout)
                );


        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal async static Task<DataTable> rGetDataTableAsync(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return await rGetDataTableAsync(connString, Query.ToString(), commandTimeout);
        }

        /// <summary>
        /// Each attempt fills a new DataTable, so a failed attempt leaves no partial rows behind.
        /// </summary>
        internal async static Task<DataTable> rGetDataTableAsync(string connString, string Query, int commandTimeout = 120)
        {
            // This initial table is always replaced inside the lambda; if every attempt fails, the
            // pipeline throws and nothing is returned.
            DataTable dt = new DataTable();

            await rPipeline.ExecuteAsync(async cancellationToken =>
            {
                dt = new DataTable();
                using (SqlConnection SQLConn = new SqlConnection(connString))
                {
                    await SQLConn.OpenAsync();

                    DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandTimeout = commandTimeout;

                    // The cast works because SqlCommand.ExecuteReaderAsync returns a SqlDataReader
                    // behind the DbDataReader type.
                    using (SqlDataReader rdr = (SqlDataReader)await dbCommand.ExecuteReaderAsync())
                    {
                        dt.Load(rdr);
                    }
                }
            });

            return dt;
        }

        /// <summary>
        /// Runs the retrying async load under the token's identity.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task<DataTable> rGetDataTableAsync(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await rGetDataTableAsync(connString, Query, commandTimeout)
                );
            }

        #endregion

        #region (XLS Export) SQLReader Methods

        /// <summary>
        /// Always uses a 120-second timeout; there is no timeout parameter on this overload.
        /// </summary>
        internal static SqlDataReader GetSQLReader(SqlConnection SQLConn, StringBuilder Query)
        {
            return GetSQLReader(SQLConn, Query.ToString(), 120);
        }
        /// <summary>
        /// The caller owns the returned reader and must dispose it. The connection stays open after
        /// that, because no CloseConnection behavior is requested.
        /// </summary>
        internal static SqlDataReader GetSQLReader(SqlConnection SQLConn, string Query, int commandTimeout = 120)
        {
            return new SqlCommand(Query, SQLConn)
            {
                CommandType = CommandType.Text,
                CommandTimeout = commandTimeout
            }.ExecuteReader();
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static SqlDataReader GetSQLReader(SqlConnection SQLConn, StringBuilder Proc, Hashtable Params)
        {
            return GetSQLReader(SQLConn, Proc.ToString(), Params);
        }
        /// <summary>
        /// Runs Proc as a stored procedure name, not as SQL text, with no time limit. The reader
        /// leaves the caller's connection open.
        /// </summary>
        internal static SqlDataReader GetSQLReader(SqlConnection SQLConn, string Proc, Hashtable Params)
        {
            // Setup SQL Conection.
            SqlCommand com = new SqlCommand(Proc, SQLConn);
            com.CommandType = CommandType.StoredProcedure;

            // Add any passed parameters.
            if (Params != null)
            {
                // Each key is cast to string as it is enumerated, so a non-string key throws
                // InvalidCastException. Hashtable order is not fixed, but stored procedure
                // parameters are matched by name, so order does not matter.
                foreach (string key in Params.Keys)
                {
                    // AddWithValue infers the SQL type from the value's runtime type; each key
                    // must be the procedure's parameter name.
                    com.Parameters.AddWithValue(key, Params[key]);
                }
            }

            com.CommandTimeout = 0;

            return com.ExecuteReader();
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static SqlDataReader GetSQLReader(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            return GetSQLReader(connString, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// The connection stays open for the reader; closing the reader closes it.
        /// </summary>
        internal static SqlDataReader GetSQLReader(string connString, string Query, int commandTimeout = 120)
        {
            // Not in a using block: ownership passes to the returned reader through
            // CommandBehavior.CloseConnection.
            SqlConnection SQLConn = new SqlConnection(connString);
            SQLConn.Open();
            return new SqlCommand(Query, SQLConn)
            {
                CommandType = CommandType.Text,
                CommandTimeout = commandTimeout
            }.ExecuteReader(CommandBehavior.CloseConnection);
        }

        [SupportedOSPlatform("windows")]
        internal static SqlDataReader GetSQLReader(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            // The connection is opened under the token's identity, but it is read after
            // RunImpersonated returns, on the caller's identity.
            return WindowsIdentity.RunImpersonated(
                    sfToken,
                    () => GetSQLReader(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// The connection stays open for the reader; closing the reader closes it.
        /// </summary>
        internal async static Task<SqlDataReader> GetSQLReaderAsync(string connString, string Query, int commandTimeout = 120)
        {
            // Same ownership rule as the sync form: disposing the reader closes this connection.
            SqlConnection SQLConn = new SqlConnection(connString);
            await SQLConn.OpenAsync();
            return await new SqlCommand(Query, SQLConn)
            {
                CommandType = CommandType.Text,
                CommandTimeout = commandTimeout
            }.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }
        /// <summary>
        /// Opens the connection and starts the reader under the token's identity, then hands the
        /// open reader back.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task<SqlDataReader> GetSQLReaderAsync(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await GetSQLReaderAsync(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Forwards to the retrying string overload.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(SqlConnection SQLConn, StringBuilder Query)
        {
            return rGetSQLReader(SQLConn, Query.ToString());
        }
        /// <summary>
        /// The retry covers only running the query and getting the reader back. An error raised
        /// later while the caller reads rows is not retried.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(SqlConnection SQLConn, string Query)
        {
            return rPipeline.Execute(
                    () => GetSQLReader(SQLConn, Query, 120)
                );
        }

        /// <summary>
        /// Forwards to the retrying string overload.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(SqlConnection SQLConn, StringBuilder Proc, Hashtable Params)
        {
            return rGetSQLReader(SQLConn, Proc.ToString(), Params);
        }
        /// <summary>
        /// Retries the stored procedure call on the same connection with the same parameter table
        /// each time.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(SqlConnection SQLConn, string Proc, Hashtable Params)
        {
            return rPipeline.Execute(
                    () => GetSQLReader(SQLConn, Proc, Params)
                );
        }

        /// <summary>
        /// Forwards the timeout, whose default of 0 means no limit.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(string connString, StringBuilder Query, int commandTimeout = 0)
        {
            return rGetSQLReader(connString, Query.ToString(), commandTimeout);
        }
        /// <summary>
        /// commandTimeout defaults to 0 here, which means no time limit, unlike the 120-second
        /// default elsewhere.
        /// </summary>
        internal static SqlDataReader rGetSQLReader(string connString, string Query, int commandTimeout = 0)
        {
            // Each attempt opens a new connection owned by its reader.
            return rPipeline.Execute(
                    () => GetSQLReader(connString, Query, commandTimeout)
                );
        }
        


        /// <summary>
        /// Passes 120 by default, overriding the 0 default of the overload it calls. The whole
        /// retry loop runs under the token's identity.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static SqlDataReader rGetSQLReader(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            return WindowsIdentity.RunImpersonated(
                    sfToken,
                    () => rGetSQLReader(connString, Query, commandTimeout)
                );
        }

        #endregion

        #region (XLS Export) SQLExecute Methods

        /// <summary>
        /// Converts the query once and retries the same text on the caller's connection.
        /// </summary>
        internal static void rSQLExecute(SqlConnection SQLConn, StringBuilder Query)
        {
            rPipeline.Execute(
                    () => SQLExecute(SQLConn, Query.ToString())
                );
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static void rSQLExecute(SqlConnection SQLConn, StringBuilder Proc, Hashtable Params)
        {
            rSQLExecute(SQLConn, Proc.ToString(), Params);
        }
        /// <summary>
        /// Retries the stored procedure on the caller's connection, rebuilding the command and its
        /// parameters on each attempt.
        /// </summary>
        internal static void rSQLExecute(SqlConnection SQLConn, string Proc, Hashtable Params)
        {
            rPipeline.Execute(
                    () => SQLExecute(SQLConn, Proc, Params)
                );
        }

        /// <summary>
        /// Each attempt opens a new connection with the given timeout.
        /// </summary>
        internal static void rSQLExecute(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            rPipeline.Execute(
                    () => SQLExecute(connString, Query.ToString(), commandTimeout)
                );
        }

        /// <summary>
        /// Each attempt opens a new connection.
        /// </summary>
        internal static void rSQLExecute(string connString, string Query, int commandTimeout = 120)
        {
            rPipeline.Execute(
                    () => SQLExecute(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Impersonation wraps the retrying call.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static void rSQLExecute(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            WindowsIdentity.RunImpersonated(
                    sfToken,
                    () => rSQLExecute(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Each attempt awaits SQLExecuteAsync, which opens and disposes its own connection.
        /// </summary>
        internal static async Task rSQLExecuteAsync(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            await rPipeline.ExecuteAsync(async cancellationToken
                    => await SQLExecuteAsync(connString, Query.ToString(), commandTimeout)
                );
        }

        /// <summary>
        /// Same as the StringBuilder form; the pipeline's cancellation token is not passed to the
        /// query.
        /// </summary>
        internal static async Task rSQLExecuteAsync(string connString, string Query, int commandTimeout = 120)
        {
            await rPipeline.ExecuteAsync(async cancellationToken
                    => await SQLExecuteAsync(connString, Query, commandTimeout)
                );
        }


        /// <summary>
        /// Runs the retrying async call under the token's identity.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static async Task rSQLExecuteAsync(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await rSQLExecuteAsync(connString, Query, commandTimeout)
                );
        }

        #endregion

        #region (XLS Export) ExecuteNonQuery Methods

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static void SQLExecute(SqlConnection SQLConn, StringBuilder Query)
        {
            SQLExecute(SQLConn, Query.ToString());
        }

        /// <summary>
        /// Runs on the caller's open connection with no time limit and discards the affected-row
        /// count.
        /// </summary>
        internal static void SQLExecute(SqlConnection SQLConn, string Query)
        {
            DbCommand dbCommand = new SqlCommand(Query, SQLConn);
            dbCommand.CommandTimeout = 0;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static void SQLExecute(SqlConnection SQLConn, StringBuilder Proc, Hashtable Params)
        {
            SQLExecute(SQLConn, Proc.ToString(), Params);
        }
        /// <summary>
        /// Stored procedure form of SQLExecute: it runs on the caller's connection with no time
        /// limit and returns nothing.
        /// </summary>
        internal static void SQLExecute(SqlConnection SQLConn, string Proc, Hashtable Params)
        {
            // Setup SQL Conection.
            SqlCommand com = new SqlCommand(Proc, SQLConn);
            com.CommandTimeout = 0;
            com.CommandType = CommandType.StoredProcedure;
            // Add any passed parameters.
            if (Params != null)
            {
                foreach (string key in Params.Keys)
                {
                    // SqlParameter infers the SQL type from the value, as AddWithValue does in the
                    // reader overload.
                    com.Parameters.Add(new SqlParameter(key, Params[key]));
                }
            }

            com.ExecuteNonQuery(); // Run the command.
        }

        /// <summary>
        /// Forwards to the string overload.
        /// </summary>
        internal static void SQLExecute(string connString, StringBuilder Query, int commandTimeout = 120)
        {
            SQLExecute(connString, Query.ToString(), commandTimeout);
        }

        /// <summary>
        /// Opens a private connection for the statement and disposes it on success and on failure.
        /// </summary>
        internal static void SQLExecute(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                SQLConn.Open();
                DbCommand dbCommand = new SqlCommand(Query, SQLConn);
                dbCommand.CommandTimeout = commandTimeout;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs SQLExecute under the token's identity, with no retry.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static void SQLExecute(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            WindowsIdentity.RunImpersonated(
                    sfToken,
                    () => SQLExecute(connString, Query, commandTimeout)
                );
        }

        /// <summary>
        /// Both the connection and the command are disposed by using blocks once the statement
        /// finishes or throws.
        /// </summary>
        internal async static Task SQLExecuteAsync(string connString, string Query, int commandTimeout = 120)
        {
            using (SqlConnection SQLConn = new SqlConnection(connString))
            {
                await SQLConn.OpenAsync();
                using (SqlCommand SQLStatement = new SqlCommand(Query, SQLConn))
                {
                    SQLStatement.CommandTimeout = commandTimeout;
                    SQLStatement.CommandType = CommandType.Text;
                    await SQLStatement.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Runs SQLExecuteAsync under the token's identity, with no retry.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task SQLExecuteAsync(string connString, string Query, SafeAccessTokenHandle sfToken, int commandTimeout = 120)
        {
            await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await SQLExecuteAsync(connString, Query, commandTimeout)
                );
        }

        #endregion

        #region (SQL Database Query) Bulk Insert Datatable Methods

        /// <summary>
        /// Each attempt reruns the whole BulkInsertDataTable, including PreQuery and PostQuery,
        /// with the same DataTable.
        /// </summary>
        internal static void rBulkInsertDataTable(DataTable dt, string TableName
            , string? PreQuery = null, string? connString = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            rPipeline.Execute(
                    () => BulkInsertDataTable(dt, TableName, PreQuery, connString, PostQuery, dicColumnMappings, timeOut)
                );
        }

        /// <summary>
        /// This overload calls the retrying rBulkInsertDataTable under the token's identity.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static void rBulkInsertDataTable(DataTable dt, string TableName
            , string? PreQuery = null, string? connString = null, SafeAccessTokenHandle? sfToken = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            // sfToken comes before PostQuery in this signature, so callers who pass arguments by
            // position must follow this order.
            WindowsIdentity.RunImpersonated(
                            sfToken
                            , () => rBulkInsertDataTable(dt, TableName, PreQuery, connString, PostQuery, dicColumnMappings, timeOut)
                        );
        }

        /// <summary>
        /// Runs optional PreQuery, bulk-copies dt into TableName on its own connection, then runs
        /// optional PostQuery. PreQuery and PostQuery use their own retrying connections with a
        /// 120-second timeout, so they are not part of the copy's connection. timeOut applies only
        /// to the copy.
        /// </summary>
        internal static void BulkInsertDataTable(DataTable dt, string TableName
            , string? PreQuery = null, string? connString = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            // Collects the source column names so the catch block can print them.
            List<string> ColumnList = new List<string>();

            try
            {

                //Execute PreQuery if provided
                if (PreQuery != null)
                {
                    // The PreQuery is finished and its connection disposed before the copy
                    // connection opens.
                    rSQLExecute(connString, PreQuery);
                }

                using (SqlConnection SQLConn = new SqlConnection(connString))
                {
                    SQLConn.Open();
                    // Any number of rows is written in one WriteToServer call, with the copy
                    // allowed timeOut seconds.
                    SqlBulkCopy bulkCopy
                        = new SqlBulkCopy(SQLConn)
                        {
                            DestinationTableName = TableName,
                            BulkCopyTimeout = timeOut,
                            EnableStreaming = true
                        };

                    // With no mapping, each DataTable column maps to a destination column of the
                    // same name, so every name must exist in the target table.
                    if (dicColumnMappings == null)
                    {
                        for (int col = 0; col <= dt.Columns.Count - 1; col++)
                        {
                            DataColumn dc = dt.Columns[col];
                            bulkCopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);

                            //For debug purpose
                            ColumnList.Add(dc.ColumnName);
                        }
                    }
                    else
                    {
                        // Each key is a source column in dt and each value is a destination
                        // column. An empty dictionary adds no mappings, and SqlBulkCopy then
                        // matches columns by position.
                        foreach (KeyValuePair<string, string> keyValuePair in dicColumnMappings)
                        {
                            bulkCopy.ColumnMappings.Add(keyValuePair.Key, keyValuePair.Value);

                            //For debug purpose
                            ColumnList.Add(keyValuePair.Key);
                        }
                    }

                    bulkCopy.EnableStreaming = true;  //added to resolve duplicate writes to the column error.
                    // Sends every row of dt in one WriteToServer call.
                    bulkCopy.WriteToServer(dt);
                    bulkCopy.Close();

                    //Explicitly dispoe the strcutre

                    dt.Dispose();
                }

                //Execute PostQuery if provided
                if (PostQuery != null)
                {
                    // Runs only after the copy succeeded, on a new connection.
                    rSQLExecute(connString, PostQuery);
                }

            }
            catch (Exception e)
            {
                // Logs the table and the mapped source columns to the console before rethrowing.
                Console.WriteLine("Bulk Insert Exception: TableName --> " + TableName);

                foreach (string c in ColumnList)
                {
                    Console.WriteLine(c);
                }

                Console.WriteLine(e.ToString());
                // A bare throw keeps the original exception, so an enclosing retry pipeline still
                // sees the SqlException and its Number.
                throw;
            }
        }

        /// <summary>
        /// Each attempt reruns the async bulk insert from PreQuery through PostQuery.
        /// </summary>
        internal async static Task rBulkInsertDataTableAsync(DataTable dt, string TableName
            , string? PreQuery = null, string? connString = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            await rPipeline.ExecuteAsync(async cancellationToken
                    => await BulkInsertDataTableAsync(dt, TableName, PreQuery, connString, PostQuery, dicColumnMappings, timeOut)
                );
        }

        /// <summary>
        /// Impersonation wraps the retrying call. Here sfToken is a required third parameter,
        /// unlike the sync overload.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal async static Task rBulkInsertDataTableAsync(DataTable dt, string TableName
                        , SafeAccessTokenHandle sfToken
                        , string? PreQuery = null, string? connString = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            await WindowsIdentity.RunImpersonatedAsync(
                    sfToken,
                    async () => await rBulkInsertDataTableAsync(dt, TableName, PreQuery, connString, PostQuery, dicColumnMappings, timeOut)
                );
        }

        /// <summary>
        /// Each retry starts again from the first row, after the failed attempt was rolled back.
        /// </summary>
        internal async static Task rInsertDataTableAsync(DataTable dt, string tableName, string connString)
        {
            await rPipeline.ExecuteAsync(async cancellationToken
                    => await InsertDataTableAsync(dt, tableName, connString)
                );
        }

        /// <summary>
        /// Inserts the rows one INSERT at a time inside a single transaction; it is the slower
        /// alternative to SqlBulkCopy.
        /// </summary>
        private async static Task InsertDataTableAsync(DataTable dt, string tableName, string connString)
        {
            // A null or empty table returns before any connection is opened.
            if (dt == null || dt.Rows.Count == 0)
                return;

            // The column order here fixes which @p index each column gets.
            var columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

            // Closing brackets are doubled so each name stays one bracketed identifier; for
            // example a column named a]b becomes [a]]b].
            string colList = string.Join(", ", columns.Select(c => $"[{c.Replace("]", "]]")}]"));
            // Builds one placeholder per column, for example three columns give @p0, @p1, @p2.
            string paramList = string.Join(", ", columns.Select((c, i) => "@p" + i));

            // For a table named Orders with columns Id and Name this gives INSERT INTO
            // dbo.[Orders] ([Id], [Name]) VALUES (@p0, @p1); the schema is always dbo.
            string sql = $"INSERT INTO dbo.[{tableName?.Replace("]", "]]")}] ({colList}) VALUES ({paramList})";

            // Disposed in the finally block, after the transaction's using scope has ended.
            var conn = new SqlConnection(connString);
            try
            {
                await conn.OpenAsync();

                // All rows are committed together, so a failed attempt leaves none behind for the
                // retry to insert again.
                using var tx = conn.BeginTransaction();
                foreach (DataRow row in dt.Rows)
                {
                    // A new command is built for each row with the same SQL text, enlisted in the
                    // transaction so it can run on the connection.
                    using var cmd = new SqlCommand(sql, conn, tx);

                    for (int i = 0; i < columns.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + i, row[columns[i]] ?? DBNull.Value);

                    // Each row is its own round trip to the server.
                    await cmd.ExecuteNonQueryAsync();
                }
                // If any row fails before this, disposing tx without a commit rolls back the rows
                // already sent.
                await tx.CommitAsync();
            }
            finally
            {
                // The transaction was disposed when the try block ended, so the connection is
                // closed last.
                conn.Dispose();
            }
        }

        /// <summary>
        /// Async twin of BulkInsertDataTable. Here the SqlBulkCopy is disposed by a using block,
        /// and PreQuery and PostQuery go through rSQLExecuteAsync with a 120-second timeout.
        /// </summary>
        internal async static Task BulkInsertDataTableAsync(DataTable dt, string TableName
            , string? PreQuery = null, string? connString = null, string? PostQuery = null
            , Dictionary<string, string>? dicColumnMappings = null
            , int timeOut = 300)
        {
            List<string> ColumnList = new List<string>();

            try
            {

                //Execute PreQuery if provided
                if (PreQuery != null)
                {
                    // Awaited to completion before the copy connection opens.
                    await rSQLExecuteAsync(connString, PreQuery);
                }

                using (SqlConnection SQLConn = new SqlConnection(connString))
                {
                    await SQLConn.OpenAsync();
                    // The using block disposes the bulk copy before dt.Dispose runs and the
                    // connection closes.
                    using (SqlBulkCopy bulkCopy
                        = new SqlBulkCopy(SQLConn)
                        {
                            DestinationTableName = TableName,
                            BulkCopyTimeout = timeOut
                        })
                    {
                        if (dicColumnMappings == null)
                        {

                            for (int col = 0; col <= dt.Columns.Count - 1; col++)
                            {
                                DataColumn dc = dt.Columns[col];
                                bulkCopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);

                                //For debug purpose
                                ColumnList.Add(dc.ColumnName);

                            }
                        }
                        else
                        {
                            foreach (KeyValuePair<string, string> keyValuePair in dicColumnMappings)
                            {
                                bulkCopy.ColumnMappings.Add(keyValuePair.Key, keyValuePair.Value);

                                //For debug purpose
                                ColumnList.Add(keyValuePair.Key);
                            }
                        }

                        bulkCopy.EnableStreaming = true;  //added to resolve duplicate writes to the column error.
                        // Sends all rows of dt asynchronously within timeOut seconds.
                        await bulkCopy.WriteToServerAsync(dt);
                    }

                    //Explicitly dispoe the strcutre
                    dt.Dispose();
                }

                //Execute PostQuery if provided
                if (PostQuery != null)
                {
                    // Runs only after a successful copy, on its own connection.
                    await rSQLExecuteAsync(connString, PostQuery);
                }

            }
            catch (Exception e)
            {

                Console.WriteLine("Bulk Insert Exception: TableName --> " + TableName);

                foreach (string c in ColumnList)
                {
                    Console.WriteLine(c);
                }

                Console.WriteLine(e.ToString());
                // Rethrows the original exception unchanged, so rBulkInsertDataTableAsync can
                // still decide from its Number whether to retry.
                throw;
            }
        }

        #endregion

    }
}
