/*
 * Drives the multi-step login as a state machine over login handlers, with LoginData carrying the
 * values gathered between steps. Each Process call does one of two things. If the last result
 * asked for more processing, it continues the current handler. Otherwise it chooses a handler for
 * the next state, first trying a chain of automatic logins, then checking that handler's
 * prerequisites and starting it. Results are awaited synchronously, and Process reports true only
 * once the flow reaches LoggingIn. Restart and Dispose end the running handler through Finish,
 * with DisplayName and LoggingIn respectively.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginData
    {
        public LoginData(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public ControllerUrl ControllerUrl { get; set; }

        public string NewCertificate { get; set; }
        public IOtpSeed OnBoardingOtpSeed { get; set; }
        public string OnBoardingOtpMessage { get; set; }
        
        public string IdentityProviderName { get; set; }
        public IdentityProviders.IdentityProvider IdentityProvider { get; set; }

        public DeviceInfo DeviceInfo;

        public void FromUrlConfig(Provider.Contracts.UrlConfigContract urlConfig)
        {
            IdentityProviderName = urlConfig.IdentityProviderName;
        }

        public List<IConsumable> Consumables { get; set; }

        /// <summary>
        /// Resets the values collected during one pass; IdentityProvider, DeviceInfo and
        /// Consumables keep their values.
        /// </summary>
        public void Clear()
        {
            ControllerUrl = null;
            NewCertificate = null;
            OnBoardingOtpSeed = null;
            OnBoardingOtpMessage = null;
            IdentityProviderName = null;
        }
    }

    public class LoginLogic : IDisposable
    {
        private readonly LoginData _loginData;
        private readonly bool _autoLogin;
        private readonly LoginHandlerFactory _loginHandlerFactory;
        /// <summary>
        /// Set by Restart and consumed by TryAutoLogin, which then hands over to an interactive
        /// handler instead of continuing the automatic chain.
        /// </summary>
        private bool _restartWithNewControllerUrl;
        private string _providedControllerUrl;
        private LoginHandlerResult _loginResult;
        private LoginState? _previousLoginState;
        private ILoginHandler _handler;
        /// <summary>
        /// Starts true so the first Process call goes through TryAutoLogin. It is cleared on each
        /// attempt and set again whenever a handler result requests auto login.
        /// </summary>
        private bool _autoLoginEnabled = true;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, bool autoLogin)
        {
            _loginData = loginData;
            _autoLogin = autoLogin;
            _loginHandlerFactory = loginHandlerFactory;
        }

        public void Dispose()
        {
            _handler?.Finish(LoginState.LoggingIn);
        }

        public void Restart(string url)
        {
            Log.Info("Received controller URL from the OS.");
            _providedControllerUrl = url;
            _restartWithNewControllerUrl = true;
            // After this, the next Process call runs TryAutoLogin from the display name handler,
            // and the stored URL reaches any controller URL handler built by GetHandler.
            _handler?.Finish(LoginState.DisplayName);
        }

        public bool Process(ErrorMessage logoutErrorMessage)
        {
            Task<LoginHandlerResult> task;
            // NeedsProcessing means the current handler is still mid-step, so it continues without
            // choosing a new handler or rechecking prerequisites.
            if (_loginResult?.LoginState == LoginState.NeedsProcessing)
            {
                task = _handler.Process();
            }
            else
            {
                if (PrepareNextTask(_loginData, out var uiError))
                {
                    return true;
                }

                // The error for the new step is chosen in this order: an error from a failed
                // auto-login prerequisite, then the logout error passed in, then the error from
                // the previous handler result.
                var errorMessage = uiError?.IfLocalOtherwiseGlobalError() ?? logoutErrorMessage ?? _loginResult?.ErrorMessage;
                task = StartNewLoginTask(errorMessage, logoutErrorMessage);
                if (task == null)
                {
                    // A null task means prerequisites failed and _loginResult now names the state
                    // that fixes them, which the next Process call picks up.
                    return false;
                }
            }

            // Blocks until the handler finishes its step.
            _loginResult = task.Result;
            if (_loginResult.ShouldAutoLogin)
            {
                _autoLoginEnabled = true;
            }
            
            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        private bool PrepareNextTask(LoginData loginData, out UiError uiError)
        {
            uiError = null;

            if (_autoLoginEnabled || _restartWithNewControllerUrl)
            {
                _autoLoginEnabled = false;
                if (TryAutoLogin(loginData, out uiError))
                {
                    return true;
                }
            }
            else
            {
                // With no previous result the flow starts at DisplayName.
                var state = _loginResult?.LoginState ?? LoginState.DisplayName;
                if (state == LoginState.LoggingIn)
                {
                    // Returning true here means login is complete, and Process passes that
                    // straight back.
                    return true;
                }

                _handler = GetHandler(loginData, state);
                _previousLoginState = _loginResult?.LoginState;
            }

            return false;
        }

        private Task<LoginHandlerResult> StartNewLoginTask(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
        {
            var fixPrerequisitesState = _handler.StateToFixPrerequisites;
            try
            {
                _handler.CheckPrerequisites();
            }
            catch (ErrorMessageException e)
            {
                // While _previousLoginState is still null, the failure is ignored and the handler
                // starts anyway. Otherwise the next step becomes the handler's fix-up state; for
                // example, a certificate handler with no certificates yields IdentityProvider.
                if (_previousLoginState != null)
                {
                    _loginResult = new LoginHandlerResult(fixPrerequisitesState, e.UiError.IfLocalOtherwiseGlobalError());
                    return null;
                }
            }

            return _handler.Start(errorMessage, logoutErrorMessage);
        }

        private bool TryAutoLogin(LoginData loginData, out UiError uiError)
        {
            uiError = null;
            var autoLoginFinished = false;
            // The chain always starts from the display name handler, and each handler whose
            // AutoLogin succeeds leads to the handler for its result state.
            _handler = _loginHandlerFactory.CreateDisplayNameHandler();
            while (!autoLoginFinished)
            {
                if (_handler.AutoLogin(out var result, _autoLogin, _restartWithNewControllerUrl))
                {
                    if (_restartWithNewControllerUrl)
                    {
                        // On restart only the first automatic step runs; the handler for its
                        // result is then started interactively by the caller.
                        _restartWithNewControllerUrl = false;
                        _handler = GetHandler(loginData, result.LoginState);
                        return false;
                    }

                    if (result.LoginState == LoginState.LoggingIn)
                    {
                        return true;
                    }

                    var nextHandler = GetHandler(loginData, result.LoginState);
                    try
                    {
                        // Prerequisites are checked before advancing. A failing step is replaced
                        // by its fix-up handler, and its error is returned for display.
                        nextHandler.CheckPrerequisites();
                        _handler = nextHandler;
                        _previousLoginState = result.LoginState;
                    }
                    catch(ErrorMessageException e)
                    {
                        uiError = e.UiError;
                        _handler = GetHandler(loginData, nextHandler.StateToFixPrerequisites);
                        autoLoginFinished = true;
                    }
                }
                else
                {
                    // Nothing more to do, the loop will exit on next iteration  
                    autoLoginFinished = true;
                }

            }

            return false;
        }

        private ILoginHandler GetHandler(LoginData loginData, LoginState newState)
        {
            // OnBoardingOtp is given the state it came from, defaulting to IdentityProvider. Any
            // state not listed falls through to the controller URL handler, which receives the URL
            // from Restart, or null if Restart never ran.
            ILoginHandler handler = newState switch
            {
                LoginState.DisplayName => _loginHandlerFactory.CreateDisplayNameHandler(),
                LoginState.TrustCertificate => _loginHandlerFactory.CreateTrustCertificateLoginHandler(loginData),
                LoginState.IdentityProvider => _loginHandlerFactory.CreateIdentityProviderLoginHandler(loginData),
                LoginState.SelectedProvider => _loginHandlerFactory.CreateFromProvider(loginData),
                LoginState.OnBoardingOtp => _loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData, _previousLoginState ?? LoginState.IdentityProvider),
                LoginState.LoggingIn => null,
                _ => _loginHandlerFactory.CreateControllerUrlLoginHandler(_providedControllerUrl,
                    loginData)
            };

            return handler;
        }
    }
}
