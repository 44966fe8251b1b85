/*
 * Loads the relay connection settings. The URL, timeout and reconnect timing come from app
 * settings with fallbacks, while the user name and password come from the "Identity" section of
 * security.ini in the current working directory. Create returns null when no usable relay URL is
 * set, and throws ConfigurationErrorsException when the ini file is unreadable or incomplete.
 * IniFileExists and CreateIniFile use the same path, so the file can be written before Create
 * reads it.
 */
using IniParser;
using Serilog;
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public class RelayServerConfig
    {
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public Uri Url { get; private set; }
        public TimeSpan Timeout { get; private set; }
        public int MinConnectWaitTime { get; set; }
        public int MaxConnectWaitTime { get; set; }
        public int TokenRefreshWindowInSeconds { get; set; }

        public static RelayServerConfig Create()
        {
            var url = ConfigurationManager.AppSettings["RelayServerUrl"];
            // Only an absolute URI counts. A missing or relative value means the service runs
            // without the relay, and no ini file is read.
            if(!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // No relay server configured => Nothing to do with it
                return null;
            }

            // Parse other values
            var timeoutStr = ConfigurationManager.AppSettings["RelayServerTimeout"];
            // The value is parsed as a TimeSpan, so "00:00:30" is 30 seconds while a bare "30"
            // means 30 days. Anything unparsable falls back to 10 seconds.
            if(!TimeSpan.TryParse(timeoutStr, out var timeout))
            {
                timeout = TimeSpan.FromSeconds(10);
            }

            var minConnectWaitTimeStr = ConfigurationManager.AppSettings["RelayServerConnectMinWaitingSeconds"];
            // Wait times are in whole seconds and default to 5 and 60 when absent or not an
            // integer.
            if (!int.TryParse(minConnectWaitTimeStr, out var minReconnectWaitTime))
            {
                minReconnectWaitTime = 5;
            }

            var maxConnectWaitTimeStr = ConfigurationManager.AppSettings["RelayServerConnectMaxWaitingSeconds"];
            if (!int.TryParse(maxConnectWaitTimeStr, out var maxReconnectWaitTime))
            {
                maxReconnectWaitTime = 60;
            }

            var tokenRefreshWindowStr = ConfigurationManager.AppSettings["TokenRefreshWindowInSeconds"];
            // Defaults to 5 seconds when absent or not an integer.
            if (!int.TryParse(tokenRefreshWindowStr, out var tokenRefreshWindowInSeconds))
            {
                tokenRefreshWindowInSeconds = 5;
            }

            // Parse ini file
            var iniFilePath = GetIniFilePath();
            IniParser.Model.KeyDataCollection section;
            // Any failure to read or parse the file is rethrown as a configuration error that
            // wraps the original exception.
            try
            {
                var parser = new FileIniDataParser();
                var data = parser.ReadFile(iniFilePath);
                section = data["Identity"];
            }
            catch (Exception ex)
            {
                throw new ConfigurationErrorsException($"The file \"Security.ini\" hasn't been found in \"{Environment.CurrentDirectory}\".", ex);
            }

            if (section == null)
            {
                throw new ConfigurationErrorsException($"The file \"{iniFilePath}\" must have a section \"Identity\".");
            }

            try
            {
                var relayServerConfig = new RelayServerConfig
                {
                    Url = uri,
                    Timeout = timeout,
                    UserName = section["UserName"],
                    Password = section["Password"],
                    MinConnectWaitTime = minReconnectWaitTime,
                    MaxConnectWaitTime = maxReconnectWaitTime,
                    TokenRefreshWindowInSeconds = tokenRefreshWindowInSeconds,
                };

                // A key missing from the section reads as null and is rejected here; an empty
                // value passes.
                if (relayServerConfig.UserName == null)
                {
                    throw new ConfigurationErrorsException($"The file \"{iniFilePath}\" must have a valid username.");
                }

                if (relayServerConfig.Password == null)
                {
                    throw new ConfigurationErrorsException($"The file \"{iniFilePath}\" must have a valid password.");
                }

                return relayServerConfig;
            }
            catch (IniParser.Exceptions.ParsingException ex)
            {
                throw new ConfigurationErrorsException($"The file \"{iniFilePath}\" is not a valid ini-file.", ex);
            }
        }

        private static string GetIniFilePath()
        {
            var currentDir = Environment.CurrentDirectory;
            return Path.Combine(currentDir, "security.ini");
        }

        public static bool IniFileExists()
        {
            var iniFilePath = GetIniFilePath();
            return File.Exists(iniFilePath);
        }

        /// <summary>
        /// File.Create overwrites any existing file, and the StreamWriter writes the content as
        /// UTF-8 without a byte order mark.
        /// </summary>
        public static void CreateIniFile(string content)
        {
            using (var fs = File.Create(GetIniFilePath(), 4096, FileOptions.None))
            {
                using (var sw = new StreamWriter(fs))
                {
                    sw.Write(content);
                }
            }
        }
    }
}
