/*
 * Hosts the OWIN web API on the configured port for any host name. Start starts the uptime tracker
 * and opens the listener, Stop stops the tracker and disposes the listener. Calling Stop twice, or
 * before Start, does nothing.
 */
using Microsoft.Owin.Hosting;
using Serilog;
using System;
using System.Configuration;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    class BackendService
    {
        private readonly int _port;
        private IDisposable _host;
        private readonly UptimeTracker _uptimeTracker = new UptimeTracker(ConfigurationManager.ConnectionStrings["Default"].ConnectionString, Log.Logger);

        public BackendService(int port)
        {
            _port = port;
        }

        public bool Start()
        {
            _uptimeTracker.Start();
            _host = WebApp.Start<Startup>(url: $"http://+:{_port}");

            return true;
        }

        public bool Stop()
        {
            _uptimeTracker.Stop();
            if(_host != null)
            {
                _host.Dispose();
                _host = null;
            }

            return true;
        }
    }
}
