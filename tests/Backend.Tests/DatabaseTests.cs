using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class DatabaseTests : PipelineTests, IClassFixture<SqlStandIn>
    {
        private const string File = "api/File/{0}?connectionString=Data%20Source%3D127.0.0.1%2C14330%3BUser%20ID%3Dx%3BPassword%3Dy&fkArchive={1}&fkArchivFilesRevision=7";

        [Fact]
        public void SqlActionsRunTheCallersSql()
        {
            Assert.Equal("\"OK\"", Client.GetStringAsync("api/Status/GetStatus").Result);
            PostOk("api/Sql/ExecuteNonQuery", "{\"Sql\":\"CREATE TABLE Items (Id INT, Name NVARCHAR(MAX))\"}");
            // Parameter names are accepted with or without the leading @, and a JSON null is bound
            // as a database null. With IncludeTimings, the answer also carries a timings object
            // whose numbers vary, so only the prefix is compared.
            var inserted = PostOk("api/Sql/ExecuteNonQuery", "{\"Sql\":\"INSERT INTO Items VALUES (@id, @name), (2, @none)\",\"Parameters\":{\"id\":1,\"@name\":\"one\",\"none\":null},\"IncludeTimings\":true}");
            Assert.StartsWith("{\"value\":2,\"timings\":{\"connection\":", inserted);

            // Each row comes back as an object keyed by column name, and SQL NULL appears as JSON
            // null.
            Assert.Equal("{\"records\":[{\"Id\":1,\"Name\":\"one\"},{\"Id\":2,\"Name\":null}]}", PostOk("api/Sql/ExecuteResult", "{\"Sql\":\"SELECT * FROM Items ORDER BY Id\"}"));
            Assert.Equal("{\"value\":2}", PostOk("api/Sql/ExecuteScalar", "{\"Sql\":\"SELECT COUNT(*) FROM Items\",\"IncludeTimings\":false}"));
            // ConnectionStringOverride replaces the default connection for this call only.
            // Pointing it at port 1 must give a 500.
            var unreachable = Post("api/Sql/ExecuteScalar", "{\"Sql\":\"SELECT 1\",\"ConnectionStringOverride\":\"Data Source=127.0.0.1,1;Connect Timeout=1\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, unreachable.StatusCode);
        }

        [Fact]
        public void SeveralQueriesAnswerInTheOrderGiven()
        {
            // Builds six queries, SELECT 1 to SELECT 6, with SerializeExecution false for odd i
            // and true for even i. Whatever that mix does to execution, the results must come back
            // in request order.
            var queries = string.Join(",", Enumerable.Range(1, 6).Select(i => $"{{\"Sql\":\"SELECT {i} AS n\",\"SerializeExecution\":{(i % 2 == 0 ? "true" : "false")}}}"));

            Assert.Equal("{\"results\":[{\"value\":1},{\"value\":2},{\"value\":3},{\"value\":4},{\"value\":5},{\"value\":6}]}", PostOk("api/Sql/ExecuteScalars", $"[{queries}]"));
            Assert.StartsWith("{\"results\":[{\"records\":[{\"n\":1}]},{\"records\":[{\"n\":2}]}", PostOk("api/Sql/ExecuteResults", $"[{queries}]"));
            // The first batch creates Pairs and inserts one row, and the second inserts two rows,
            // so the reported counts are 1 and 2. The second depends on the table made by the
            // first.
            Assert.Equal("{\"results\":[{\"value\":1},{\"value\":2}]}", PostOk("api/Sql/ExecuteNonQueries", "[{\"Sql\":\"CREATE TABLE Pairs (a INT); INSERT INTO Pairs VALUES (1)\",\"SerializeExecution\":true},{\"Sql\":\"INSERT INTO Pairs VALUES (2), (3)\",\"SerializeExecution\":true}]"));
        }

        [Fact]
        public void BadSqlAnswersTheSqlErrorAndIsLogged()
        {
            var response = Post("api/Sql/ExecuteScalar", "{\"Sql\":\"SELECT nope FROM nowhere\"}");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("no such table: nowhere", response.Content.ReadAsStringAsync().Result);
            var logged = WaitForLog("Error during handling API request.");
            Assert.Contains("no such table: nowhere", logged.Exception.Message);
            var message = logged.RenderMessage();
            Assert.Contains("Controller: Alvedor.InfoCenter.OnPremisesBackend.Controllers.SqlController, Action: ExecuteScalar, Arguments: {", message);
            Assert.Contains("SELECT nope FROM nowhere", message);
        }

        [Fact]
        public void FilesAreStoredAndTheNewestIsServed()
        {
            var older = new byte[] { 1, 2, 3 };
            var newer = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            // The same archive and revision ids are stored twice. The later, 20000-byte upload is
            // the one that GetFromSql and GetSizeFromSql must return.
            foreach (var content in new[] { older, newer })
            {
                var request = new HttpRequestMessage(HttpMethod.Post, string.Format(File, "CreateFile", 3) + "&creator=me&createdAt=2024-05-01T10:00:00&checkHash=h")
                {
                    Content = new ByteArrayContent(content)
                };
                request.Headers.Add("X-SHARED-SECRET", Secret);
                Assert.Equal("\"OK\"", Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            }
            // From here on, every GET carries the secret through the client's default headers.
            Client.DefaultRequestHeaders.Add("X-SHARED-SECRET", Secret);

            // GetFromSql answers with a JSON string of base64, so the quotes are trimmed before
            // decoding.
            Assert.Equal(newer, Convert.FromBase64String(Client.GetStringAsync(string.Format(File, "GetFromSql", 3)).Result.Trim('"')));
            Assert.Equal("20000", Client.GetStringAsync(string.Format(File, "GetSizeFromSql", 3)).Result);
            // Archive id 4 was never stored, so the answer must be a 404 whose body names both
            // ids.
            var unknown = Client.GetAsync(string.Format(File, "GetFromSql", 4)).Result;
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Contains("File with archive id 4 and file revision id 7 not found.", unknown.Content.ReadAsStringAsync().Result);
        }
    }
}
