/*
 * Exercises RelayServerConfig, which reads the relay URL from appSettings and credentials from a
 * security.ini file. Each test runs with a new empty temp directory as the current directory,
 * where IniFileExists reports no file until CreateIniFile is called. SetAppSetting writes to the
 * test assembly's own config file on disk. Dispose therefore resets RelayServerUrl to empty before
 * restoring the directory, so later tests start without a relay URL.
 */
using System;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class RelayServerConfigTests : IDisposable
    {
        /// <summary>
        /// The current directory is process-wide, so Dispose must put this value back before other
        /// tests run.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public RelayServerConfigTests()
        {
            Directory.CreateDirectory(_directory);
            Environment.CurrentDirectory = _directory;
        }

        public void Dispose()
        {
            SetAppSetting("RelayServerUrl", "");
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_directory, true);
        }

        private static void SetAppSetting(string key, string value)
        {
            // Opens the running AppDomain's config file by path so the change is saved to disk,
            // then refreshes the cached appSettings section.
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps the file it read first: drop it so that the next read sees the change.
            var system = typeof(ConfigurationManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                .First(f => f.FieldType == typeof(IInternalConfigSystem)).GetValue(null);
            // Finds the static IInternalConfigSystem field by type rather than by name, then
            // clears its cached Configuration field. FirstOrDefault with ?. leaves a runtime
            // without such a field untouched.
            system.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType == typeof(System.Configuration.Configuration))?.SetValue(system, null);
        }

        [Theory]
        [InlineData("")]
        [InlineData("relay/path")]
        public void NoAbsoluteUrlMeansNoRelay(string url)
        {
            // Both an empty value and a relative path must make Create return null, even though a
            // valid ini is present.
            SetAppSetting("RelayServerUrl", url);
            RelayServerConfig.CreateIniFile("[Identity]\nUserName=user\nPassword=pass\n");

            Assert.Null(RelayServerConfig.Create());
        }

        [Fact]
        public void IniIdentityGivesCredentialsAndAppSettingsTheTiming()
        {
            SetAppSetting("RelayServerUrl", "http://localhost:1/");
            Assert.False(RelayServerConfig.IniFileExists());
            RelayServerConfig.CreateIniFile("[Identity]\nUserName=user\nPassword=pass\n");

            var config = RelayServerConfig.Create();

            Assert.True(RelayServerConfig.IniFileExists());
            Assert.Equal("user", config.UserName);
            Assert.Equal("pass", config.Password);
            Assert.Equal(new Uri("http://localhost:1/"), config.Url);
            // These tests never set the timeout, the connect waits or the token window, so the
            // values come from the test config or the class's defaults: 30 seconds, 5 to 60
            // seconds, and 5.
            Assert.Equal(TimeSpan.FromSeconds(30), config.Timeout);
            Assert.Equal(5, config.MinConnectWaitTime);
            Assert.Equal(60, config.MaxConnectWaitTime);
            Assert.Equal(5, config.TokenRefreshWindowInSeconds);
        }

        [Theory]
        [InlineData(null, "hasn't been found")]
        [InlineData("[Other]\nUserName=user\nPassword=pass\n", "security.ini\" must have a")]
        [InlineData("[Identity]\nPassword=pass\n", "must have a valid username")]
        [InlineData("[Identity]\nUserName=user\n", "must have a valid password")]
        public void BadIniIsAConfigurationError(string ini, string message)
        {
            SetAppSetting("RelayServerUrl", "http://localhost:1/");
            // A null ini means no file at all. The other cases write a file lacking the Identity
            // section, the user name or the password, and each must throw
            // ConfigurationErrorsException with the matching text.
            if (ini != null)
            {
                RelayServerConfig.CreateIniFile(ini);
            }

            var error = Assert.Throws<ConfigurationErrorsException>(() => RelayServerConfig.Create());
            Assert.Contains(message, error.Message);
        }
    }
}
