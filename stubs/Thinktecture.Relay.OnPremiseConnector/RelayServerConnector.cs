/*
 * Stand-in for the relay's on-premise connector library, which is not served: the members that
 * Back end calls.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Thinktecture.Relay.OnPremiseConnector
{
    public class RelayServerConnector : IDisposable
    {
        public RelayServerConnector(Assembly versionAssembly, string userName, string password, Uri relayServer,
            int requestTimeoutInSeconds, int tokenRefreshWindowInSeconds, int minConnectWaitTimeInSeconds, int maxConnectWaitTimeInSeconds)
        {
        }

        public string RelayedRequestHeader { get; set; }

        public void RegisterOnPremiseTarget(string key, Uri baseUri)
        {
        }

        public Task ConnectAsync()
        {
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
        }

        public void Dispose()
        {
        }
    }
}
