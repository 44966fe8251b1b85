/*
 * Hosts the OWIN web API on the configured port for any host name. Start opens the listener and
 * Stop disposes it. Calling Stop twice, or before Start, does nothing.
 */
using Microsoft.Owin.Hosting;
using System;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    class BackendService
    {
        private readonly int _port;
        private IDisposable _host;

        public BackendService(int port)
        {
            _port = port;
        }

        public bool Start()
        {
            _host = WebApp.Start<Startup>(url: $"http://+:{_port}");

            return true;
        }

        public bool Stop()
        {
            if(_host != null)
            {
                _host.Dispose();
                _host = null;
            }

            return true;
        }
    }
}
