/*
 * Stand-in for the relay's on-premise connector library, which is not served: the members that
 * Back end calls. Over plain HTTP it signs in to the relay server (stubs/RelayServer) for a token,
 * keeps asking it for the requests of its registered targets, sends each to the target's local URI
 * and posts the answer back. Failures are retried after a random wait until Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Thinktecture.Relay.OnPremiseConnector
{
    public class RelayServerConnector : IDisposable
    {
        private readonly Dictionary<string, Uri> _targets = new Dictionary<string, Uri>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Random _random = new Random();
        private readonly HttpClient _relay;
        private readonly HttpClient _local;
        private readonly string _userName;
        private readonly string _password;
        private readonly int _tokenRefreshWindowInSeconds;
        private readonly int _minConnectWaitTimeInSeconds;
        private readonly int _maxConnectWaitTimeInSeconds;
        private DateTime _tokenExpires = DateTime.MinValue;

        public RelayServerConnector(Assembly versionAssembly, string userName, string password, Uri relayServer,
            int requestTimeoutInSeconds, int tokenRefreshWindowInSeconds, int minConnectWaitTimeInSeconds, int maxConnectWaitTimeInSeconds)
        {
            _userName = userName;
            _password = password;
            _tokenRefreshWindowInSeconds = tokenRefreshWindowInSeconds;
            _minConnectWaitTimeInSeconds = minConnectWaitTimeInSeconds;
            _maxConnectWaitTimeInSeconds = maxConnectWaitTimeInSeconds;
            _relay = new HttpClient { BaseAddress = relayServer, Timeout = TimeSpan.FromSeconds(30) };
            _local = new HttpClient { Timeout = TimeSpan.FromSeconds(requestTimeoutInSeconds) };
        }

        public string RelayedRequestHeader { get; set; }

        public void RegisterOnPremiseTarget(string key, Uri baseUri)
        {
            _targets[key] = baseUri;
        }

        /// <summary>
        /// The task returned here runs the whole poll loop and completes only after Disconnect or
        /// Dispose, unlike the library's, which completes once the connection is made.
        /// </summary>
        public async Task ConnectAsync()
        {
            var cancellationToken = _cancellation.Token;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (DateTime.UtcNow.AddSeconds(_tokenRefreshWindowInSeconds) >= _tokenExpires)
                    {
                        await SignInAsync(cancellationToken).ConfigureAwait(false);
                    }
                    var response = await _relay.GetAsync("requests", cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(content))
                    {
                        var request = JObject.Parse(content);
                        var _ = Task.Run(() => ForwardAsync(request));
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    _tokenExpires = DateTime.MinValue;
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_random.Next(_minConnectWaitTimeInSeconds, _maxConnectWaitTimeInSeconds + 1)), cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task SignInAsync(CancellationToken cancellationToken)
        {
            var signIn = JsonConvert.SerializeObject(new { UserName = _userName, Password = _password });
            var response = await _relay.PostAsync("token", new StringContent(signIn, Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var token = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            _relay.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token["accessToken"]);
            _tokenExpires = DateTime.UtcNow.AddSeconds((int)token["expiresIn"]);
        }

        private async Task ForwardAsync(JObject request)
        {
            var status = 502;
            var headers = new Dictionary<string, string[]>();
            byte[] body;
            try
            {
                var target = _targets[(string)request["target"]];
                var message = new HttpRequestMessage(new HttpMethod((string)request["method"]), new Uri(target, (string)request["path"]));
                var content = new ByteArrayContent(request["body"].ToObject<byte[]>() ?? new byte[0]);
                foreach (var header in request["headers"].ToObject<Dictionary<string, string[]>>())
                {
                    if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (content.Headers.ContentLength > 0)
                {
                    message.Content = content;
                }
                if (RelayedRequestHeader != null)
                {
                    message.Headers.Add(RelayedRequestHeader, "true");
                }
                var response = await _local.SendAsync(message, _cancellation.Token).ConfigureAwait(false);
                status = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    headers[header.Key] = header.Value.ToArray();
                }
                body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                body = Encoding.UTF8.GetBytes(ex.Message);
            }
            var answer = JsonConvert.SerializeObject(new { Status = status, Headers = headers, Body = body });
            await _relay.PostAsync("responses/" + request["id"], new StringContent(answer, Encoding.UTF8, "application/json")).ConfigureAwait(false);
        }

        public void Disconnect()
        {
            _cancellation.Cancel();
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            _relay.Dispose();
            _local.Dispose();
            _cancellation.Dispose();
        }
    }
}
