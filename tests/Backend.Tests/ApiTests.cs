using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    // Startup's pipeline on a local port, as BackendService hosts it, without a database.
    public class ApiTests : IDisposable
    {
        public const string Secret = "change-this-secret";
        private readonly TestLog _log = TestLog.Install();
        private readonly IDisposable _host;
        private readonly HttpClient _client;

        public ApiTests()
        {
            _host = WebApp.Start<Startup>("http://+:4712");
            _client = new HttpClient { BaseAddress = new Uri("http://localhost:4712/") };
        }

        public void Dispose()
        {
            _client.Dispose();
            _host.Dispose();
        }

        public static HttpRequestMessage Post(string path, string json, string secret)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (secret != null)
            {
                request.Headers.Add("X-SHARED-SECRET", secret);
            }
            return request;
        }

        [Fact]
        public void CallsWithoutTheSharedSecretAreForbidden()
        {
            foreach (var secret in new[] { null, "wrong" })
            {
                var sql = _client.SendAsync(Post("api/Sql/ExecuteScalar", "{\"Sql\":\"SELECT 1\"}", secret)).Result;
                Assert.Equal(HttpStatusCode.Forbidden, sql.StatusCode);
                Assert.Equal("", sql.Content.ReadAsStringAsync().Result);
            }
            var file = _client.GetAsync("api/File/GetFromSql?connectionString=x&fkArchive=1&fkArchivFilesRevision=1").Result;
            Assert.Equal(HttpStatusCode.Forbidden, file.StatusCode);
        }

        [Fact]
        public void StatusReportsTheDatabaseError()
        {
            var status = _client.GetStringAsync("status").Result;
            Assert.StartsWith("\"ERR - ", status);
        }

        [Fact]
        public void FailingActionIsLoggedWithControllerActionAndArguments()
        {
            var body = "{\"Sql\":\"SELECT 42\",\"ConnectionStringOverride\":\"Data Source=127.0.0.1,1;Connect Timeout=1\"}";
            var response = _client.SendAsync(Post("api/Sql/ExecuteScalar", body, Secret)).Result;

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var logged = WaitFor(() => _log.Events.FirstOrDefault(e => e.Exception != null && e.RenderMessage().StartsWith("Error during handling API request.")));
            var message = logged.RenderMessage();
            Assert.Contains("Controller: Alvedor.InfoCenter.OnPremisesBackend.Controllers.SqlController", message);
            Assert.Contains("Action: ExecuteScalar", message);
            Assert.Contains("SELECT 42", message);
        }

        public static T WaitFor<T>(Func<T> find) where T : class
        {
            for (var i = 0; i < 100; i++)
            {
                var found = find();
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Not found in time.");
        }
    }
}
