/*
 * Holds the operating system's proxy settings and turns them into a proxy auto-config script.
 * OsProxyConfig keeps a PAC URL with its enabled flag, plus four ProxyProperties entries (HTTP,
 * HTTPS, FTP, SOCKS). GetProxyAutoConfigScript downloads the script from the enabled URL, or else
 * builds one from the enabled entries. IProxyAutoConfig is the contract for reading and writing
 * these settings. NullProxyAutoConfig ignores writes and always hands back an empty default
 * configuration.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Shared.Debug;

namespace Shared.Proxy
{
    /// <summary>
    /// One proxy endpoint. The port is kept as text and joined verbatim as "server:port" when a
    /// script is generated.
    /// </summary>
    public class ProxyProperties
    {
        public ProxyProperties(string server = "", string port = "",  bool enabled = false)
        {
            _server = server;
            _port = port;
            _enabled = enabled;
        }

        public bool IsEnabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        public string Port
        {
            get { return _port; }
            set { _port = value; }
        }


        private bool _enabled;
        private string _server;
        private string _port;
    }

    public class OsProxyConfig
    {
        public string AutoConfigUrl
        {
            get { return _proxyAutoConfigUrl; }
            set {
                _proxyAutoConfigUrl = value;
            }
        }

        public bool IsAutoConfigUrlEnabled
        {
            get { return _proxyAutoConfigEnabled; }
            set { _proxyAutoConfigEnabled = value; }

        }

        public ProxyProperties HttpProxy
        {
            get { return _httpProxy; }
            set { _httpProxy = value; }
        }

        public ProxyProperties HttpsProxy
        {
            get { return _httpsProxy; }
            set { _httpsProxy = value; }
        }

        public ProxyProperties FtpProxy
        {
            get { return _ftpProxy; }
            set { _ftpProxy = value; }
        }

        public ProxyProperties SocksProxy
        {
            get { return _socksProxy; }
            set { _socksProxy = value; }
        }

        /// <summary>
        /// Number of enabled entries, from 0 to 4. It reads all four entries, so they must be
        /// non-null; the constructor ensures this until a setter replaces one.
        /// </summary>
        public int TotalProxies
        {
            get
            {
                return (_httpProxy.IsEnabled ? 1 : 0) +
                       (_httpsProxy.IsEnabled ? 1 : 0) +
                       (_ftpProxy.IsEnabled ? 1 : 0) +
                       (_socksProxy.IsEnabled ? 1 : 0);
            }
        }

        private string _proxyAutoConfigUrl;
        private bool _proxyAutoConfigEnabled;
        private ProxyProperties _httpProxy;
        private ProxyProperties _httpsProxy;
        private ProxyProperties _ftpProxy;
        private ProxyProperties _socksProxy;

        /// <summary>
        /// Starts with no PAC URL and four disabled, empty entries, so GetProxyAutoConfigScript
        /// returns "" until something is set.
        /// </summary>
        public OsProxyConfig()
        {
            _proxyAutoConfigUrl = "";
            _proxyAutoConfigEnabled = false;
            _httpProxy = new ProxyProperties("", "", false) { Server = "", Port = "", IsEnabled = false };
            _httpsProxy = new ProxyProperties("", "", false) { Server = "", Port = "", IsEnabled = false };
            _ftpProxy = new ProxyProperties("", "", false) { Server = "", Port = "", IsEnabled = false };
            _socksProxy = new ProxyProperties("", "", false) { Server = "", Port = "", IsEnabled = false };
        }

        /// <summary>
        /// Returns the PAC script text, or "" when there is nothing usable; the download path and
        /// the generated path never both run.
        /// </summary>
        public virtual string GetProxyAutoConfigScript()
        {
            var rawText = "";

            //Try and download content directly
            if (_proxyAutoConfigUrl != string.Empty && _proxyAutoConfigEnabled)
            {
                HttpWebResponse wpadResponse = null;
                try
                {
                    var wpadRequest = (HttpWebRequest)WebRequest.Create(_proxyAutoConfigUrl);
                    // The timeout is 2000 milliseconds, and at most 3 redirects are followed
                    // before the request fails into the catch below.
                    wpadRequest.Timeout = 2000;
                    wpadRequest.AllowAutoRedirect = true;
                    wpadRequest.MaximumAutomaticRedirections = 3;

                    wpadResponse = (HttpWebResponse)wpadRequest.GetResponse();
                    var stream = wpadResponse.GetResponseStream();

                    var sr = new StreamReader(stream, Encoding.UTF8);
                    var thePage = sr.ReadToEnd();

                    // A page without a FindProxyForURL( call is discarded, leaving "".
                    if (thePage.Contains("FindProxyForURL("))
                    {
                        rawText = thePage;
                    }
                }
                catch (Exception e)
                {
                    // Any network or read failure is logged only; the method still returns "".
                    Log.Warn("Couldn't get the current PAC script content - " + e.Message);
                }
                finally
                {
                    // Also reached when reading throws, so the response is never left open.
                    wpadResponse?.Close();
                }
            }
            else if (TotalProxies > 1)
            {
                //Build the script using the available proxies
                rawText += "function FindProxyForURL(url, host) {\n";

                // Generation needs at least two enabled entries (TotalProxies > 1). Each enabled
                // scheme adds an if block that returns its proxy when the URL starts with that
                // scheme. The blocks are appended back to back with no separator between them.
                if (_httpProxy.IsEnabled)
                {
                    rawText += "if(url.startsWith('http:')){\n\treturn \"PROXY " + _httpProxy.Server + ":" + _httpProxy.Port + "\";\n}";
                }

                if (_httpsProxy.IsEnabled)
                {
                    rawText += "if(url.startsWith('https:')){\n\treturn \"PROXY " + _httpsProxy.Server + ":" + _httpsProxy.Port + "\";\n}";
                }

                if (_ftpProxy.IsEnabled)
                {
                    rawText += "if(url.startsWith('ftp:')){\n\treturn \"PROXY " + _ftpProxy.Server + ":" + _ftpProxy.Port + "\";\n}";
                }

                if (_socksProxy.IsEnabled)
                {
                    // SOCKS is appended after the scheme checks, so it acts as the fallback
                    // return. For example, HTTP at p:8080 plus SOCKS at s:1080 gives a body that
                    // first tests for 'http:', returning "PROXY p:8080", and otherwise returns
                    // "SOCKS s:1080".
                    rawText += "\n\treturn \"SOCKS " + _socksProxy.Server + ":" + _socksProxy.Port + "\";\n";
                }

                rawText += "}\n";
            }

            return rawText;
        }
    }

    /// <summary>
    /// Reads and writes the system proxy configuration as one OsProxyConfig.
    /// </summary>
    public interface IProxyAutoConfig
    {
        void SetOsProxyConfig(OsProxyConfig config);
        OsProxyConfig GetOsProxyConfig();
    }

    /// <summary>
    /// Discards every configuration it is given. Each get returns a new default OsProxyConfig,
    /// whose script is therefore "".
    /// </summary>
    internal class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }
    }
}
