/*
 * Runs the backend's OWIN Startup pipeline in-process on port 4712 and checks its HTTP behaviour
 * through a real HttpClient: the shared-secret header gate, the status endpoint's database error,
 * and how much detail a failure returns. xUnit creates the test class once per test, so each test
 * gets a fresh captured log, client and host, and Dispose closes the client before the host. Post
 * adds the X-SHARED-SECRET header unless null is passed. PostOk also asserts 200 and returns the
 * body. WaitForLog polls the captured Serilog events for a message that starts with a given
 * prefix.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Owin.Hosting;
using Owin;
using Serilog.Events;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    // Startup's pipeline on a local port, as BackendService hosts it.
    public abstract class PipelineTests : IDisposable
    {
        public const string Secret = "change-this-secret";
        /// <summary>
        /// Field initializers run in declaration order, so Serilog's global Log.Logger already
        /// points at this sink when the host is started two lines below.
        /// </summary>
        protected readonly TestLog Log = TestLog.Install();
        protected readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:4712/") };
        /// <summary>
        /// Binds every host name on 4712, while Client talks to localhost:4712. The assembly
        /// disables test parallelization, so no two hosts claim the fixed port at once.
        /// </summary>
        private readonly IDisposable _host = WebApp.Start<Startup>("http://+:4712");

        public void Dispose()
        {
            Client.Dispose();
            _host.Dispose();
        }

        /// <summary>
        /// A null secret sends no header at all, which differs from sending a wrong one. The call
        /// blocks on .Result.
        /// </summary>
        protected HttpResponseMessage Post(string path, string json, string secret = Secret)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (secret != null)
            {
                request.Headers.Add("X-SHARED-SECRET", secret);
            }
            return Client.SendAsync(request).Result;
        }

        protected string PostOk(string path, string json)
        {
            var response = Post(path, json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        protected LogEvent WaitForLog(string start)
        {
            LogEvent found = null;
            // The assignment inside the predicate keeps the matching event so it can be returned
            // once WaitUntil succeeds. WaitUntil throws TimeoutException after 60 seconds if no
            // rendered message starts with the prefix.
            StandIn.WaitUntil(() => (found = Log.Events.FirstOrDefault(e => e.RenderMessage().StartsWith(start))) != null, $"\"{start}\" logged");
            return found;
        }
    }

    // No database is reachable here.
    public class ApiTests : PipelineTests
    {
        [Fact]
        public void CallsWithoutTheSharedSecretAreForbidden()
        {
            // Covers both a missing header and a wrong value, and the forbidden answer must have
            // an empty body.
            foreach (var secret in new[] { null, "wrong" })
            {
                var sql = Post("api/Sql/ExecuteScalar", "{\"Sql\":\"SELECT 1\"}", secret);
                Assert.Equal(HttpStatusCode.Forbidden, sql.StatusCode);
                Assert.Equal("", sql.Content.ReadAsStringAsync().Result);
            }
            // The file endpoint is gated as well. Client's default headers are empty here, so this
            // GET carries no secret.
            var file = Client.GetAsync("api/File/GetFromSql?connectionString=x&fkArchive=1&fkArchivFilesRevision=1").Result;
            Assert.Equal(HttpStatusCode.Forbidden, file.StatusCode);
        }

        [Fact]
        public void StatusReportsTheDatabaseError()
        {
            // No database is reachable in this fixture, so the status body is a JSON string that
            // begins with ERR.
            Assert.StartsWith("\"ERR - ", Client.GetStringAsync("status").Result);
        }

        [Fact]
        public void FailuresShowTheirDetailsToLocalCallersOnly()
        {
            // Port 1 with a one-second connect timeout makes the override fail fast. The result is
            // a 500 whose body, for the local caller on 4712, includes a StackTrace property.
            const string unreachable = "{\"Sql\":\"SELECT 1\",\"ConnectionStringOverride\":\"Data Source=127.0.0.1,1;Connect Timeout=1\"}";
            Assert.Contains("\"StackTrace\"", Post("api/Sql/ExecuteScalar", unreachable).Content.ReadAsStringAsync().Result);
            // Mono's listener takes a call to this machine's own address as local, so the remote caller is marked here.
            using (WebApp.Start("http://+:4713", app => new Startup().Configuration(app.Use((context, next) => { context.Set("server.IsLocal", false); return next(); }))))
            {
                // The second host on 4713 wraps Startup in a middleware that sets server.IsLocal
                // to false before the pipeline runs. The same failure must then be reduced to the
                // generic message.
                var remote = Post("http://localhost:4713/api/Sql/ExecuteScalar", unreachable);
                Assert.Equal(HttpStatusCode.InternalServerError, remote.StatusCode);
                Assert.Equal("{\"Message\":\"An error has occurred.\"}", remote.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
