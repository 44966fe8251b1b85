/*
 * Runs SQL described by Query objects and returns the outcome as JSON: rows, a row count, or a
 * single value. Each single-query action opens its own connection, times the connection, execution
 * and reading phases with stopwatches, and adds those timings only on request. The plural actions
 * hand a query array to ExecuteMultiple, which runs each query either concurrently or in sequence
 * and collects every result back in array order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Serilog;
using System.Net.Http;
using Alvedor.InfoCenter.OnPremisesBackend.Configuration;
using Alvedor.InfoCenter.OnPremisesBackend.Models;
using Newtonsoft.Json.Linq;

namespace Alvedor.InfoCenter.OnPremisesBackend.Controllers
{
    public class SqlController : BaseController
    {
        /// <summary>
        /// Read once per controller instance from the Default connection string; if that entry is
        /// missing, construction throws NullReferenceException.
        /// </summary>
        private readonly string _connectionString = ConfigurationManager.ConnectionStrings["Default"].ConnectionString;

        private readonly ILogger _logger = Log.Logger;

        /// <summary>
        /// Reads only the first result set into an array of objects keyed by column name; timings
        /// holds connection, execute, read and global milliseconds.
        /// </summary>
        public async Task<JObject> ExecuteResult(Query query)
        {
            _logger.Information("SqlController.ExcecuteResult Query: " + query.ToJson());
            var timings = new JObject();
            var global = Stopwatch.StartNew();
            // A null override falls back to the Default connection string.
            using (var connection = new SqlConnection(query.ConnectionStringOverride ?? _connectionString))
            {
                var partial = Stopwatch.StartNew();
                await connection.OpenAsync();
                partial.Stop();
                timings["connection"] = partial.ElapsedMilliseconds;
                using (var command = query.CreateSqlCommand(connection))
                {
                    partial.Restart();
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        partial.Stop();
                        timings["execute"] = partial.ElapsedMilliseconds;

                        // Left null until the first row arrives, so column names are fetched only
                        // once, from the first row's reader.
                        List<JObject> records = null;
                        string[] columns = null;
                        partial.Restart();
                        while (await reader.ReadAsync())
                        {
                            if (records == null)
                            {
                                records = new List<JObject>();
                                columns = new string[reader.FieldCount];
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    var columnName = reader.GetName(i);
                                    columns[i] = columnName;
                                }
                            }

                            var item = new JObject();
                            for (var i = 0; i < reader.FieldCount; i++)
                                item[columns[i]] = new JValue(reader.GetValue(i));
                            records.Add(item);
                        }
                        partial.Stop();
                        timings["read"] = partial.ElapsedMilliseconds;
                        global.Stop();
                        timings["global"] = global.ElapsedMilliseconds;
                        var returnValue = new JObject();
                        // No rows leaves records null, which becomes an empty records array rather
                        // than a missing key.
                        returnValue["records"] = records == null ? new JArray() : new JArray(records);
                        if (query.IncludeTimings) returnValue["timings"] = timings;
                        return returnValue;
                    }
                }
            }
        }

        public async Task<JObject> ExecuteResults(Query[] queries)
        {
            _logger.Information("SqlController.ExcecuteResults Query: " + queries.ToJson());
            return await ExecuteMultiple(queries, ExecuteResult);
        }

        public async Task<JObject> ExecuteNonQuery(Query query)
        {
            _logger.Information("SqlController.ExecuteNonQuery Query: " + query.ToJson());
            var timings = new JObject();
            var global = Stopwatch.StartNew();
            using (var connection = new SqlConnection(query.ConnectionStringOverride ?? _connectionString))
            {
                var partial = Stopwatch.StartNew();
                await connection.OpenAsync();
                partial.Stop();
                timings["connection"] = partial.ElapsedMilliseconds;
                using (var command = query.CreateSqlCommand(connection))
                {
                    partial.Restart();
                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    partial.Stop();
                    timings["execute"] = partial.ElapsedMilliseconds;
                    global.Stop();
                    timings["global"] = global.ElapsedMilliseconds;
                    var returnValue = new JObject();
                    // value is the count ExecuteNonQueryAsync reports for the command.
                    returnValue["value"] = rowsAffected;
                    if (query.IncludeTimings)
                        returnValue["timings"] = timings;
                    return returnValue;
                }
            }
        }

        public async Task<JObject> ExecuteNonQueries(Query[] queries)
        {
            _logger.Information("SqlController.ExecuteNonQueries Query: " + queries.ToJson());
            return await ExecuteMultiple(queries, ExecuteNonQuery);
        }

        public async Task<JObject> ExecuteScalar(Query query)
        {
            _logger.Information("SqlController.ExecuteScalar Query: " + query.ToJson());
            var timings = new JObject();
            var global = Stopwatch.StartNew();
            using (var connection = new SqlConnection(query.ConnectionStringOverride ?? _connectionString))
            {
                var partial = Stopwatch.StartNew();
                await connection.OpenAsync();
                partial.Stop();
                timings["connection"] = partial.ElapsedMilliseconds;
                using (var command = query.CreateSqlCommand(connection))
                {
                    partial.Restart();
                    var scalar = await command.ExecuteScalarAsync();
                    partial.Stop();
                    timings["execute"] = partial.ElapsedMilliseconds;
                    global.Stop();
                    timings["global"] = global.ElapsedMilliseconds;
                    var returnValue = new JObject();
                    // value holds the first column of the first row; with no rows the scalar is
                    // null.
                    returnValue["value"] = new JValue(scalar);
                    if (query.IncludeTimings)
                        returnValue["timings"] = timings;
                    return returnValue;
                }
            }
        }

        public async Task<JObject> ExecuteScalars(Query[] queries)
        {
            _logger.Information("SqlController.ExecuteScalars Query: " + queries.ToJson());
            return await ExecuteMultiple(queries, ExecuteScalar);
        }

        /// <summary>
        /// Shared by the three plural actions; func is the matching single-query action, and each
        /// query's Result receives its JSON.
        /// </summary>
        private static async Task<JObject> ExecuteMultiple(Query[] queries, Func<Query, Task<JObject>> func)
        {
            // Queries not marked SerializeExecution are started first without awaiting, so they
            // run alongside each other and alongside the serialized ones below.
            var parallelized = queries.Where(q => !q.SerializeExecution).ToArray();
            var tasks = new Task[parallelized.Length];
            for (var i = 0; i < parallelized.Length; i++)
            {
                var index = i;
                // index copies i so each continuation writes to its own query; t.Result rethrows a
                // failure, which then surfaces from WaitAll.
                tasks[index] = func(parallelized[index]).ContinueWith(t => parallelized[index].Result = t.Result);
            }
            // Serialized queries run one after another, each awaited before the next starts.
            foreach (var query in queries.Where(q => q.SerializeExecution).ToArray())
                query.Result = await func(query);
            // Blocks the current thread until every concurrent query has stored its result.
            Task.WaitAll(tasks);
            // Results follow input order, not finish order: for queries A (concurrent), B
            // (serialized), C (concurrent), the array is A, B, C.
            return new JObject {["results"] = new JArray(queries.Select(q => q.Result))};
        }
    }
}
