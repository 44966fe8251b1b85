using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    // Starts stubs/SqlServer on the port of App.config's Default connection, with a new database made from src/Schema.sql.
    public class SqlStandIn : IDisposable
    {
        private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly Process _process;

        public SqlStandIn()
        {
            _process = StandIn.Start("SqlServer", $"14330 \"{_database}\" \"{StandIn.Repository}/src/Schema.sql\"", "listening");
            // A failed open before makes SqlClient's pool answer with that failure for a while.
            SqlConnection.ClearAllPools();
        }

        public void Dispose()
        {
            StandIn.Stop(_process);
            // Otherwise, pooled connections to the killed server could be reused by the next
            // fixture on the same port.
            SqlConnection.ClearAllPools();
            File.Delete(_database);
        }
    }

    public static class StandIn
    {
        /// <summary>
        /// Resolved five directories above the test output folder.
        /// </summary>
        public static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        // Runs the built stand-in stubs/<name> with dotnet and waits until it prints the expected text.
        public static Process Start(string name, string arguments, string expected)
        {
            var dll = Built(name, name + ".dll");
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            // Reads stdout line by line until the expected text appears. If the process exits
            // first, ReadLine returns null and the process is returned anyway. Output after the
            // matching line is not read.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains(expected))
            {
            }
            return process;
        }

        public static string Built(string name, string file)
        {
            // Takes the first match under bin, in any subfolder. If nothing is found, indexing the
            // empty array throws IndexOutOfRangeException.
            return Directory.GetFiles(Path.Combine(Repository, "stubs", name, "bin"), file, SearchOption.AllDirectories)[0];
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 60)
        {
            // Checks every 100 ms, seconds*10 times, so the default of 60 seconds gives 600
            // checks. The condition is tested before each sleep, so one that is already true
            // returns at once.
            for (var i = 0; i < seconds * 10; i++)
            {
                if (condition())
                {
                    return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Waited in vain for " + what);
        }

        public static void Stop(Process process)
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
