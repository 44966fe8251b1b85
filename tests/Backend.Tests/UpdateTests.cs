using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Alvedor.InfoCenter.OnPremisesBackend.Update;
using Microsoft.VisualBasic;
using Xunit;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    public class UpdateTests : IClassFixture<SqlStandIn>
    {
        [Fact]
        public void UpdateJobDownloadsAndStartsTheUpdaterAMinuteAfterStart()
        {
            // A unique folder per run keeps this FTP root apart from earlier runs, and the finally
            // block deletes it.
            var ftpFolder = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(ftpFolder, "OpcUpdater"));
            File.Copy(StandIn.Built("OpcUpdater", "update.exe"), Path.Combine(ftpFolder, "OpcUpdater", "update.exe"));
            // The updater records its arguments beside itself, two folders below the common application data.
            Func<string> record = () => Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
                .SelectMany(Directory.GetDirectories).Select(d => Path.Combine(d, "update.args.txt")).FirstOrDefault(File.Exists);
            // An args record left by an earlier run is removed first, so the later wait can only
            // succeed on arguments written during this test.
            if (record() != null)
            {
                File.Delete(record());
            }
            var ftp = Process.Start("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 14321 -u \"<FTP_USER>\" -P \"<FTP_PASSWORD>\" -d \"{ftpFolder}\"");
            var webService = StandIn.Start("OuAuthService", "14350 127.0.0.1:14321 \"<CRYPTER_KEY>\"", "listening");
            try
            {
                // The FTP port is polled with plain TCP connects because the server may not be
                // listening yet. A refused connection throws SocketException and counts as not
                // ready.
                StandIn.WaitUntil(() =>
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 14321).Dispose();
                        return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                }, "the FTP server");
                using (var service = new BuiltService())
                {
                    service.SetAppSetting("AutoUpdate", "true");
                    service.SetAppSetting("Alvedor_InfoCenter_OnPremisesBackend_OuAuthService_Service", "http://127.0.0.1:14350/OUAuth/Service.asmx");
                    service.Start();
                    service.WaitForOutput("*** Update job starts in 1 minutes. ***");
                    // The record is accepted only once it mentions Backend.exe, so an old or empty
                    // file cannot end the wait early.
                    StandIn.WaitUntil(() => record() != null && File.ReadAllText(record()).Contains("Backend.exe"), "the updater", 100);

                    var arguments = File.ReadAllLines(record());
                    // The first recorded line is a process id, checked through /proc, so this
                    // assertion needs Linux and proves the updater was given the live backend
                    // process.
                    Assert.Contains("Backend.exe", File.ReadAllText($"/proc/{arguments[0]}/cmdline"));
                    Assert.Equal("AlvedorInfoCenterOnPremisesBackend", arguments[1]);
                    Assert.Equal(Path.Combine(service.Folder, "Backend.exe"), arguments[2]);
                    service.Stop();
                }
            }
            finally
            {
                StandIn.Stop(webService);
                StandIn.Stop(ftp);
                Directory.Delete(ftpFolder, true);
            }
        }

        [Fact]
        public void CrypterReadsHexPairsAgainstTheRepeatedKey()
        {
            // Each hex pair is combined with the key character at its position, and the key
            // repeats. So 0x0A with 'a' (0x61) gives 'k' (0x6B), 0x0B with 'b' gives 'i', and zero
            // bytes give back the key, hence "aba".
            Assert.Equal("ki", new Crypter().Decrypt("0A0B", "ab"));
            Assert.Equal("aba", new Crypter().Decrypt("000000", "ab"));
        }

        [Fact]
        public void NoProxySettingsMeanNoProxy()
        {
            Assert.Null(new FtpProxy().Get);
        }

        [Fact]
        public void TheFtpProxySettingsGiveItsPortAndCredentials()
        {
            const string program = "ALVEDOR Bauhandwerk 2000";
            foreach (var setting in new[] { "UseProxyHTTP=Wahr", "ProxyHttpWieFtp=Wahr", "ProxyAddress=proxy.example", "ProxyPort=3128", "UseProxyAuth=Wahr", "ProxyUser=me", "ProxyPassword=pw", "ProxyDomain=dom" })
            {
                // Each entry is split at '=' into a name and a value and saved under the
                // OnlineUpdate section.
                Interaction.SaveSetting(program, "OnlineUpdate", setting.Split('=')[0], setting.Split('=')[1]);
            }
            try
            {
                var proxy = (WebProxy)new FtpProxy().Get;

                // Address and port are expected in one http URI, and domain, user and password in
                // one credential.
                Assert.Equal(new Uri("http://proxy.example:3128"), proxy.Address);
                var credentials = (NetworkCredential)proxy.Credentials;
                Assert.Equal("dom\\me:pw", $"{credentials.Domain}\\{credentials.UserName}:{credentials.Password}");
            }
            finally
            {
                // Deleting the saved settings afterwards keeps NoProxySettingsMeanNoProxy true
                // when both tests share the same store.
                Interaction.DeleteSetting(program);
            }
        }
    }
}
