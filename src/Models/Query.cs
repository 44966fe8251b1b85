/*
 * Holds a client-supplied SQL text with named parameters and turns it into a SqlCommand on a
 * connection that the caller owns. JsonIgnore leaves Result out of JSON serialization.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Alvedor.InfoCenter.OnPremisesBackend.Models
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Serilog;

    public class Query
    {
        public string ConnectionStringOverride { get; set; }
        public string Sql { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public bool IncludeTimings { get; set; }
        public bool SerializeExecution { get; set; }

        [JsonIgnore]
        public JObject Result { get; set; }

        public SqlCommand CreateSqlCommand(SqlConnection connection)
        {
            var command = connection.CreateCommand();
            command.CommandText = Sql;

            if (Parameters != null)
            {
                foreach (var parameter in Parameters)
                {
                    var param = parameter.Key;
                    if (!string.IsNullOrEmpty(param))
                    {
                        if (param[0] != '@')
                        {
                            param = "@" + param;
                        }
                        command.Parameters.AddWithValue(param, parameter.Value ?? DBNull.Value);
                    }
                }
            }

            return command;
        }
    }
}
