/*
 * Downloads an update executable over FTP and starts it with details of the running process.
 * Execute first asks the OuAuthService web service for an encrypted FTP host and decrypts it with
 * Crypter. It then downloads update.exe through the proxy from FtpProxy into a folder under the
 * common application data directory, and finally launches the file.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;
    using OuAuthService;
    using Quartz;
    using Serilog;

    public class UpdateJob : IJob
    {
        private readonly NetworkCredential _credentials = new NetworkCredential("<FTP_USER>", "<FTP_PASSWORD>");
        private readonly Crypter _crypter;
        private readonly FtpProxy _ftpProxy;
        private readonly ILogger _logger;
        private readonly string _serviceName;

        public UpdateJob(ILogger logger, string serviceName)
        {
            _logger = logger;
            _serviceName = serviceName;
            // Each job instance gets its own FtpProxy, so the proxy settings are read again for
            // every run that the factory creates.
            _ftpProxy = new FtpProxy();
            _crypter = new Crypter();
        }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.Information("Update job is started.");
            var ftpUri = await GetFtpUri();
            _logger.Debug($"Fpturi: {ftpUri}");
            var req = (FtpWebRequest)WebRequest.Create($"ftp://{ftpUri}/OpcUpdater/update.exe");

            req.Method = WebRequestMethods.Ftp.DownloadFile;

            req.Credentials = _credentials;
            req.Proxy = _ftpProxy.Get;

            var localDest =
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!localDest.EndsWith("\\"))
            {
                localDest += "\\";
            }
            localDest += @"ALVEDOR Informationssysteme GmbH\alvedor-OpcUpdater\";

            var dirInfo = new DirectoryInfo(localDest);
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }
            // Any earlier download is deleted first, so the OpenOrCreate below starts from an
            // empty file instead of overwriting only the start of a longer one.
            var fileInfo = new FileInfo(localDest + @"update.exe");
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            // FTP mit .Result entgb etwas wie einen Dead-Lock, deswegn Async-Await
            using (var response = (FtpWebResponse)await req.GetResponseAsync())
            {
                var responseStream = response.GetResponseStream();

                using (var writingStream = fileInfo.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // If the response has no stream, an empty update.exe is still written and then
                    // started.
                    if (responseStream != null)
                    {
                        await responseStream.CopyToAsync(writingStream);
                    }

                    await writingStream.FlushAsync();
                }
            }

            // The updater receives the process id, the quoted service name and the quoted entry
            // assembly path, for example 4242 "MyService" "C:\App\Backend.exe".
            var programPath = Assembly.GetEntryAssembly().Location;
            var processId = Process.GetCurrentProcess().Id;

            Process.Start(fileInfo.FullName,
                $"{processId} \"{_serviceName}\" \"{programPath}\"");
        }

        /// <summary>
        /// GetOUInfo is a blocking call, so it runs on a thread-pool thread through the same proxy.
        /// The first element of the returned array is the encrypted host that Decrypt turns into
        /// text.
        /// </summary>
        private async Task<string> GetFtpUri()
        {
            return await Task.Run(() =>
            {
                var service = new OuAuthService.Service
                {
                    Proxy = _ftpProxy.Get
                };
                var result = service.GetOUInfo("", Programm.bnWin, "");
                return _crypter.Decrypt(result[0], "<CRYPTER_KEY>");
            });
        }
    }
}
