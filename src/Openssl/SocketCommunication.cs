/*
 * Plain TCP implementation of ICommunication over a .NET Socket. It either wraps an already
 * accepted socket, as the listener does, or creates an IPv4 stream socket for a URL and connects
 * it within a bounded wait. Send and Read throw IOException when the socket is not connected. Both
 * also dispose the socket before throwing on a short write, an empty read or a socket error.
 * Dispose shuts down and closes the socket once, then nulls it so that later calls fail the
 * connected check.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Openssl
{
    public class SocketCommunication : ICommunication
    {
        private readonly string _debugName;
        private readonly Uri _url;
        private readonly int _timeout;
        /// <summary>
        /// Null after Dispose; Connect, Send, Read and Dispose each check it before use.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Wraps an already accepted socket; the timeout stays 0 and no URL is set.
        /// </summary>
        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }
        public SocketCommunication(Socket socket, int? timeout, string debugName)
            : this(socket, debugName)
        {
            // Seconds become milliseconds: a null timeout gives 10000, and a timeout of 5 gives
            // 5000.
            _timeout = timeout * 1000 ?? 10 * 1000; // Default timeout is 10 seconds
        }

        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;
            _timeout = timeout * 1000 ?? 10 * 1000; // Default timeout is 10 seconds
            // Sets the socket's SendTimeout in milliseconds; this constructor creates an IPv4
            // socket only.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = _timeout
            };
            _debugName = debugName;
        }

        /// <exception cref="IOException"></exception>
        public void Connect(string ipAddress = null)
        {
            // A given ipAddress replaces the URL host, but the URL port is kept.
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        /// <exception cref="IOException"></exception>
        public void Connect(EndPoint endPoint)
        {
            // ReSharper disable once JoinNullCheckWithUsage
            if (_socket == null)
            {
                throw new IOException("No socket?");
            }

            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }

            IAsyncResult asyncResult;
            // A DnsEndPoint is split into host and port, so BeginConnect resolves the name itself.
            if (endPoint is DnsEndPoint point)
                asyncResult = _socket.BeginConnect(point.Host, point.Port, null, null);
            else
                asyncResult = _socket.BeginConnect(endPoint, null, null);

            // Bounds the connect to _timeout milliseconds; false means the connect did not finish
            // in time.
            var success = asyncResult.AsyncWaitHandle.WaitOne(_timeout);
            if (!success)
            {
                Shared.Debug.Log.Debug("Connect [" + _debugName + "]: Connection failed.");
                throw new IOException("Connection failed.");
            }

            try
            {
                // A refused connect that finished in time throws here.
                _socket.EndConnect(asyncResult);
            }
            catch (SocketException e)
            {
                Shared.Debug.Log.Debug("Connect [" + _debugName + "] Exception: " + e.Message);
                throw new IOException("Connection failed.", e);
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                try
                {
                    // Shutdown runs first, then Close. Any failure is ignored, so the field is
                    // still nulled afterwards.
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                }
                catch
                {
                    // ignored
                }

                _socket = null;
            }
        }

        /// <exception cref="IOException"></exception>
        public void Send(byte[] data)
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }

            try
            {
                var octetsWritten = _socket.Send(data);
                // A partial send counts as a lost connection, and the socket is disposed before
                // throwing.
                if (octetsWritten != data.Length)
                {
                    Dispose();
                    Log.Debug(string.Format("Send [{0}]: error octetswritten '{1}' not equal to data.Length '{2}'",
                        _debugName,
                        octetsWritten,
                        data.Length));
                    throw new IOException("Connection lost.");
                }
            }
            catch (SocketException e)
            {
                // Socket errors are reported as IOException after disposing, so callers see one
                // exception type.
                Dispose();
                Log.Debug("Send [" + _debugName + "]: Connection died. " + e.Message);
                throw new IOException("Connection lost.");
            }
        }

        /// <exception cref="IOException"></exception>
        public byte[] Read(int extraTimeout = 0)
        {
            if (_socket == null || !_socket.Connected)
            {
                Log.Debug("Read [" + _debugName + "]: Tried to read on a closed socket.");
                throw new IOException("Socket is not connected.");
            }

            // Each call receives at most 16 KB and returns a copy sized to the bytes actually
            // read.
            var result = new byte[16 * 1024];
            try
            {
                var octetsRead = _socket.Receive(result);
                // Receive returning 0 means the peer closed the connection. Both that case and a
                // socket error fall through to dispose and throw.
                if (octetsRead > 0)
                {
                    var received = new byte[octetsRead];
                    Array.Copy(result, received, octetsRead);
                    return received;
                }

                Log.Debug(string.Format("Read [{0}]: Connection failed: octetsRead '{1}'. closing...", _debugName,
                    octetsRead));
            }
            catch (SocketException e)
            {
                Log.Debug("Read [" + _debugName + "]: Connection died. " + e.Message);
            }

            Dispose();
            throw new IOException("Connection lost.");
        }
    }
}
