/*
 * Entry point and Windows service wiring. Main fixes the working directory, sets up Serilog from
 * app settings and reads the port, then Topshelf hosts BackendService. On start the service first
 * makes sure security.ini exists, creating it once from a database row that is then deleted. It
 * then loads the relay settings, connects to the relay server if one is configured, optionally
 * runs the update checker, and only then opens the local web API. On stop the relay connector is
 * released before the web host.
 */
using Alvedor.InfoCenter.OnPremisesBackend.Update;
using Serilog;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Topshelf;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public class Program
    {
        private static RelayServerConnector _connector;
        private static ILogger _logger;

        public static int Main()
        {
            // Change Working directory to directory of the entry assembly because Topshelf changes the current directory.
            // This means that the new serilog logs are created in the wrong directory.
            // The correct way is restarting the application or following the workarround below.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            Log.Logger = new LoggerConfiguration()
                            .ReadFrom.AppSettings()
                            .CreateLogger();
            _logger = Log.Logger;

            try
            {
                // Determine port
                var portStr = ConfigurationManager.AppSettings["Port"];
                // A missing or non-numeric Port setting falls back to 4711.
                if(!int.TryParse(portStr, out var port))
                {
                    port = 4711;
                }

                // Returns Topshelf's exit code. Only exceptions during host setup reach the catch
                // below and yield -1.
                return StartService(port, _logger);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during setting up onPremiseBackend.");
                return -1;
            }
        }

        private static int StartService(int port, ILogger logger)
        {
            // Filled in by the ConstructUsing callback and read later by the update checker, so it
            // depends on construction happening before start.
            string serviceName = string.Empty;

            var result = HostFactory.New(config =>
            {
                config.Service<BackendService>(settings =>
                    {
                        settings.ConstructUsing(s => 
                            {
                                serviceName = s.ServiceName;
                                return new BackendService(port);
                            });

                        // Returning false tells Topshelf the start failed. Any exception in the
                        // sequence below ends here, for example when a relay URL is set but
                        // security.ini is still missing after the database attempt.
                        settings.WhenStarted((s, host)  =>
                            {
                                try
                                {
                                    // Database content is used only when no file exists, so an
                                    // existing file is never overwritten.
                                    if (!RelayServerConfig.IniFileExists())
                                    {
                                        CreateIniFileFromDatabase(logger);
                                    }

                                    var relayConfig = RelayServerConfig.Create();
                                    if (relayConfig != null)
                                    {
                                        logger.Information($"Configuration loaded: Username: {relayConfig.UserName} | Url: {relayConfig.Url} | Reconnect between: {relayConfig.MinConnectWaitTime}-{relayConfig.MaxConnectWaitTime}s");
                                        // The connector points at the local port even though the
                                        // web host is only started at the end of this callback.
                                        _connector = StartConnector(relayConfig, port);
                                        logger.Information("Configuration for Relay server connector has been found => Starting OnPremisesBackend as well as relay server connector.");
                                    }
                                    else
                                    {
                                        logger.Information("Configuration for Relay server connector not found => Starting OnPremisesBackend only.");
                                    }

                                    try
                                    {
                                        if (ConfigurationManager.AppSettings["AutoUpdate"] == "true")
                                        {
                                            logger.Information("AutoUpdater is activated");
                                            var cyclicUpdateChecker = new CyclicUpdateChecker(logger, serviceName);
                                            // Blocks the start until the update check task
                                            // finishes. Its failures only log a warning, and the
                                            // service still starts.
                                            cyclicUpdateChecker.Start().Wait();
                                        }
                                        else
                                        {
                                            logger.Warning("AutoUpdater is deactivated");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Warning(ex, "Update failed.");
                                    }

                                    return s.Start();
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, "Error during start of the service.");
                                    return false;
                                }
                            });

                        // Disconnects the relay first, then disposes the web host; both steps do
                        // nothing if they were never started.
                        settings.WhenStopped(s => 
                            {
                                StopConnector();
                                s.Stop();
                            });
                    });

                config.UseSerilog();
                // Registered as a delayed automatic start service that runs under the LocalSystem
                // account.
                config.StartAutomaticallyDelayed();
                config.RunAsLocalSystem();

                config.SetDisplayName("ALVEDOR InfoCenter On-Premises Backend");
                config.SetDescription("ALVEDOR InfoCenter On-Premises Backend");
                config.SetServiceName("AlvedorInfoCenterOnPremisesBackend");
            }).Run();

            // Casts the TopshelfExitCode to int; 0 means success.
            return (int)result;
        }

        /// <summary>
        /// Failures here are logged and swallowed so that start continues. Whether the missing file
        /// then matters is decided by RelayServerConfig.Create.
        /// </summary>
        private static void CreateIniFileFromDatabase(ILogger logger)
        {
            logger.Information("Trying to create ini-file from database.");

            var connString = ConfigurationManager.ConnectionStrings["Default"];
            if (!string.IsNullOrWhiteSpace(connString?.ConnectionString))
            {
                try
                {
                    var iniFileInDatabase = GetIniConfigFileFromDatabase(connString);
                    // An empty or whitespace value is treated as no value, and nothing is written.
                    if (!string.IsNullOrWhiteSpace(iniFileInDatabase))
                    {
                        RelayServerConfig.CreateIniFile(iniFileInDatabase);
                        // The row is deleted only after the file was written, so afterwards the
                        // credentials exist only in security.ini. If writing throws, the row stays
                        // for the next start.
                        DeleteIniFileContentFromDatabase(connString);
                    }
                    else
                    {
                        logger.Information("No content of the ini-file found in database.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error during reading database and creation of the ini-file.");
                }
            }
            else
            {
                logger.Error("Connection string with the key \"Default\" not found.");
            }
        }

        /// <summary>
        /// Returns null when no row has the key. The key is passed as a parameter.
        /// </summary>
        private static string GetIniConfigFileFromDatabase(ConnectionStringSettings connString)
        {
            using (var sqlConnection = new SqlConnection(connString.ConnectionString))
            {
                sqlConnection.Open();
                using (var sqlCommand = sqlConnection.CreateCommand())
                {
                    sqlCommand.CommandText = "SELECT GrdInhalt FROM dbo.GrdFelde WHERE GrdNummer = @key";
                    sqlCommand.Parameters.AddWithValue("@key", "TT2ALVEDOR2015");
                    // ExecuteScalar reads only the first column of the first row.
                    return (string)sqlCommand.ExecuteScalar();
                }
            }
        }

        private static void DeleteIniFileContentFromDatabase(ConnectionStringSettings connString)
        {
            using (var sqlConnection = new SqlConnection(connString.ConnectionString))
            {
                sqlConnection.Open();
                using (var sqlCommand = sqlConnection.CreateCommand())
                {
                    sqlCommand.CommandText = "DELETE FROM dbo.GrdFelde WHERE GrdNummer = @key";
                    sqlCommand.Parameters.AddWithValue("@key", "TT2ALVEDOR2015");
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Creates the connector with the relay credentials and timing, registers the local API as
        /// target kwpbackend and starts connecting. The timeout is passed as truncated whole
        /// seconds, so 00:00:10.9 becomes 10.
        /// </summary>
        private static RelayServerConnector StartConnector(RelayServerConfig relayConfig, int port)
        {
            var connector = new RelayServerConnector(
                Assembly.GetEntryAssembly(), 
                relayConfig.UserName, 
                relayConfig.Password, 
                relayConfig.Url, 
                (int)relayConfig.Timeout.TotalSeconds, 
                relayConfig.TokenRefreshWindowInSeconds, //Token can be refreshed in a certain time frame.
                relayConfig.MinConnectWaitTime,
                relayConfig.MaxConnectWaitTime)
            {
                RelayedRequestHeader = "X-Relayed"
            };
            // Relayed requests for this target are forwarded to the local web API on the same port
            // that BackendService listens on.
            connector.RegisterOnPremiseTarget("kwpbackend", new Uri($"http://localhost:{port}"));
            // ConfigureAwait(false) prevents deadlocks that can occur because TopShelf doesn't have a synchronization context.
            connector.ConnectAsync().ConfigureAwait(false);
            // Returned before the connection is established. ConnectAsync is not awaited, so
            // connection errors don't surface here.
            return connector;
        }

        /// <summary>
        /// Does nothing when no connector exists, and clears the field so a second call is also a
        /// no-op.
        /// </summary>
        private static void StopConnector()
        {
            if (_connector == null)
            {
                return;
            }

            _connector.Disconnect();
            _connector.Dispose();
            _connector = null;
        }
    }
}
