using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class RelayTests : IClassFixture<SqlStandIn>
    {
        [Fact]
        public void CallersRequestsThroughTheRelayReachTheServiceUntilItStops()
        {
            // Started outside the using blocks so the finally kills the relay even if the service
            // setup throws.
            var relay = StandIn.Start("RelayServer", "14340 user:pass", "listening");
            try
            {
                using (var service = new BuiltService())
                using (var client = new HttpClient())
                {
                    service.SetAppSetting("RelayServerUrl", "http://127.0.0.1:14340/");
                    // A minimum and maximum reconnect wait of one second keeps the connector's
                    // retries short, as the logged "1-1s" confirms.
                    service.SetAppSetting("RelayServerConnectMinWaitingSeconds", "1");
                    service.SetAppSetting("RelayServerConnectMaxWaitingSeconds", "1");
                    File.WriteAllText(Path.Combine(service.Folder, "security.ini"), "[Identity]\nUserName=user\nPassword=pass\n");
                    service.Start();
                    service.WaitForOutput("Configuration loaded: Username: user | Url: http://127.0.0.1:14340/ | Reconnect between: 1-1s");
                    service.WaitForOutput("service is now running");
                    HttpResponseMessage response = null;
                    StandIn.WaitUntil(() =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:14340/relay/user/kwpbackend/api/Sql/ExecuteScalar")
                        {
                            Content = new StringContent("{\"Sql\":\"SELECT 40 + 2\"}", Encoding.UTF8, "application/json")
                        };
                        request.Headers.Add("X-SHARED-SECRET", PipelineTests.Secret);
                        response = client.SendAsync(request).Result;
                        // A 503 from the relay means no connector yet. Any other status ends the
                        // wait and is checked on the next line.
                        return response.StatusCode != HttpStatusCode.ServiceUnavailable;
                    }, "the connector");
                    Assert.Equal("{\"value\":42}", response.Content.ReadAsStringAsync().Result);

                    Assert.Equal(0, service.Stop());
                    // After a clean stop with exit code 0, the relay must again report the path as
                    // unavailable.
                    StandIn.WaitUntil(() => client.GetAsync("http://127.0.0.1:14340/relay/user/kwpbackend/status").Result.StatusCode == HttpStatusCode.ServiceUnavailable, "the connector to go");
                }
            }
            finally
            {
                StandIn.Stop(relay);
            }
        }

        [Fact]
        public void RelayWithoutSecurityIniFailsTheStart()
        {
            using (var service = new BuiltService())
            {
                // No security.ini is written into the folder, so the start must fail. The logged
                // message names the file as Security.ini.
                service.SetAppSetting("RelayServerUrl", "http://127.0.0.1:14340/");
                service.Start();
                service.WaitForOutput("The service failed to start");

                Assert.Equal(1, service.Stop());
                Assert.Contains("Error during start of the service.", service.Output);
                Assert.Contains("The file \"Security.ini\" hasn't been found", service.Output);
            }
        }
    }
}
