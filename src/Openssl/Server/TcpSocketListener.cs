/*
 * Listens on a loopback TCP port and hands each accepted socket to OnConnectionOpen as a
 * SocketCommunication. Start binds the listener, then runs an accept loop on a long-lived thread;
 * when quitOnConnectionLost is true, the loop stops after the first accepted connection. If
 * accepting fails while the listener is still running, a fresh listener is bound and the loop goes
 * on. Dispose clears the running flag before stopping the listener, so the resulting accept error
 * ends the loop instead of restarting it; it then waits for the thread to finish.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Utility.Thread;
using Shared.Debug;

namespace Shared.Openssl.Server
{
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly int _port;
        private TcpListener _tcpListener;
        private LongThreadHandle _acceptTask;
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        /// <summary>
        /// Written by StartAcceptTask, the loop and Dispose, and read by the accept thread; false
        /// makes the loop exit at its next check.
        /// </summary>
        private bool _running;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
            _port = port;
        }

        public event ConnectionOpenDelegate OnConnectionOpen;

        public void Dispose()
        {
            Shared.Debug.Log.Debug("dispose " + _name);
            _running = false;
            try
            {
                // Shutdown can throw on a listening socket, so errors are ignored and Stop still
                // runs.
                _tcpListener?.Server.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // ignored
            }

            _tcpListener?.Stop();
            // Waits for the accept thread to leave its loop before the listener field is cleared.
            _acceptTask?.Wait();
            _tcpListener = null;
        }

        public void Start()
        {
            StartNewListener();
            _acceptTask = StartAcceptTask();
        }

        private LongThreadHandle StartAcceptTask()
        {
            _running = true;
            return LongThread.Run(
                () =>
                {
                    while (_running)
                    {
                        try
                        {
                            // Blocks until a client connects; the Stop call in Dispose makes it
                            // throw a SocketException.
                            var socket = _tcpListener.AcceptSocket();
                            NotifyOnConnectionOpen(new SocketCommunication(socket, this._name));
                            if (_quitOnConnectionLost == true)
                            {
                                _running = false;
                                break;
                            }
                        }
                        catch (SocketException e)
                        {
                            if (_running)
                            {
                                Log.Warn("Listener stopped working unexpectedly: " + e.Message);
                                // Rebinds on the same port and keeps looping; if rebinding fails,
                                // the IOException escapes the loop.
                                StartNewListener();
                            }
                        }
                    }
                }, _name + " TCP Socket Listener");
        }

        /// <exception cref="IOException"></exception>
        private void StartNewListener()
        {
            try
            {
                Log.Debug("start before listen " + _name);
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Loopback, this._port));
                // A time-to-live of 1 stops this socket's IP packets from being routed past one
                // hop, on top of binding only to loopback.
                _tcpListener.Server.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.IpTimeToLive, 1);
                _tcpListener.Start();
                Log.Debug("start after listen " + _name);
            }
            catch (SocketException e)
            {
                Log.Fatal($"Couldn't listen to port: {_port} due to {e}");
                // Bind or listen failures surface as an IOException naming the port; any other
                // error is logged and rethrown unchanged.
                throw new IOException($"Couldn't listen to port: {_port}");
            }
            catch (Exception e)
            {
                Log.Fatal($"error while starting new listener: {e}");
                throw;
            }
        }

        public void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
