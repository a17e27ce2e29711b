/*
 * Runs a TLS connection through a native shim behind the ICommunication interface. Connect
 * resolves the target, picks the address and an optional server name, and opens a shim handle; a
 * failed connect is mapped to a certificate exception or a connect exception. Send and Read first
 * check for a live handle, then wrap each shim call in Enter and Leave, which count the calls in
 * flight under the dispose lock. Dispose runs either directly or after a short write or failed
 * read. It clears the handle and either disconnects at once or leaves the disconnect to the last
 * call still inside the shim. Dump logging shows traffic as text, or as Base64 when the traffic is
 * binary.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client;
using Shared.Debug;
using Shared.Utility.Url;
using Shared.Openssl.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Openssl
{
    public class OpenSslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly int _timeout;
        /// <summary>
        /// Native connection handle: IntPtr.Zero means not yet connected or already disposed.
        /// Connect, Send, Read and Dispose each check it first.
        /// </summary>
        private IntPtr _czHandle;
        private readonly string _debugName;
        /// <summary>
        /// Guards the handover of _czHandle, together with _calls and _closingHandle, between
        /// Dispose, Enter and Leave.
        /// </summary>
        private readonly object _disposeLock = new object();
        /// <summary>
        /// Read and Send calls inside the shim; while there are any, Dispose leaves the handle in
        /// _closingHandle and the last of them disconnects it.
        /// </summary>
        private int _calls;
        private IntPtr _closingHandle;

        public OpenSslSocket(Uri url, string validationCertificate, SpaConfig spa, int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            // A null timeout defaults to 10. The value goes to every shim connect, write and read,
            // and Read adds its extraTimeout on top.
            _timeout = timeout ?? 10;
        }

        /// <exception cref="DnsNotResolvedException"></exception>
        /// <exception cref="OpenSslConnectException"></exception>
        /// <exception cref="CertificateInvalidException"></exception>
        public void Connect(string ipAddress = null)
        {
            // A second Connect is refused while a handle exists. After Dispose the handle is zero
            // again, so Connect can run once more.
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug(this.DebugInformation() + " : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }
            var serverName = "";
            var address2Connect = _url.Host;
            // An explicit ipAddress skips the lookup; otherwise UrlLookup supplies the address,
            // and a null result means resolution failed.
            var ipOfHost = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (ipOfHost == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }
            // IPv6 results are bracketed so that they compare equal to Uri.Host, which keeps the
            // brackets for IPv6 literals.
            if (ipOfHost.Contains(":"))
            {
                ipOfHost = "[" + ipOfHost + "]";
            }
            if (ipOfHost != _url.Host)
            {
                // A literal IPv4 or IPv6 host never becomes the server name; only a real host name
                // is passed on.
                if (!_url.Host.Contains(":") && !System.Net.IPAddress.TryParse(_url.Host, out _))
                {
                    serverName = _url.Host;
                }
                address2Connect = ipOfHost;
            }
            // Remove enclosing [] to allow connect on IPV6 addresses
            address2Connect = address2Connect.Replace("[", "").Replace("]", "");
            Log.Info($"Trying to connect '{serverName}/{address2Connect}' with SPA key name '{_spa?.Name}'.");
            // The SPA mode string depends only on whether a SpaConfig was given. The SpaConfig's
            // name and key go along with it, or null when there is none.
            var spaString = _spa == null ? "none" : "udp-tcp";
            _czHandle = OpenSslWrapper.shim_connect(
                serverName, address2Connect, _url.Port, _timeout,
                false, false, // tunnel, dtls
                null, // no client certificate
                _validationCertificate, // validation cert
                spaString,
                _spa?.Name,
                _spa?.Key,
                null, // no client version
                out var error);
            // A zero handle makes this throw; otherwise the handle stays set for Send, Read and
            // Dispose.
            this.HandleException(_czHandle, error);
        }

        /// <exception cref="OpenSslConnectException"></exception>
        /// <exception cref="CertificateInvalidException"></exception>
        /// <exception cref="CertificateHostnameNotMatchedException"></exception>
        private void HandleException(IntPtr handle, OpenSslError error)
        {
            // A zero handle is the shim's failure signal, and the reported error code then picks
            // the exception type.
            if (handle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Connect: Connection failed");
                throw error.error_code.ToException();
            }

            Log.Debug(this.DebugInformation() + " : Connect: Connected " + _debugName);
        }

        /// <exception cref="OpenSslConnectException">The underlying Socket has been closed.</exception>
        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(this.DebugInformation() + " : Send: Tried to send on a closed socket");
                throw new OpenSslConnectException("Socket is not connected.");
            }
            if (Log.IsDumpEnabled)
            {
                var data2dump = BufferAsString(data);
                Log.Dump($"{this.DebugInformation()} : Send: octetCount {data.Length}, data: '{data2dump}'");
            }
            int octetsWritten;
            // Enter counts this call before the shim uses the handle, so a concurrent Dispose
            // defers the disconnect instead of freeing the handle mid-write.
            var handle = Enter();
            try
            {
                octetsWritten = OpenSslWrapper.shim_write(handle, data, data.Length, _timeout);
            }
            finally
            {
                // Leave runs even if the shim throws, which keeps the count balanced; the last
                // Leave after a Dispose disconnects the deferred handle.
                Leave();
            }
            // A short write is treated as a lost connection. The socket is disposed before
            // throwing, so later Send or Read calls fail the handle check.
            if (octetsWritten != data.Length)
            {
                Dispose();
                Log.Debug(
                    $"{this.DebugInformation()} : Send: error octetswritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                throw new OpenSslConnectException("Connection lost.");
            }
        }

        private static bool IsPrintableString(string str)
        {
            foreach (var c in str)
            {
                // Any control character other than CR and LF, tab included, makes the text count
                // as binary.
                if (char.IsControl(c) && c != '\n' && c != '\r')
                    return false;
            }
            return true;
        }

        private static string BufferAsString(byte[] receivedBuffer)
        {
            var data2dump = System.Text.Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
            // Example: "GET / HTTP/1.1\r\n" is logged as text, while a buffer that contains a zero
            // byte is logged as the Base64 of the raw bytes.
            return IsPrintableString(data2dump) ? data2dump : Convert.ToBase64String(receivedBuffer);
        }

        /// <exception cref="OpenSslConnectException">The underlying Socket has been closed.</exception>
        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(this.DebugInformation() + " : Read: Tried to read on a closed socket.");
                throw new OpenSslConnectException("Socket is not connected.");
            }
            // Each call reads at most 16384 bytes, and the returned array is trimmed to the count
            // read: 300 bytes read gives a 300-element array.
            var result = new byte[16384];
            int octetsRead;
            var handle = Enter();
            try
            {
                octetsRead = OpenSslWrapper.shim_read(handle, result, result.Length, _timeout + extraTimeout);
            }
            finally
            {
                Leave();
            }
            // A result of zero or less from shim_read counts as a closed or failed connection. The
            // socket is then disposed and the caller gets an exception, never an empty array.
            if (octetsRead > 0)
            {
                var received = new byte[octetsRead];
                Array.Copy(result, received, octetsRead);
                if (Log.IsDumpEnabled)
                {
                    var data2dump = BufferAsString(received);
                    Log.Dump($"{this.DebugInformation()} : Read: octetCount {octetsRead}, data: '{data2dump}'");
                }
                return received;
            }
            else
            {
                Dispose();
                Log.Debug($"{this.DebugInformation()} : Read: Connection failed: octetsRead '{octetsRead}'. closing...");
                throw new OpenSslConnectException("Connection lost.");
            }
        }

        private string DebugInformation()
        {
            var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Includes the handle value and the managed thread id, so log lines from concurrent
            // calls can be told apart.
            return $"{_debugName} {this.PrintAddress()} H{_czHandle} [[{threadId}]]";
        }
        /// <summary>
        /// Counts a call into the shim and returns the handle it uses; each call is matched by
        /// Leave.
        /// </summary>
        private IntPtr Enter()
        {
            lock (_disposeLock)
            {
                _calls++;
                return _czHandle;
            }
        }

        private void Leave()
        {
            lock (_disposeLock)
            {
                // Only the call that brings the count to zero disconnects, and only when Dispose
                // left a handle pending; clearing the handle afterwards prevents a second
                // disconnect.
                if (--_calls == 0 && _closingHandle != IntPtr.Zero)
                {
                    OpenSslWrapper.shim_disconnect(_closingHandle);
                    _closingHandle = IntPtr.Zero;
                }
            }
        }

        public void Dispose()
        {
            // Lock makes concurrent Dispose calls, including the ones inside Send and Read,
            // disconnect only once. A Read or Send still inside the shim keeps the handle until
            // it returns.
            lock (_disposeLock)
            {
                if (_czHandle != IntPtr.Zero)
                {
                    Log.Debug(this.DebugInformation() + " : Dispose " + _debugName);
                    // With no call inside the shim the handle is released at once; otherwise it is
                    // parked for the last Leave to release.
                    if (_calls == 0)
                        OpenSslWrapper.shim_disconnect(_czHandle);
                    else
                        _closingHandle = _czHandle;
                    // Cleared in both cases, so Send and Read fail fast and a repeated Dispose
                    // does nothing.
                    _czHandle = IntPtr.Zero;
                }
            }
        }
        private string PrintAddress()
        {
            var addressAsString = "";
            // Gives an empty string when no URL is set, and " (host:port)" otherwise.
            if (_url != null)
            {
                addressAsString += " (" + _url.Host + ":" + _url.Port + ")";
            }
            return addressAsString;
        }
    }

    internal static class SslErrorCodeExtension
    {
        /// <exception cref="OpenSslConnectException"></exception>
        /// <exception cref="CertificateInvalidException"></exception>
        /// <exception cref="CertificateHostnameNotMatchedException"></exception>
        public static Exception ToException(this SslErrorCode errorCode)
        {
            // ERR_CONNECT_NAME_ERROR gives the hostname-mismatch type, which is still a
            // CertificateInvalidException. Any unlisted code falls back to a generic, localized
            // connect failure.
            switch (errorCode)
            {
                case SslErrorCode.ERR_CONNECT_CYA_ERROR:
                case SslErrorCode.ERR_CONNECT_CERT_ERROR:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
