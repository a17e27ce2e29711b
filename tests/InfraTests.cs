/*
 * Exercises the shared infrastructure libraries over loopback sockets and in memory: the form and
 * JSON REST servers, the HTTP request and response readers, line-based text streams, comparable
 * collections, websocket handshakes and framing, JSON-RPC over a websocket, the filesystem
 * helpers, the update scheduler and socket connect failures. FreePort and Connect give each
 * network test an unused loopback port and a connected SocketCommunication. ConnectWebsocket
 * builds on both to pair a client and a server websocket, and the framing and RPC tests share it.
 * Each test starts its own listeners and disposes them itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.JsonRpc.Types;
using Shared.Communication.Rest.Server;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Communication.Rpc;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Openssl;
using Shared.Openssl.Server;
using Shared.Utility;
using Shared.Websocket;
using Shared.Websocket.Server;
using Xunit;

namespace Tests
{
    public class InfraTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port, which is read back before
        /// the listener stops. The port is free when returned, but nothing reserves it until the
        /// caller binds it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static SocketCommunication Connect(int port)
        {
            // The connection is opened at once, so a port with nothing listening fails here with
            // IOException, as ConnectFailsWhenRefusedAndWithinItsTimeout relies on.
            var socket = new SocketCommunication(new Uri($"http://127.0.0.1:{port}/"), 5, "test client");
            socket.Connect();
            return socket;
        }

        /// <summary>
        /// The form server fills this type from the posted fields. The test also posts a field x,
        /// which has no property here.
        /// </summary>
        public class FormContract
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Only /form/echo maps to a contract type; any other path returns null, which a client
        /// sees as HttpNotFoundException. Execute echoes the method name and Name back as an object
        /// that the server sends as JSON.
        /// </summary>
        private class FormService : IRestServerService
        {
            public Type PathToType(HttpUri path) => path.Uri == "/form/echo" ? typeof(FormContract) : null;

            public object Execute(string methodName, object contract, HttpHeaderDictionary headers) =>
                new {method = methodName, name = ((FormContract) contract).Name};
        }

        [Fact]
        public void FormPostOverLoopbackHttp()
        {
            var port = FreePort();
            using (var server = RestServerFactory.CreateWwwFormRestServer(port, new FormService()))
            {
                server.Start();
                using (var http = new HttpConnection(Connect(port), new HttpHostname("127.0.0.1")))
                {
                    var form = new HttpMimeType("application/x-www-form-urlencoded");
                    // The method name asserted below, post_form_echo, shows that the server builds
                    // the name from the verb and the path.
                    var response = http.Request(HttpMethod.Post, new HttpUri("/form/echo"), form,
                        Encoding.UTF8.GetBytes("Name=a%2Bb&x=1"), new HttpHeaderDictionary());
                    var body = JObject.Parse(response.Body);
                    Assert.Equal("post_form_echo", (string) body["method"]);
                    // Form values reach the service still URL-encoded.
                    Assert.Equal("a%2Bb", (string) body["name"]);
                    // The same keep-alive connection carries the next request.
                    Assert.Throws<HttpNotFoundException>(() => http.Request(HttpMethod.Post, new HttpUri("/other"), form,
                        new byte[0], new HttpHeaderDictionary()));
                }
            }
        }

        [Fact]
        public void JsonRestTakesTheCharsetInAnyCase()
        {
            // The charset is written in upper case, and the executor runs directly on an
            // HttpRequest, so no socket is involved.
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "application/json; charset=UTF-8");
            var request = new HttpRequest(HttpMethod.Post, headers, new HttpUri("/form/echo"), "{\"Name\":\"a\"}");
            Assert.Equal(200, new JsonRestServerExecutor(new FormService()).Execute(request).Code.Code);
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        [Fact]
        public void RequestReaderCountsHeaderBytes()
        {
            // é takes two bytes in UTF-8, so the header block is one byte longer than its
            // character count. The body comes out as "hi" only if the reader measures the header
            // in bytes.
            var request = new HttpRequestReader().FeedData(Bytes("POST /caf\u00e9 HTTP/1.1\r\nContent-Length: 2\r\n\r\nhi"));
            Assert.Equal("/caf\u00e9", request.Path.Uri);
            Assert.Equal("hi", request.Body);
        }

        [Fact]
        public void ResponseReaderTakesBareStatusLinesAndWholeChunkedBodies()
        {
            // One reader is reused across several responses. FeedData returns a response once it
            // is complete, and null while it still needs more bytes.
            var reader = new HttpResponseReader();
            Assert.Equal(200, reader.FeedData(Bytes("HTTP/1.1 200 OK\r\n\r\n")).Code.Code);
            // A chunked body that holds only the terminating zero-size chunk yields an empty
            // string rather than null.
            Assert.Equal("", reader.FeedData(Bytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n0\r\n\r\n")).Body);
            // The CRLF that ends the last chunk comes in a later read.
            Assert.Null(reader.FeedData(Bytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nhi\r\n0\r\n")));
            Assert.Equal("hi", reader.FeedData(Bytes("\r\n")).Body);
            // After the chunked response, the reader's state has reset, so a Content-Length
            // response parses from a fresh start.
            Assert.Equal("ok", reader.FeedData(Bytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok")).Body);
        }

        /// <summary>
        /// A fake connection whose Read hands out queued byte arrays in order, so a test decides
        /// exactly where reads split. Send and Connect do nothing, and Read throws once the queue
        /// is empty, as Queue.Dequeue does.
        /// </summary>
        private class ChunkCommunication : ICommunication
        {
            public readonly Queue<byte[]> Chunks = new Queue<byte[]>();
            public void Send(byte[] data) { }
            public byte[] Read(int extraTimeout = 0) => Chunks.Dequeue();
            public void Connect(string ipAddress = null) { }
            public void Dispose() { }
        }

        [Fact]
        public void TextLinesKeepACharacterSplitAcrossReads()
        {
            var bytes = Bytes("caf\u00e9\n");
            var communication = new ChunkCommunication();
            // "café\n" is six bytes: c, a and f, the two bytes of é, then the newline. The split
            // at byte 4 cuts é in half, so the reader must hold its first byte until the second
            // read.
            communication.Chunks.Enqueue(bytes[..4]);
            communication.Chunks.Enqueue(bytes[4..]);
            Assert.Equal("caf\u00e9", new TextLineStreamToMessageCommunication(communication).ReadMessage());
        }

        [Fact]
        public void ComparableCollectionsWithTheSameContentAreOneKey()
        {
            // The two lists hold the same items in a different order and still count as one set
            // key, so ComparableList's equality and hash ignore order.
            var lists = new HashSet<ComparableList> {new ComparableList(new[] {"a", "b"})};
            Assert.Contains(new ComparableList(new[] {"b", "a"}), lists);
            var dictionaries = new HashSet<ComparableDictionary> {new ComparableDictionary(new Dictionary<string, object> {{"k", "v"}})};
            Assert.Contains(new ComparableDictionary(new Dictionary<string, object> {{"k", "v"}}), dictionaries);
        }

        [Fact]
        public void WebsocketHandshakesSendFreshKeys()
        {
            var url = new Uri("ws://127.0.0.1/ui");
            // Both calls use the same URL, so the differing out values show that each handshake
            // draws a new key.
            WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(url, null, out var first);
            WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(url, null, out var second);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void WebsocketCarriesTextLongerThanOneFrame()
        {
            var listener = ConnectWebsocket(out var client, out var server);

            // The sender splits this into a 64 KiB frame and a continuation frame.
            var text = new string('x', 70000);
            // The text is 70000 bytes of ASCII, so after a 65536-byte frame the continuation frame
            // carries the remaining 4464.
            client.SendMessage(text);
            Assert.Equal(text, server.ReadMessage());

            // The client closes first, then the server side, then the listener that accepted it.
            client.Dispose();
            server.Dispose();
            listener.Dispose();
        }

        /// <summary>Starts a websocket listener on a free port and connects a client to it.</summary>
        private static TcpSocketListener ConnectWebsocket(out WebsocketClientConnection client, out WebsocketServerConnection server)
        {
            var port = FreePort();
            // The server connection only exists inside the listener's OnConnectionOpen callback,
            // so this completion source hands it back to the thread that is connecting.
            var accepted = new TaskCompletionSource<WebsocketServerConnection>();
            var listener = new TcpSocketListener(port, "websocket test");
            listener.OnConnectionOpen += communication =>
            {
                var connection = new WebsocketServerConnection(communication, "test");
                // Start runs before SetResult, so the server connection is already reading when
                // the caller gets it.
                connection.Start();
                accepted.SetResult(connection);
            };
            listener.Start();
            client = new WebsocketClientConnection(Connect(port), "test");
            client.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/ui"));
            // Waits at most 5 seconds for the listener to accept. Without this bound, a handshake
            // that never arrives would hang the test instead of failing it.
            Assert.True(accepted.Task.Wait(5000));
            server = accepted.Task.Result;
            // The caller owns the listener and both connections and must dispose all three.
            return listener;
        }

        /// <summary>
        /// Served by the server-side worker. test_note is reached as "test.note", and its arguments
        /// are matched by name: the caller's object lists count before text.
        /// </summary>
        private class ServerService : IJsonRpcService
        {
            public JsonRpcWorker Worker;
            public readonly TaskCompletionSource<string> Noted = new TaskCompletionSource<string>();

            public long add(long a, long b) => a + b;

            /// <summary>
            /// Returning a JsonRpcRequestError sends an error reply, which the caller sees as
            /// RpcException with code -10.
            /// </summary>
            public object fail() => new JsonRpcRequestError {code = -10, message = "refused"};

            public void test_note(string text, long count) => Noted.TrySetResult(text + count);

            // Asks the other end while handling a call.
            public string ask() => "client says " + Worker.Request<string>("hello");

            /// <summary>
            /// Marked as allowed only on the main connection; the server worker is built with the
            /// last argument false, so calls to it are refused.
            /// </summary>
            [AllowOnlyOnMainConnection(true)]
            public void shutdown()
            {
            }

            public void on_error(long code, string message)
            {
            }
        }

        /// <summary>
        /// Served by the client-side worker; hello answers the server's nested request made in ask.
        /// </summary>
        private class ClientService : IJsonRpcService
        {
            public string hello() => "hi";

            public void on_error(long code, string message)
            {
            }
        }

        [Fact]
        public void JsonRpcOverWebsocket()
        {
            var listener = ConnectWebsocket(out var client, out var server);
            // The listening socket keeps its packets to the first hop.
            var socket = ((TcpListener) typeof(TcpSocketListener).GetField("_tcpListener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listener)).Server;
            Assert.Equal(1, (int) socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive));

            var serverService = new ServerService();
            // The final constructor argument is false for the server worker and true for the
            // client worker; shutdown below depends on that difference.
            using (var serverRpc = new JsonRpcWorker(serverService, server, "server", false))
            using (var clientRpc = new JsonRpcWorker(new ClientService(), client, "client", true))
            {
                serverService.Worker = serverRpc;
                var ended = new ManualResetEventSlim();
                // Subscribed before Start, so a disconnect is seen even if it happens early.
                serverRpc.OnDisconnected += ended.Set;
                serverRpc.Start();
                clientRpc.Start();

                Assert.Equal(5L, clientRpc.Request<long>("add", 2, 3));
                // Completes only through the round trip ask → hello → "hi" described at
                // ServerService.ask.
                Assert.Equal("client says hi", clientRpc.RequestWithObject<string>("ask"));
                // A notification has no reply, so the test waits on Noted to learn that it
                // arrived.
                clientRpc.NotificationWithObject("test.note", new {count = 3, text = "n"});
                Assert.True(serverService.Noted.Task.Wait(5000));
                Assert.Equal("n3", serverService.Noted.Task.Result);
                Assert.Equal(-10L, Assert.Throws<RpcException>(() => clientRpc.Request<object>("fail")).RpcError.Code);
                // The server end is not the main connection.
                Assert.Throws<RpcException>(() => clientRpc.Request<object>("shutdown"));

                // Disposing the client closes the websocket; the server worker should then raise
                // OnDisconnected within 5 seconds.
                clientRpc.Dispose();
                Assert.True(ended.Wait(5000));
            }

            listener.Dispose();
        }

        [Fact]
        public void RemovingFolderContentsEmptiesEverySubfolder()
        {
            // A GUID-named folder under the temp path keeps runs from colliding.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Creates a, b and the nested b/c, each holding one file.
            foreach (var folder in new[] {"a", "b", Path.Combine("b", "c")})
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.WriteAllText(Path.Combine(root, folder, "file.txt"), "x");
            }

            Assert.True(Filesystem.RemoveFilesInFolder(root));
            // Empty means the subfolders are gone as well as the files, including the nested b/c.
            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.True(Filesystem.RemoveFolder(root));
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void SchedulerWithoutAutoScheduleTriggersOnce()
        {
            var triggered = 0;
            // The second argument turns automatic rescheduling off, so a single ScheduleNewUpdate
            // should fire once however long the test waits.
            var scheduler = new UpdateScheduler(50, false);
            // Interlocked is used because Triggered may be raised on a thread other than the test
            // thread.
            scheduler.Triggered += () => Interlocked.Increment(ref triggered);
            scheduler.ScheduleNewUpdate();
            // The 600 ms wait leaves room for repeated triggers, so a count of 1 shows that no
            // rescheduling happened.
            Thread.Sleep(600);
            scheduler.Reset();

            Assert.Equal(1, triggered);
        }

        /// <summary>A refused port fails the connect, and a host that never answers fails it once its timeout is up.</summary>
        [Fact]
        public void ConnectFailsWhenRefusedAndWithinItsTimeout()
        {
            // A port taken from FreePort has no listener, so the connect is refused rather than
            // timed out.
            Assert.Throws<IOException>(() => Connect(FreePort()));

            // A listener with a full backlog drops further connection requests unanswered.
            using (var full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                full.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // A backlog of 0 with three pending connects below fills the queue, so the next
                // attempt gets no answer.
                full.Listen(0);
                var port = ((IPEndPoint) full.LocalEndPoint).Port;
                for (var i = 0; i < 3; i++)
                {
                    // These connects are never awaited; they only occupy the backlog.
                    _ = new TcpClient().ConnectAsync(IPAddress.Loopback, port);
                }
                var socket = new SocketCommunication(new Uri($"http://127.0.0.1:{port}/"), 1, "test client");
                // Connect runs on a worker task so the test can bound the wait: it fails if the
                // attempt lasts past 5 seconds instead of giving up after the timeout of 1 set
                // above.
                var connect = Task.Run(() => Assert.Throws<IOException>(() => socket.Connect()));
                Assert.True(connect.Wait(5000), "Connect outlasted its timeout");
                socket.Dispose();
            }
        }
    }
}
