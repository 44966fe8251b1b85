/*
 * Builds a command with Query.CreateSqlCommand and no database; an unopened SqlConnection is
 * enough. The dictionary has four entries but only three parameters result. The entry with an
 * empty name is dropped, names without one gain a leading @, and a null value becomes
 * DBNull.Value, in the dictionary's order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Alvedor.InfoCenter.OnPremisesBackend.Models;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class QueryTests
    {
        [Fact]
        public void ParametersGetALeadingAtNullsBecomeDbNullAndEmptyNamesAreSkipped()
        {
            var query = new Query
            {
                Sql = "SELECT @a, @b, @c",
                Parameters = new Dictionary<string, object> { { "a", 1 }, { "@b", "two" }, { "c", null }, { "", 4 } }
            };

            var command = query.CreateSqlCommand(new SqlConnection());

            Assert.Equal("SELECT @a, @b, @c", command.CommandText);
            Assert.Equal(new[] { "@a", "@b", "@c" }, command.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName));
            Assert.Equal(new object[] { 1, "two", DBNull.Value }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));
        }
    }
}
