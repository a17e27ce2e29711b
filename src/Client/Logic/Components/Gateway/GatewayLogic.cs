/*
 * Keeps one gateway's control channel connected and logged in, driven by repeated Process calls.
 * Token events from the token provider and the untrusted-claims consumer mark that fresh tokens
 * must be sent. Process is gated by a reconnect timeout: it creates the channel if needed, sends a
 * login or update-tokens request, and polls that request's handler on later calls until a result
 * is collected. Gateway rejections arrive as exceptions, which set token validity on the provider
 * and choose the next action. Dispose detaches all event handlers and tears down the channel.
 */
using System;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic, IDisposable
    {
        /// <summary>
        /// The next request ProcessApis should send. It starts at Login, so the first connected
        /// Process call logs in.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        private TokenActions _tokenAction = TokenActions.Login;

        private readonly ClientAppSource _clientAppSource;

        /// <summary>
        /// Buffer added to the reconnect timeout when the gateway reports an incompatible API
        /// version, so retries back off further.
        /// </summary>
        private const int TimeoutOnApiIncompatible = 30;

        private IControlChannelClient _controlChannelClient;
        /// <summary>
        /// A non-null handler means a request is in flight; later Process calls poll it instead of
        /// sending another request.
        /// </summary>
        private IControlChannelRequestHandler<bool> _loginRequestHandler;
        private IControlChannelRequestHandler<bool> _updateTokensRequestHandler;

        /// <summary>
        /// While true, login is held back. It is set when the gateway wants a different claims
        /// token, and cleared by a claims-token event, SessionNotFoundException or CleanUp.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every token event and reset just before a request is sent. A success with this
        /// flag set means the tokens just sent may already be stale, so another update follows.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Only guards DisposeControlChannel; the other fields are not locked.
        /// </summary>
        private readonly object _controlChannelDisposeLock = new object();

        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly Timeout _controlChannelReconnectTimeout;
        private readonly string _siteName;
        private readonly string _gatewayDebugString;

        public LogicStatus Status { get; set; }
        public string GatewayName { get; }

        public GatewayLogic(string siteName, string gatewayName, IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
            ClientAppSource clientAppSource,
            Timeout increasingTimeout)
        {
            _siteName = siteName;
            GatewayName = gatewayName;
            _clientAppSource = clientAppSource;
            _tokenProvider = tokenProvider;
            // Host of the control-channel URL, used only in log text; it is null when the factory
            // has no URL.
            _gatewayDebugString = controlChannelFactory.ControlChannelUrl?.Host;
            _controlChannelFactory = controlChannelFactory;
            _controlChannelReconnectTimeout = increasingTimeout;
            // Starts Inactive; callers switch behavior through ChangeTimeoutBehavior.
            _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            // These subscriptions keep this instance referenced by the providers until Dispose
            // runs CleanUp.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
        }

        public void AddTimeoutBuffer(int timeout)
        {
            _controlChannelReconnectTimeout.AddTimeoutBuffer(timeout);
        }

        public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
        {
            _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
        }

        public void ForceReconnect()
        {
            // Only sets the action; the existing channel is kept. The next Process call that
            // passes the timeout with a connected channel logs in again.
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Drops any pending update handler, so the next update is rebuilt from the latest tokens
        /// and the old request's result is ignored. A pending Login is neither dropped nor
        /// downgraded, because BeginLogin already sends all three tokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(ClaimsToken? claimsToken)
        {
            if (claimsToken == null)
            {
                return;
            }

            Log.Info(
                $"New claims token [{claimsToken.Info.TokenId}] supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
            // Clearing the flag lets a login that was held back after a claims-token rejection
            // proceed.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData? authorizationData)
        {
            // Updates that arrive while entitlement tokens are marked Expired are ignored.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || authorizationData == null)
            {
                return;
            }

            Log.Info($"New entitlement token supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
        }

        private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken? untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null)
            {
                return;
            }

            Log.Info($"New device claims supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Unsubscribes from token events so a disposed instance never reacts to later tokens.
        /// Setting the token action to Nothing stops any further requests.
        /// </summary>
        private void CleanUp()
        {
            // The channel is torn down first; after the handlers are unsubscribed, no token event
            // can reset _tokenAction from Nothing.
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug("Disposing control channel client");
                // The app-update handler is detached before disposal, so this client no longer
                // writes into _clientAppSource.
                _controlChannelClient.OnAppUpdate -= HandleAppUpdate;
                // The factory's CleanUp runs before the client itself is disposed; the field is
                // then nulled so ProcessInternal builds a new client.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            // Nothing happens until the reconnect timeout reports that it has timed out.
            if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timeout is re-armed with Normal before any work. A Failed result or a caught
                // exception therefore leaves it armed, and the retry waits one timeout period.
                _controlChannelReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                var processResult = ProcessInternal();
                // Continue and Aborted also switch the timeout to Inactive and return without
                // touching Status. For example, a login still awaiting its reply returns Continue,
                // and Status keeps its previous value.
                if (processResult != ProcessResult.Failed)
                {
                    _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    if (processResult == ProcessResult.Success)
                    {
                        Status = LogicStatus.Idle;
                    }

                    return;
                }
            }
            catch (ClaimsTokenNeedsRefreshException ex)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' could not process the claims token. Will refresh the token. Reason: {ex.Message}");
                // This only marks the claims token as needing a refresh. Login is then held back
                // until HandleClaimsTokenUpdated clears the waiting flag.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewClaimsTokenRequiredException ex)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the claims token. Will get a new claims token from controller. Reason: {ex.Message}");
                // Both validities become Expired, so ProcessInternal returns Failed at its first
                // check while either one stays Expired.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewEntitlementTokenRequiredException ex)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the entitlement token. Will get new entitlement tokens from controller. Reason: {ex.Message}");
                // The token action is left unchanged; the Expired mark alone stops further
                // processing.
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version [{ex.Message}] with gateway '{_gatewayDebugString}'.");
                // The timeout stays armed from above, and the extra buffer lengthens the wait
                // before the next attempt.
                _controlChannelReconnectTimeout.AddTimeoutBuffer(TimeoutOnApiIncompatible);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' does not recognize us.");
                // The gateway has lost this session. The next action becomes a fresh login that
                // does not wait for a new claims token, and the timeout is left Inactive instead
                // of armed.
                _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException ex)
            {
                Log.Warn($"Connection/request to gateway '{_gatewayDebugString}' failed. {ex.Message}");
            }
            catch (Exception ex) when (ex is UntrustedClaimsTokenInvalidException or OperationFailedException)
            {
                Log.Error($"Connection to gateway '{_gatewayDebugString}' failed due to '{ex.Message}'");
            }

            // Reached after a Failed result or any caught exception.
            Status = LogicStatus.Working;
        }

        private ProcessResult ProcessInternal()
        {
            // Either token marked Expired stops all gateway work until the provider changes its
            // validity.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed; // login / entitlements failed
            }

            // A lost connection is disposed here, and a replacement is created just below in the
            // same call.
            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn($"Gateway connection to '{_gatewayDebugString}' is lost. Will reconnect.");
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info($"Creating a new gateway connection to '{_gatewayDebugString}'.");

                IControlChannelClient controlChannelClient;
                try
                {
                    // An IOException while creating the client becomes Failed, which keeps the
                    // timeout armed for a retry.
                    controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException ex)
                {
                    Log.Error($"Connection problem with gateway '{_gatewayDebugString}'. Reason: {ex.Message}");
                    return ProcessResult.Failed;
                }

                _controlChannelClient = controlChannelClient;
                _controlChannelClient.OnAppUpdate += HandleAppUpdate;

                // Handlers from the previous client are discarded, and a new client always starts
                // with a login.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private void HandleAppUpdate(AppsContract apps)
        {
            try
            {
                // The whole app list is replaced. On InvalidDataException the previous list is
                // kept.
                _clientAppSource.ClientApps = ClientAppParser.Parse(apps);
            }
            catch (InvalidDataException ex)
            {
                Log.Warn($"App data could not be parsed '{ex.Message}'");
            }
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null &&
                   _controlChannelClient.Connection == Connection.Connected;
        }

        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            // Login needs a connected channel and must not be waiting for a replacement claims
            // token.
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var loginResult = HandleLoginRequest(controlChannelClient);

                if (loginResult != ProcessResult.Aborted)
                {
                    if (loginResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the login request.");
                    }

                    if (loginResult != ProcessResult.Success)
                    {
                        return loginResult;
                    }

                    Log.Info($"Successfully logged into gateway '{_gatewayDebugString}'.");
                }
                else
                {
                    // Without a claims token the login stays pending until a token arrives.
                    return loginResult;
                }

                // When no token event arrived while the login was in flight, the work is done.
                // Otherwise an update is sent in the same call.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                _tokenAction = TokenActions.Update;
            }

            // An Aborted update falls through and also sets the action to Nothing.
            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                var updateResult = HandleUpdateTokensRequest(controlChannelClient);
                if (updateResult != ProcessResult.Aborted)
                {
                    if (updateResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the update-tokens request.");
                    }

                    if (updateResult != ProcessResult.Success)
                    {
                        return updateResult;
                    }

                    Log.Info($"Successfully updated tokens on gateway '{_gatewayDebugString}'.");
                    // Another token arrived while the update was in flight. _tokenAction is still
                    // Update, so a later Process call sends the new tokens.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        // We have more processing to do.
                        return ProcessResult.Continue;
                    }
                }

                // Done with all tasks for this site.
                _tokenAction = TokenActions.Nothing;
            }

            // Also returned when the channel is not connected or no action is pending, and Process
            // then reports Idle.
            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // With no claims token no login is sent, and Aborted is reported so the timeout goes
            // inactive until a token event.
            if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            // Until the result is collected the handler is kept, and each Process call returns
            // Continue.
            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The handler is cleared before its result is read, so the next login builds a fresh
            // request whatever GetResult returns or throws.
            var currentHandler = _loginRequestHandler;
            _loginRequestHandler = null;
            if (!currentHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateLoginRequest(IControlChannelClient controlChannelClient,
            out IControlChannelRequestHandler<bool> requestHandler)
        {
            // Login requires a claims token. The untrusted claims and entitlement token are passed
            // even when they are null.
            requestHandler = null;

            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            if (claimsToken == null)
            {
                // No tokens in internal, we need a trip to controller to get some.
                _loginRequestHandler = null;
                return false;
            }

            Log.Info($"Logging in to gateway '{_gatewayDebugString}'.");
            // The flag is reset right before sending, so only token events after this point count
            // as arriving during the request.
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            // This follows the same create, poll and collect cycle as HandleLoginRequest, using
            // the update handler.
            if (_updateTokensRequestHandler == null &&
                !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var currentHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            if (!currentHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient,
            out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            // Unlike login, an update is sent when any one of the three tokens is present.
            if (claimsToken == null && untrustedClaimsToken == null && entitlementToken == null)
            {
                // No tokens in internal, we need a trip to controller to get some.
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info($"Updating tokens at gateway '{_gatewayDebugString}'.");
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }
    }
}
