/*
 * Drives the client's dealings with a controller as a state machine that is polled through
 * Process. Each pass is gated by a timeout from TimeoutSettings.CreateBackoffTimeout.
 * InternalProcess first turns the token provider's validity flags into one pending
 * TokenUpdateStatus. It then runs its steps in a fixed order: initialize the API, refresh or fetch
 * the claims token, fetch entitlement tokens, check the next CA certificate, and fetch the VPN
 * certificate. State carried across passes is the status, a shared retry counter, a CA-check flag
 * and any interactive renewal handler. Exceptions from a pass surface in Process, which logs them,
 * schedules a CA switch, raises OnLogout or rethrows an API-version error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Holds one pending token action at a time. Typical path: NoUpdate, then
        /// StartTokenRenewal, then TokenRenewalOngoing, then UpdateClaimsToken (set by the renewal
        /// callback), then UpdateEntitlement, then back to NoUpdate.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            /// <summary>
            /// While this is set, none of the Should* predicates match a token step, so passes skip
            /// token work until the renewal callback moves the status on.
            /// </summary>
            TokenRenewalOngoing,
            RefreshClaimsToken
        }

        /// <summary>
        /// Raised with false and an error message from several paths: onboarding failure, argument
        /// errors, empty entitlements and exhausted retries.
        /// </summary>
        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Working while a pass may still be running or failed; Idle only after a pass that
        /// finished without an exception.
        /// </summary>
        public LogicStatus Status { get; private set; }

        public PasswordWarningContract PasswordWarning { get; private set; }

        /// <summary>
        /// One retry budget shared by the claims and entitlement steps.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private TokenUpdateStatus _tokenUpdateStatus;

        private readonly ActionCenter _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Timeout _controllerTimeout;
        private readonly DeviceInfo _deviceInfo;

        private readonly ControllerApi _controllerApi;
        private readonly bool _isService;
        private ProviderHandler _renewTokenProviderHandler;

        /// <summary>
        /// Reset to the maximum on success or on a 401. Decremented only on IO or HTTP failures in
        /// the non-service case while the token is Expired.
        /// </summary>
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
        /// <summary>
        /// Starts true and is set true again after each successful claims update. It is cleared
        /// once RetrieveNextCaCertificate runs, so the CA check happens once per claims token
        /// obtained.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public ControllerLogic(bool isService, ControllerUrl controllerUrl, IdentityProvider identityProvider,
            ControllerApi controllerApi, DeviceInfo deviceInfo, ActionCenter actionCenter,
            ProviderHandlerFactory providerHandlerFactory, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;
            Status = LogicStatus.Working;

            // With both flags Valid and the status NoUpdate, no token step starts until something
            // marks a token as not Valid.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            // Starting Inactive lets the first Process call reach InternalProcess; later passes
            // reset to it after success.
            _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            _certificateProvider = certificateProvider;
        }

        public void ClearPasswordWarning()
        {
            PasswordWarning = null;
        }

        /// <summary>
        /// Cleans up the renewal handler only if one is still held, then the controller API.
        /// </summary>
        public void Dispose()
        {
            _renewTokenProviderHandler?.CleanUp();
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Status is set to Working even when the pass is skipped because the timeout has not
        /// elapsed.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Activating before the work means any caught exception leaves the timeout in
                // Normal behavior. The next pass is then delayed, while success switches it back
                // to Inactive.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                InternalProcess(_controllerUrl, _identityProvider);
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException exception)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");
                // Handled on the next pass, where InternalProcess attempts
                // MigrateNextCaCertificate.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException exception)
            {
                // This is the only failure Process lets escape to its caller, wrapped as an
                // API-version incompatibility.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (HttpPreconditionFailedException)
            {
                // HTTP 412 from the controller is treated as the device needing onboarding, so the
                // user is logged out.
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError exception)
            {
                Log.Error(
                    $"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
            }
            catch (FormatException exception)
            {
                Log.Error($"JSON parsing error. {exception}");
            }
        }

        /// <summary>
        /// Creates a handler and asks it to renew with the given time left. The callback copies the
        /// renewed provider's settings into the shared _identityProvider and sets
        /// UpdateClaimsToken, so a later pass fetches the claims token. The handler stays in the
        /// field until a claims update succeeds.
        /// </summary>
        private void StartTokenRenewal(int timeLeft)
        {
            _renewTokenProviderHandler = _providerHandlerFactory.CreateProviderHandler(_actionCenter, _identityProvider);
            _renewTokenProviderHandler.RenewToken(timeLeft, () =>
            {
                _identityProvider.CopySettings(_renewTokenProviderHandler.Provider);
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }, true);
        }

        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            // Migration is tried only when a CA switch was scheduled. If it succeeds, the claims
            // token is marked Expired so a new one is fetched under the new certificate, provided
            // no other action is pending.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert &&
                _controllerApi.MigrateNextCaCertificate(controllerUrl))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }

            // A new renewal starts only when no handler is held. If one survives from an earlier
            // attempt, the status stays StartTokenRenewal and that handler instead receives error
            // messages in the catches below.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal && _renewTokenProviderHandler == null)
            {
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                var timeLeft = _tokenProvider.GetRevocationTime(_tokenProvider.ClaimsToken.Info.TokenId);
                StartTokenRenewal(timeLeft);
            }


            // Maps validity to an action only from NoUpdate, so an action already in progress is
            // never overwritten. NeedsRefresh becomes RefreshClaimsToken. Expired with a UI-bound
            // provider becomes StartTokenRenewal, which starts next pass because the check above
            // has run. Otherwise it becomes UpdateClaimsToken, handled later in this same pass.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider.RequireUiAction())
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }
            // Claims work takes priority. Entitlements are requested only when the claims check
            // left the status at NoUpdate.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Initialization consumes the whole pass, and token steps wait for the next one. It
            // reuses the API version already in use.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                _controllerApi.ReinitializeFetcher(controllerUrl, _controllerApi.CoreApi.ApiVersionInUse);
                return;
            }

            // Every failure below falls back to a full claims update, which the next step then
            // runs in the same pass.
            if (ShouldRefreshClaimsToken(_identityProvider))
            {
                Log.Info("Refreshing claims token.");
                try
                {
                    var claimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                    Log.Info($"Refresh succeeded. Claims Token: [{claimsToken.Info}]");

                    _tokenProvider.ClaimsToken = claimsToken;
                    // A successful refresh ends the cycle without requesting entitlements.
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpNotFoundException)
                {
                    Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpUnauthorizedException)
                {
                    Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpException exception)
                {
                    Log.Warn(
                        $"Unexpected HTTP response from the controller while refreshing the claims token. Reason: {exception.Message}");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (ShouldUpdateClaimsToken(_identityProvider))
            {
                try
                {
                    // The result's PasswordWarning is kept for the UI until ClearPasswordWarning
                    // is called.
                    var result = _controllerApi.UpdateClaimsToken(_deviceInfo, selectedProvider);
                    PasswordWarning = result.PasswordWarning;

                    // Success resets the retry budget and moves to UpdateEntitlement, so the
                    // entitlement step runs in this same pass. It also re-arms the CA check and
                    // drops the handler so a later renewal can create a fresh one.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                    _checkNextCaCertificate = true;
                    _renewTokenProviderHandler?.CleanUp();
                    _renewTokenProviderHandler = null;
                }
                catch (HttpUnauthorizedException)
                {
                    // A 401 does not consume retries. It sends the user back through interactive
                    // renewal and shows the failure on the handler, if one is still held.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Warn(
                        $"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _renewTokenProviderHandler?.DisplayErrorMessage(
                        new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                }
                catch (ArgumentException argumentException)
                {
                    // Logs the user out and ends the pass; the status is left at
                    // UpdateClaimsToken.
                    Log.Warn("Claims token update failed. " + argumentException.Message);
                    OnLogout?.Invoke(false,
                        new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + argumentException.Message + ")"));
                    return;
                }
                catch (Exception exception) when (exception is CryptographicException ||
                                                  exception is HttpSeeOtherException)
                {
                    Log.Info(
                        $"Authentication to '{controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(exception.Message));
                }
                catch (Exception exception) when (!_isService &&
                                                  _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                                                  (exception is IOException || exception is HttpException))
                {
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }
                    _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(exception.Message));

                    throw;
                }
            }

            if (ShouldUpdateEntitlementToken())
            {
                try
                {
                    // An empty token list ends the session with a logout and stops the pass.
                    var tokenResult = _controllerApi.UpdateEntitlementTokens();
                    if (tokenResult.Tokens.Count == 0)
                    {
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                        return;
                    }

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                }
                catch (HttpUnauthorizedException)
                {
                    // A rejected entitlement request invalidates the claims token. The claims
                    // update runs on a later pass, because this pass is already past that step.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Info(
                        $"Entitlement token request to controller '{controllerUrl}' has been rejected. Claims token will be updated.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (Exception exception) when (!_isService &&
                                                  _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired &&
                                                  (exception is IOException || exception is HttpException))
                {
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }
                    throw;
                }
            }

            // Needs a claims token because the certificate provider sends it along with the core
            // API to the controller.
            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi,
                    _tokenProvider.ClaimsToken);
                _checkNextCaCertificate = false;
            }

            // Runs after the token steps so that a claims token fetched in this same pass can be
            // used.
            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate(_controllerUrl);
            }
        }

        /// <summary>
        /// Without a CA certificate nothing ever proceeds, because every other predicate requires
        /// the API to be initialized.
        /// </summary>
        private bool ShouldInitialize()
        {
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        /// <summary>
        /// Checks for initialization and a provider before looking at the status.
        /// </summary>
        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        /// <summary>
        /// Requires an initialized API and a provider, then tests the status.
        /// </summary>
        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// Requires a claims token as well as the UpdateEntitlement status.
        /// </summary>
        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        /// <summary>
        /// True when the VPN certificate is missing or forced, and only while the claims token
        /// exists and is not Expired, so Valid and NeedsRefresh both qualify.
        /// </summary>
        private bool ShouldUpdateVpnCertificate()
        {
            if (_controllerApi.IsInitialized && (_certificateProvider.VpnCertificate == null ||
                                                 _certificateProvider.CertificationForceUpdate ==
                                                 CertificationForceUpdate.VpnCert))
            {
                if (_tokenProvider.ClaimsToken != null)
                {
                    return _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
                }
            }

            return false;
        }

        /// <summary>
        /// Tied to the flag cleared after a CA check and set again on each claims update.
        /// </summary>
        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }
    }
}
