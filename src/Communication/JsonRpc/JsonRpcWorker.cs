/*
 * Start runs two threads. ReadLoop parses each message and either completes the pending request
 * whose int id it answers or queues an incoming call; DispatchLoop runs each queued call through
 * reflection and writes the reply. An outgoing request is registered in _pending before it is
 * sent, and it is completed by whichever comes first: its reply, its timer, a send failure or
 * FailPending. Shutdown, whether from Dispose or from the end of the reader, clears _running,
 * wakes the dispatcher, fails what is pending and sets _disconnected. Sends from all threads go
 * through one lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.JsonRpc.Types;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Utility.Thread;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// JSON-RPC 2.0 over one text message channel, one JSON text per message. Outgoing requests get
    /// int ids and wait for the reply with the same id. Incoming requests and notifications are
    /// dispatched by method name to the public methods of the current service ("a.b" calls a_b),
    /// in arrival order on a dispatch thread, while the reader thread keeps delivering replies; so
    /// a handler may make requests of its own. The worker owns the channel and disposes it.
    /// </summary>
    public class JsonRpcWorker : IRpcCommunication
    {
        /// <summary>
        /// Milliseconds a request waits for its reply when the caller gives no timeout.
        /// </summary>
        private const int DefaultTimeout = 30000;

        /// <summary>
        /// These are the JSON-RPC 2.0 codes for an unknown method and for the
        /// implementation-defined server error range.
        /// </summary>
        private const int MethodNotFound = -32601;
        private const int ServerError = -32000;

        private readonly ITextMessageCommunication _communication;
        private readonly string _name;
        private readonly bool _isMainConnection;
        /// <summary>
        /// Every path removes an entry with TryRemove, so only the path that removes it completes
        /// the request.
        /// </summary>
        private readonly ConcurrentDictionary<int, RpcRequestBase> _pending = new ConcurrentDictionary<int, RpcRequestBase>();
        /// <summary>
        /// The reader fills this queue and the dispatch thread empties it, so handlers never block
        /// the reading of replies.
        /// </summary>
        private readonly MessageQueue<JObject> _incoming = new MessageQueue<JObject>();
        /// <summary>
        /// Both Dispose and the end of ReadLoop set this event; WaitForDisconnect blocks on it.
        /// </summary>
        private readonly ManualResetEventSlim _disconnected = new ManualResetEventSlim(false);
        /// <summary>
        /// Requests and notifications from callers share the channel with replies from the dispatch
        /// thread, so each SendMessage is serialized to keep messages from interleaving.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// The field is volatile so that a swap made by UpgradeService is seen by the dispatch and
        /// reader threads without a lock.
        /// </summary>
        private volatile IJsonRpcService _service;
        private volatile bool _running = true;
        /// <summary>
        /// The first id is 1. Interlocked.Increment wraps to int.MinValue after int.MaxValue.
        /// </summary>
        private int _lastId;
        /// <summary>
        /// This flag moves from 0 to 1 by Interlocked.Exchange, so OnDisconnected fires at most
        /// once.
        /// </summary>
        private int _disconnectRaised;

        public JsonRpcWorker(IJsonRpcService service, ITextMessageCommunication communication, string name, bool isMainConnection)
        {
            _service = service;
            _communication = communication;
            _name = name;
            _isMainConnection = isMainConnection;
        }

        /// <summary>
        /// The event is raised on the reader thread when ReadLoop ends; Dispose does not raise it
        /// itself.
        /// </summary>
        public event OnDisconnectedDelegate OnDisconnected;

        /// <summary>
        /// Later incoming calls go to the new service; a call already running finishes on the old one.
        /// </summary>
        public void UpgradeService(IJsonRpcService newService)
        {
            _service = newService;
        }

        public void Start()
        {
            // Call only one of Start and StartBlocking, and only once, or two readers would
            // compete for the same channel.
            LongThread.Run(DispatchLoop, _name + " dispatch");
            LongThread.Run(ReadLoop, _name);
        }

        public void StartBlocking()
        {
            LongThread.Run(DispatchLoop, _name + " dispatch");
            // The reader runs on the calling thread, so this returns only after the connection has
            // ended.
            ReadLoop();
        }

        public void WaitForDisconnect()
        {
            // This returns as soon as shutdown begins; calls still queued for the dispatch thread
            // may run later.
            _disconnected.Wait();
        }

        public void Notification(string method, params object[] parameters)
        {
            // A null id makes CreateCall leave out "id", which marks the message as a
            // notification.
            Send(CreateCall(method, PositionalParams(parameters), null));
        }

        public void NotificationWithObject(string method, object parameters)
        {
            Send(CreateCall(method, NamedParams(parameters), null));
        }

        /// <summary>
        /// Blocks until the reply; an error reply throws RpcException, a lost link or a timeout
        /// throws IOException.
        /// </summary>
        public T RequestWithObject<T>(string method, object parameters = null, int? timeout = null)
        {
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException.
            return RequestWithObjectTask<T>(method, parameters, timeout).GetAwaiter().GetResult();
        }

        public T Request<T>(string method, params object[] parameters)
        {
            return RequestTask<T>(method, parameters).GetAwaiter().GetResult();
        }

        public Task<T> RequestWithObjectTask<T>(string method, object parameters, int? timeout = null)
        {
            return SendRequest<T>(method, NamedParams(parameters), timeout);
        }

        public Task<T> RequestTask<T>(string method, params object[] parameters)
        {
            return SendRequest<T>(method, PositionalParams(parameters), null);
        }

        public void Dispose()
        {
            // The flag is cleared first so that a SendRequest racing with Dispose fails at once,
            // and the dispatcher can leave once the queue is empty.
            _running = false;
            _incoming.Release();
            try
            {
                _communication.Dispose();
            }
            catch (Exception e)
            {
                Log.Debug($"[{_name}] Dispose of the channel failed: {e.Message}");
            }

            FailPending();
            _disconnected.Set();
        }

        private Task<T> SendRequest<T>(string method, JToken parameters, int? timeout)
        {
            var id = Interlocked.Increment(ref _lastId);
            var request = new RpcRequest<T>
            {
                Id = id,
                Method = method,
                Parameters = parameters,
                // Continuations must not run on the reader thread.
                TaskCompletion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously)
            };

            // The request is registered before _running is checked. If Dispose clears the flag in
            // between, either this check sees false or FailPending finds the entry, so the request
            // cannot be left waiting.
            _pending[id] = request;
            if (!_running)
            {
                _pending.TryRemove(id, out _);
                request.TrySetException(new IOException("Connection closed."));
                return request.TaskCompletion.Task;
            }

            try
            {
                Send(CreateCall(method, parameters, id));
            }
            catch (Exception e)
            {
                _pending.TryRemove(id, out _);
                // Send failures are turned into IOException, the same type a lost link or a
                // timeout gives.
                request.TrySetException(e as IOException ?? new IOException(e.Message, e));
                return request.TaskCompletion.Task;
            }

            // The timer is never cancelled. After a reply it finds no entry and does nothing. With
            // timeout 5000, the request fails five seconds after sending if it is still pending.
            Task.Delay(timeout ?? DefaultTimeout).ContinueWith(_ =>
            {
                if (_pending.TryRemove(id, out var timedOut))
                {
                    timedOut.TrySetException(new IOException($"Request '{method}' timed out."));
                }
            });

            return request.TaskCompletion.Task;
        }

        private void Send(JObject message)
        {
            // Serializing outside the lock keeps the lock held only for the write.
            var text = message.ToString(Formatting.None);
            lock (_sendLock)
            {
                _communication.SendMessage(text);
            }
        }

        private static JObject CreateCall(string method, JToken parameters, int? id)
        {
            var call = new JObject {["jsonrpc"] = "2.0", ["method"] = method};
            if (parameters != null)
            {
                call["params"] = parameters;
            }

            if (id != null)
            {
                call["id"] = id.Value;
            }

            return call;
        }

        private static JToken PositionalParams(object[] parameters)
        {
            // A single null argument reaches a C# params array as a null array, so it is sent as
            // [] rather than [null].
            return parameters == null ? new JArray() : JArray.FromObject(parameters);
        }

        private static JToken NamedParams(object parameters)
        {
            // Null leaves out "params" altogether; any other object becomes a JSON object keyed by
            // its property names.
            return parameters == null ? null : JToken.FromObject(parameters);
        }

        private void ReadLoop()
        {
            try
            {
                while (_running)
                {
                    var text = _communication.ReadMessage();
                    // A null from ReadMessage means the channel has closed; the loop leaves
                    // without logging.
                    if (text == null)
                    {
                        break;
                    }

                    HandleMessage(text);
                }
            }
            catch (Exception e)
            {
                // Any exception from reading or handling ends the connection, and is logged only
                // at debug level.
                Log.Debug($"[{_name}] JSON-RPC connection ended: {e.Message}");
            }

            _running = false;
            // Releasing the queue wakes the dispatcher so it can drain what remains and exit.
            _incoming.Release();
            FailPending();
            _disconnected.Set();
            if (Interlocked.Exchange(ref _disconnectRaised, 1) == 0)
            {
                OnDisconnected?.Invoke();
            }
        }

        private void FailPending()
        {
            // Keys gives a snapshot. TryRemove lets a reply or timer racing for the same id win
            // without a second completion.
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var request))
                {
                    request.TrySetException(new IOException("Connection lost."));
                }
            }
        }

        private void HandleMessage(string text)
        {
            JObject message;
            try
            {
                // Strings stay strings; dates are not parsed.
                using (var reader = new JsonTextReader(new StringReader(text)) {DateParseHandling = DateParseHandling.None})
                {
                    message = JObject.Load(reader);
                }
            }
            catch (JsonException e)
            {
                Log.Warn($"[{_name}] Ignoring a message that is not a JSON object: {e.Message}");
                return;
            }

            // A "method" member marks an incoming call. It goes to the queue so the handler runs
            // on the dispatch thread while this thread keeps delivering replies to requests the
            // handler makes.
            if (message["method"] != null)
            {
                _incoming.Enqueue(message);
                return;
            }

            HandleReply(message);
        }

        private void HandleReply(JObject message)
        {
            var idToken = message["id"];
            int? id = null;
            RpcRequestBase request = null;
            // Only integer ids can match, because this worker only issues int ids. String or
            // missing ids leave request null.
            if (idToken != null && idToken.Type == JTokenType.Integer)
            {
                id = idToken.Value<int>();
                _pending.TryRemove(id.Value, out request);
            }

            if (message["error"] is JObject error)
            {
                // A missing or non-integer code becomes 0.
                var code = error["code"]?.Type == JTokenType.Integer ? error.Value<long>("code") : 0;
                var errorMessage = error["message"]?.ToString();
                if (request != null)
                {
                    request.TrySetException(new RpcException(new RpcError {Id = id, Code = code, Message = errorMessage}));
                    return;
                }

                // An error that matches no pending request, such as one with a null id, goes to
                // the service's on_error. A throw there is logged so that it cannot end the read
                // loop.
                try
                {
                    _service.on_error(code, errorMessage);
                }
                catch (Exception e)
                {
                    Log.Warn($"[{_name}] on_error failed: {e.Message}");
                }

                return;
            }

            // A result whose id has already timed out, or was never issued, is dropped.
            if (request == null)
            {
                Log.Debug($"[{_name}] Ignoring a reply with unknown id '{idToken}'.");
                return;
            }

            request.TrySetResult(ResultValue(message["result"], request.GetResultType()));
        }

        /// <summary>
        /// Turns the result token into what RpcRequest.TrySetResult expects: CLR values for JSON
        /// primitives, object[] for an array asked for as object[], otherwise the token, whose text
        /// is JSON.
        /// </summary>
        private static object ResultValue(JToken result, Type resultType)
        {
            // A missing "result" and a JSON null both complete the request with null.
            if (result == null || result.Type == JTokenType.Null)
            {
                return null;
            }

            if (result is JValue value)
            {
                // JValue.Value gives the CLR value: for example 5 becomes a long, 1.5 a double,
                // and date-like strings stay strings because of DateParseHandling.None.
                return value.Value;
            }

            return resultType == typeof(object[]) ? Serializer.SingleOrArrayHack(result) : result;
        }

        private void DispatchLoop()
        {
            while (true)
            {
                // Null from Dequeue is treated as a wake-up. The loop keeps running calls that are
                // still queued, and leaves only once it is stopped and the queue is empty.
                var message = _incoming.Dequeue();
                if (message != null)
                {
                    Dispatch(message);
                }
                else if (!_running && _incoming.Count == 0)
                {
                    break;
                }
            }
        }

        private void Dispatch(JObject message)
        {
            var methodName = message["method"].ToString();
            // A message without an id is a notification and gets no reply.
            var id = message["id"];
            // The service is read once so that lookup and invoke use the same instance even if
            // UpgradeService runs during the call.
            var service = _service;
            object result;
            try
            {
                var method = FindMethod(service, methodName);
                if (method == null)
                {
                    // For a notification, SendReply drops the error, so an unknown notification is
                    // only logged.
                    SendError(id, MethodNotFound, $"Method '{methodName}' not found.");
                    return;
                }

                // The restriction applies only when the attribute is present with OnlyMain true
                // and the connection is not the main one.
                if (!_isMainConnection && method.GetCustomAttribute<AllowOnlyOnMainConnectionAttribute>()?.OnlyMain == true)
                {
                    SendError(id, ServerError, $"Method '{methodName}' is only allowed on the main connection.");
                    return;
                }

                var arguments = BindParameters(method.GetParameters(), message["params"]);
                result = method.Invoke(service, arguments);
            }
            catch (Exception e)
            {
                // Invoke wraps a handler's exception in TargetInvocationException; unwrapping it
                // puts the handler's own message in the error reply.
                var cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.Warn($"[{_name}] Call of '{methodName}' failed: {cause}");
                SendError(id, ServerError, cause.Message);
                return;
            }

            if (result is JsonRpcRequestError error)
            {
                SendError(id, error.code, error.message);
                return;
            }

            // A null result is sent as JSON null; anything else is serialized with
            // JToken.FromObject.
            SendReply(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
        }

        private static MethodInfo FindMethod(IJsonRpcService service, string wireName)
        {
            // Every dot is replaced, so "a.b.c" looks for a_b_c. With overloads, whichever match
            // GetMethods lists first is used.
            var name = wireName.Replace('.', '_');
            // A null service gives null, which leads to a method-not-found reply. Property
            // accessors and the methods declared on object are never callable.
            return service?.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && !m.IsSpecialName && m.DeclaringType != typeof(object));
        }

        /// <summary>
        /// Params given as an array bind by position, as an object by parameter name; a missing
        /// value gives the parameter's default.
        /// </summary>
        private static object[] BindParameters(ParameterInfo[] parameters, JToken callParams)
        {
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                JToken token = null;
                if (callParams is JArray array)
                {
                    // A short array leaves the remaining parameters missing, so they take their
                    // defaults; extra elements are ignored.
                    token = i < array.Count ? array[i] : null;
                }
                else if (callParams is JObject)
                {
                    // A raw value from GetPropertyValue is wrapped in a JValue. Params that are
                    // absent or primitive match nothing, so every parameter takes its default.
                    var value = Serializer.GetPropertyValue(callParams, parameters[i].Name);
                    token = value as JToken ?? (value == null ? null : new JValue(value));
                }

                arguments[i] = ConvertParameter(token, parameters[i]);
            }

            return arguments;
        }

        private static object ConvertParameter(JToken token, ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            if (token == null || token.Type == JTokenType.Null)
            {
                if (parameter.HasDefaultValue)
                {
                    return parameter.DefaultValue;
                }

                // Without a declared default the parameter gets default(T): for example, an int
                // gets 0 and a string gets null.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (type == typeof(object))
            {
                // An object parameter receives a CLR value for a primitive, or the token itself
                // for an array or object.
                return token is JValue value ? value.Value : token;
            }

            // A parameter typed as JToken or JObject receives the token unchanged. ToObject throws
            // on a mismatch, and Dispatch turns that throw into a ServerError reply.
            return type.IsInstanceOfType(token) ? token : token.ToObject(type);
        }

        private void SendError(JToken id, long code, string message)
        {
            Log.Debug($"[{_name}] Error reply {code}: {message}");
            SendReply(id, "error", new JObject {["code"] = code, ["message"] = message});
        }

        private void SendReply(JToken id, string key, JToken value)
        {
            // A call without an id is a notification, so nothing is sent back.
            if (id == null)
            {
                return;
            }

            try
            {
                // The id token is echoed back exactly as received, whether number or string. A
                // failed send is only logged, since the reader will see a broken link itself.
                Send(new JObject {["jsonrpc"] = "2.0", ["id"] = id, [key] = value});
            }
            catch (Exception e)
            {
                Log.Debug($"[{_name}] Reply could not be sent: {e.Message}");
            }
        }
    }
}
