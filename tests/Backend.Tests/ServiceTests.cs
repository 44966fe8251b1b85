using System.IO;
using System.Net.Http;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsAnswersAndStopsOnCtrlC()
        {
            using (var service = new BuiltService())
            {
                service.Start();
                service.WaitForOutput("service is now running");

                using (var client = new HttpClient())
                {
                    Assert.StartsWith("\"ERR - ", client.GetStringAsync("http://localhost:4711/status").Result);
                }
                Assert.Equal(0, service.Stop());

                Assert.Contains("Control+C detected, attempting to stop service.", service.Output);
                var log = File.ReadAllText(Path.Combine(service.Folder, "logs", "backend.log"));
                Assert.Contains("[INF] Topshelf v", log);
                Assert.Contains("AutoUpdater is deactivated", log);
            }
        }
    }
}
