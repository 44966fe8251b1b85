using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class ServiceTests : IClassFixture<SqlStandIn>
    {
        public static object Sql(string sql, string value = null)
        {
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Default"].ConnectionString))
            {
                connection.Open();
                var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@value", (object)value ?? "");
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void StartsAnswersAndStopsOnCtrlC()
        {
            using (var service = new BuiltService())
            {
                service.Start();
                service.WaitForOutput("service is now running");

                using (var client = new HttpClient())
                {
                    // The built service answers on 4711, not on the 4712 used by the in-process
                    // host.
                    Assert.Equal("\"OK\"", client.GetStringAsync("http://localhost:4711/status").Result);
                }
                Assert.Equal(0, service.Stop());

                Assert.Contains("Control+C detected, attempting to stop service.", service.Output);
                var log = File.ReadAllText(Path.Combine(service.Folder, "logs", "backend.log"));
                Assert.Contains("[INF] Topshelf v", log);
                // With no GrdFelde row, the service logs that no ini content was found, and it
                // writes no security.ini.
                Assert.Contains("No content of the ini-file found in database.", log);
                Assert.Contains("AutoUpdater is deactivated", log);
                Assert.False(File.Exists(Path.Combine(service.Folder, "security.ini")));
            }
        }

        [Fact]
        public void UptimeCounterGrowsEveryTenSecondsWhileTheServiceRuns()
        {
            const string counter = "SELECT UptimeCounter FROM dbo.UptimeTracking WHERE Id = 1";
            using (var service = new BuiltService())
            {
                service.Start();
                service.WaitForOutput("service is now running");
                // The counter row may not exist right after start; until it does, ExecuteScalar
                // returns null.
                StandIn.WaitUntil(() => Sql(counter) != null, "the counter's row");
                var first = (long)Sql(counter);
                // Waits up to 15 seconds for exactly one increment, which is enough for one
                // ten-second tick.
                StandIn.WaitUntil(() => (long)Sql(counter) == first + 1, "the counter to grow", 15);
                service.Stop();

                var stopped = Sql(counter);
                // Sleeps past one more ten-second tick to show the counter stays the same after
                // Stop.
                Thread.Sleep(11000);
                Assert.Equal(stopped, Sql(counter));
            }
        }

        [Fact]
        public void StartWritesSecurityIniFromTheDatabaseRowAndDeletesTheRow()
        {
            const string ini = "[Identity]\nUserName=user\nPassword=pass\n";
            Sql("INSERT INTO dbo.GrdFelde (GrdNummer, GrdInhalt) VALUES ('TT2ALVEDOR2015', @value)", ini);
            using (var service = new BuiltService())
            {
                service.Start();
                service.WaitForOutput("service is now running");
                service.Stop();

                Assert.Equal(ini, File.ReadAllText(Path.Combine(service.Folder, "security.ini")));
                // After writing the file, the service must have deleted the row, leaving the table
                // empty. The count is compared as 0L.
                Assert.Equal(0L, Sql("SELECT COUNT(*) FROM dbo.GrdFelde"));
            }
        }
    }
}
