/*
 * Sends login and token-update requests to a gateway over an RPC connection and re-raises server
 * pushes as events of its own. Each Begin* call builds an AuthTokenContract, and RequestWithTask
 * stamps the client version on it before starting an RPC task. That task's continuation hands the
 * outcome to a ControlChannelRequestHandler, which was already returned to the caller, who waits
 * on it. Failed tasks are mapped from gateway error codes to typed exceptions, which reach the
 * caller through the handler. The constructor subscribes to the RPC disconnect and to the remedy
 * events, and Dispose detaches them, disposes the RPC and reports the channel closed.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Control channel client for Evsatix.
    /// 
    /// Using this class, you can communicate with the current connection to a Gateway.
    /// The goal is to extend this class with the ability to act and react on the gateway.
    /// 
    /// The communication is creative since we use our request/response to simulate messages from the server
    /// to the user through this command.
    /// </summary>
    public class ControlChannelClient :
        IControlChannelClient,
        IControlChannelEvents
    {
        private readonly IRpcCommunication _rpc;
        /// <summary>
        /// Kept so Dispose can detach the handlers from the same source instance the constructor
        /// attached them to.
        /// </summary>
        private readonly IControlChannelRemedyEvents _remedyEvents;
        /// <summary>
        /// Copied into the Version field of every outgoing contract by RequestWithTask.
        /// </summary>
        private readonly int _clientVersion;

        /// <summary>
        /// Subscribes to the remedy events in the constructor, so every server push from the shared
        /// RPC service is re-raised through this instance's own events until Dispose.
        /// </summary>
        public ControlChannelClient(IRpcCommunication rpc, IControlChannelRemedyEvents controlChannelRemedyClientRpcService, int clientVersion)
        {
            // Assumes the RPC is already connected when handed in; the state moves to Disconnected
            // only through HandleDisconnect, and nothing here sets it back.
            Connection = Connection.Connected;
            _clientVersion = clientVersion;
            _rpc = rpc;
            _rpc.OnDisconnected += HandleDisconnect;
            _remedyEvents = controlChannelRemedyClientRpcService;
            // Each handler attached here forwards one remedy event unchanged.
            // OnControlChannelClosed has no remedy source and is raised only from
            // HandleDisconnect.
            controlChannelRemedyClientRpcService.OnDisplayMessage += NotifyOnDisplayMessage;
            controlChannelRemedyClientRpcService.OnReason += NotifyOnReason;
            controlChannelRemedyClientRpcService.OnEnterPassword += NotifyOnEnterPassword;
            controlChannelRemedyClientRpcService.OnOtpAuth += NotifyOnOtpAuth;
            controlChannelRemedyClientRpcService.OnTokenRenewal += NotifyOnTokenRenewal;
            controlChannelRemedyClientRpcService.OnTokenRevocation += NotifyOnRevocation;
            controlChannelRemedyClientRpcService.OnSessionRemoved += NotifyOnSessionRemoved;
            controlChannelRemedyClientRpcService.OnAppUpdate += NotifyOnAppUpdate;
        }

        public Connection Connection { get; private set; }

        #region Events

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;
        public event AppUpdateDelegate OnAppUpdate;
        /// <summary>
        /// Raised with DisconnectReason.General, both when the RPC reports a disconnect and when
        /// Dispose runs.
        /// </summary>
        public event ControlChannelClosedDelegate OnControlChannelClosed;

        #endregion

        /// <summary>
        /// Dispose will remove functions etc.
        /// </summary>
        public void Dispose()
        {
            // Detaching before _rpc.Dispose keeps any disconnect raised while the RPC shuts down
            // from reaching HandleDisconnect, so the explicit call at the end is what reports the
            // close to subscribers.
            _rpc.OnDisconnected -= HandleDisconnect;
            _remedyEvents.OnDisplayMessage -= NotifyOnDisplayMessage;
            _remedyEvents.OnReason -= NotifyOnReason;
            _remedyEvents.OnEnterPassword -= NotifyOnEnterPassword;
            _remedyEvents.OnOtpAuth -= NotifyOnOtpAuth;
            _remedyEvents.OnTokenRenewal -= NotifyOnTokenRenewal;
            _remedyEvents.OnTokenRevocation -= NotifyOnRevocation;
            _remedyEvents.OnSessionRemoved -= NotifyOnSessionRemoved;
            _remedyEvents.OnAppUpdate -= NotifyOnAppUpdate;
            _rpc.Dispose();
            HandleDisconnect();
        }

        /// <summary>
        /// The returned handler receives the outcome once the login task finishes. A caller waits
        /// with WaitForResult and reads it with GetResult, which throws the mapped exception when
        /// the gateway refuses the tokens. All three tokens must be non-null, since each is
        /// dereferenced.
        /// </summary>
        public IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug($"[Login: begin with '{claimsToken.Info.TokenId}']");
            var handler = new ControlChannelRequestHandler<bool>();
            var contract = new AuthTokenContract()
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            // An RpcException thrown while starting the request is converted and thrown from here
            // rather than delivered through the handler.
            var task = RequestWithTask<bool>("login", contract);
            // The continuation runs whether the task succeeds, faults or is cancelled, and
            // ContinueTaskResult sorts out which case applies. Each request gets its own callback
            // from the handler.
            task.ContinueWith(resultTask => { ContinueTaskResult(task, handler.CreateRequest()); });
            return (handler);
        }

        /// <summary>
        /// Each token may be null, which sends null for that field.
        /// </summary>
        public IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken? claimsToken,
            UntrustedClaimsToken? untrustedClaimsToken, EntitlementToken? entitlementToken)
        {
            Log.Debug("[UpdateTokens]");
            var handler = new ControlChannelRequestHandler<bool>();
            var contract = new AuthTokenContract()
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            // Same flow and error mapping as login; only the method name differs.
            var task = RequestWithTask<bool>("update-tokens", contract);
            task.ContinueWith(resultTask => { ContinueTaskResult(task, handler.CreateRequest()); });
            return (handler);
        }

        /// <summary>
        /// Indexed by the numeric code in the gateway's RpcError, counting from zero in declaration
        /// order; for example, code 5 casts to ClaimsTokenExpired. Codes past the last member still
        /// cast and fall to the default branch of ConvertFromErrorCode.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid,
        }

        /// <summary>
        /// Wraps the finished task in an AsyncRequestResult for the handler. A fault is unwrapped
        /// to the AggregateException's first inner exception and then mapped. A cancellation yields
        /// default(T) with no exception, so GetResult on a bool request returns false instead of
        /// throwing.
        /// </summary>
        private static void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>> callback)
        {
            if (task.IsFaulted)
            {
                callback(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(task.Exception?.InnerException)));
                return;
            }

            if (task.IsCanceled)
            {
                callback(new AsyncRequestResult<T>(default(T), null));
                return;
            }

            // Reading Result cannot block here, because the task has already completed when the
            // continuation runs.
            callback(new AsyncRequestResult<T>(task.Result, null));
        }

        private Task<T> RequestWithTask<T>(string method, AuthTokenContract contract)
        {
            // Mutates the caller's contract so that every request carries this client's version.
            contract.Version = _clientVersion;
            try 
            {
                return _rpc.RequestWithObjectTask<T>(method, contract);
            } 
            catch (RpcException e)
            {
                throw ConvertFromErrorCode(e);
            }
        }

        /// <summary>
        /// Exceptions that are not RPC errors pass through unchanged. For RPC errors, code 8
        /// (ClaimsTokenRevoked) gives NewClaimsTokenRequiredException, while code 3
        /// (ClaimsTokenInvalid) gives ClaimsTokenNeedsRefreshException. Code 2 (InvalidMessage) has
        /// no case of its own and lands in default as a generic OperationFailedException.
        /// </summary>
        private static Exception ConvertFromErrorCode(Exception e)
        {
            if (!(e is RpcException rpcException)) { return e; }

            var error = (ControlChannelErrorCodes)rpcException.RpcError.Code;
            switch (error)
            {
                case ControlChannelErrorCodes.NoSession:
                    // The session case drops the RPC exception, while every other branch keeps it
                    // as the inner exception.
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(error.ToString(), e);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(error.ToString(), e);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(error.ToString(), e);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn("Gateway did not accept the device claims.");
                    return new UntrustedClaimsTokenInvalidException(error.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException($"Internal Server Error on gateway. {e.Message}.", e);
                default:
                    return new OperationFailedException($"Something is not right. {e.Message}.", e);
            }
        }

        /// <summary>
        /// Reached both from the RPC's disconnect event and from Dispose, so subscribers can see
        /// the closed event from either path.
        /// </summary>
        private void HandleDisconnect()
        {
            Log.Debug("Control channel is disconnected.");
            Connection = Connection.Disconnected;
            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        /// <summary>
        /// These forwarders are attached to the remedy source in the constructor. The
        /// null-conditional invoke turns an event with no subscribers into a no-op.
        /// </summary>
        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            OnDisplayMessage?.Invoke(remedyDisplayMessage);
        }

        private void NotifyOnReason(RemedyReason remedyReason)
        {
            OnReason?.Invoke(remedyReason);
        }

        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword)
        {
            OnEnterPassword?.Invoke(enterPassword);
        }

        private void NotifyOnOtpAuth(RemedyOtp remedyOtp)
        {
            OnOtpAuth?.Invoke(remedyOtp);
        }

        private void NotifyOnTokenRenewal(TokenRenewal token)
        {
            OnTokenRenewal?.Invoke(token);
        }

        private void NotifyOnRevocation(TokenRevocation token)
        {
            OnTokenRevocation?.Invoke(token);
        }

        private void NotifyOnSessionRemoved(SessionRemoved session)
        {
            OnSessionRemoved?.Invoke(session);
        }

        private void NotifyOnControlChannelClosed(DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        private void NotifyOnAppUpdate(AppsContract apps)
        {
            OnAppUpdate?.Invoke(apps);
        }
    }
}
