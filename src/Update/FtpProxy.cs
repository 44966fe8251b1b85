/*
 * Works out the web proxy for update downloads from values stored under the key and section named
 * below, and caches the result. Get loads the settings on first use. The result is either null,
 * meaning no proxy, or a WebProxy built from one of two groups of settings chosen by a flag, with
 * either explicit or default credentials.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using System;
    using System.Net;
    using Microsoft.VisualBasic;

    public class FtpProxy
    {
        /// <summary>
        /// Interaction.GetSetting looks these up in the current user's Visual Basic
        /// program-settings area of the registry, by application name, section and value name.
        /// </summary>
        private const string SubKeyName = "ALVEDOR Bauhandwerk 2000";
        private const string SectionName = "OnlineUpdate";

        private const string ValueUseProxyHttp = "UseProxyHTTP";
        private const string ValueProxyAddress = "ProxyAddress";
        private const string ValueProxyPort = "ProxyPort";
        private const string ValueUseProxyAuth = "UseProxyAuth";
        private const string ValueProxyUser = "ProxyUser";
        private const string ValueProxyPassword = "ProxyPassword";
        private const string ValueProxyDomain = "ProxyDomain";
        private const string ValueProxyAddressHttp = "ProxyAddressHTTP";
        private const string ValueProxyPortHttp = "ProxyPortHTTP";
        private const string ValueUseProxyAuthHttp = "UseProxyAuthHTTP";
        private const string ValueProxyHttpWieFtp = "ProxyHttpWieFtp";
        private const string ValueProxyUserHttp = "ProxyUserHTTP";
        private const string ValueProxyPasswordHttp = "ProxyPasswordHTTP";
        private const string ValueProxyDomainHttp = "ProxyDomainHTTP";

        private IWebProxy _proxy;
        /// <summary>
        /// This flag records that loading has already happened, so a null result is cached as well
        /// and each instance reads the registry only once.
        /// </summary>
        private bool _proxyErmittelt;

        public IWebProxy Get
        {
            get
            {
                if (_proxyErmittelt)
                {
                    return _proxy;
                }
                _proxy = LadeProxyAusRegistry();
                _proxyErmittelt = true;
                return _proxy;
            }
        }

        /// <summary>
        /// A flag counts as set only when it equals "Wahr", ignoring case under the current
        /// culture. Missing values come back as the "" default and therefore mean the flag is not
        /// set.
        /// </summary>
        private IWebProxy LadeProxyAusRegistry()
        {
            var useProxy = Interaction.GetSetting(SubKeyName, SectionName, ValueUseProxyHttp, "");
            var proxyAddress = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyAddress, "");
            // An absent or non-numeric port leaves proxyPort at 0.
            int.TryParse(Interaction.GetSetting(SubKeyName, SectionName, ValueProxyPort, ""), out var proxyPort);
            var useProxyAuthentifizierung = Interaction.GetSetting(SubKeyName, SectionName, ValueUseProxyAuth, "");
            var proxyUser = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyUser, "");
            var proxyPassword = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyPassword, "");
            var proxyDomain = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyDomain, "");

            var proxyAddressHTTP = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyAddressHttp, "");
            int.TryParse(Interaction.GetSetting(SubKeyName, SectionName, ValueProxyPortHttp, ""), out var proxyPortHTTP);
            var useProxyAuthentifizierungHTTP = Interaction.GetSetting(SubKeyName, SectionName, ValueUseProxyAuthHttp, "");
            var proxyHttpWieFtp = Interaction.GetSetting(SubKeyName, SectionName, ValueProxyHttpWieFtp, "");

            // The value named UseProxyHTTP is the master switch for both branches; when it is not
            // set, no proxy is used at all.
            if (useProxy == null || !useProxy.Equals("Wahr", StringComparison.CurrentCultureIgnoreCase))
            {
                return null;
            }

            // When ProxyHttpWieFtp is set, the unsuffixed group (ProxyAddress, ProxyPort,
            // ProxyUser and so on) is used; otherwise the HTTP-suffixed group is used.
            if (proxyHttpWieFtp != null && proxyHttpWieFtp.Equals("Wahr", StringComparison.CurrentCultureIgnoreCase))
            {
                var proxy = new WebProxy(proxyAddress, proxyPort);
                if (useProxyAuthentifizierung != null &&
                    useProxyAuthentifizierung.Equals("Wahr", StringComparison.CurrentCultureIgnoreCase))
                {
                    var crd = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                    proxy.Credentials = crd;
                }
                else
                {
                    // Without explicit authentication, the proxy uses the default network
                    // credentials of the process.
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }

                return proxy;
            }
            else
            {
                var proxy = new WebProxy(proxyAddressHTTP, proxyPortHTTP);
                if (useProxyAuthentifizierungHTTP != null && useProxyAuthentifizierungHTTP.Equals("Wahr", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The HTTP user, password and domain are read only here, when this branch
                    // needs them.
                    var crd = new NetworkCredential(Interaction.GetSetting(SubKeyName, SectionName, ValueProxyUserHttp, ""),
                        Interaction.GetSetting(SubKeyName, SectionName, ValueProxyPasswordHttp, ""),
                        Interaction.GetSetting(SubKeyName, SectionName, ValueProxyDomainHttp, ""));

                    proxy.Credentials = crd;
                }
                else
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                return proxy;
            }
        }
    }
}
