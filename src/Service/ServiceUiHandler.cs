/*
 * Drives sign-in without a user by reacting to ActionCenter events, and reports connection state
 * for status requests. A pending login action is either answered with the configurator manager's
 * settings or, if it carries errors, has them recorded before the handler blocks on the timeout
 * and retries. A reload cancels that wait so the retry happens at once. Any status other than
 * Connecting clears the recorded errors and flags. Dispose cancels the wait and stops further
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceUiHandler : IServiceConfigHandler, IDisposable
    {
        private const string HeadlessDisplayName = "HeadlessUser";

        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;
        /// <summary>
        /// Blocks the login handler between retries; Cancel from SetConfigRenewed or Dispose ends
        /// the wait early with OperationCanceledException, and each status other than Connecting
        /// calls Reset.
        /// </summary>
        private readonly BlockingTimeout _timeout = new BlockingTimeout(16000);
        /// <summary>
        /// Errors of the last failed login attempt; hidden by GetLastErrors while a new config is
        /// pending.
        /// </summary>
        private List<string> _lastErrors;
        /// <summary>
        /// Set when a config arrives; cleared on any status other than Connecting and right before
        /// each wait.
        /// </summary>
        private bool _newConfigReceived;
        /// <summary>
        /// Set once by Dispose; stops new login handling and keeps a cancelled wait from
        /// resubmitting.
        /// </summary>
        private bool _stopRunning;

        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;
            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _actionCenter.OnConnectionStatus += ConnectionStatusUpdated;
        }

        public void Dispose()
        {
            _stopRunning = true;
            _timeout.Cancel();
        }

        public void SetConfigRenewed()
        {
            Log.Info("New config received.");
            _newConfigReceived = true;
            // Cancelling ends a wait in HandleLoginAction, so a pending retry goes ahead with the
            // new config instead of waiting out the timeout.
            _timeout.Cancel();
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            _configurationManager.ReloadConfiguration();
            // The config is marked renewed only after the manager has reloaded, so the retry
            // released by the cancel reads the new settings.
            SetConfigRenewed();
        }

        public string GetConnectionStatus()
        {
            var status = _actionCenter.ConnectionStatus;
            // Example: while Connecting after a reload, the status reads "Waiting to apply new
            // config"; once a later non-Connecting status clears the flag, Connecting reads
            // "Signing in".
            if (status == ConnectionStatus.Connecting)
            {
                return _newConfigReceived ? "Waiting to apply new config" : "Signing in";
            }
            return GetConnectionStatusString(_actionCenter.ConnectionStatus);
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                case ConnectionStatus.NoneConnected:
                    return "Connected to 0 gateways.";
                default:
                    // Any other status, such as Connected, is reported by its enum name.
                    return status.ToString();
            }
        }

        public void RequestLogout()
        {
            // Skips logout while a connect or disconnect is already running, and while signing in
            // (Idle): the waiting retry takes the new config, and the logic can't log out then.
            if (_actionCenter.ConnectionStatus == ConnectionStatus.Connecting || _actionCenter.ConnectionStatus == ConnectionStatus.Disconnecting
                || _actionCenter.ConnectionStatus == ConnectionStatus.Idle)
            {
                return;
            }

            _actionCenter.Logout(null, false);
        }

        public List<string> GetLastErrors()
        {
            // Returns null rather than stale errors once a new config has arrived, until a status
            // change or a new failed attempt clears the flag.
            return _newConfigReceived ? null : _lastErrors;
        }

        private void ConsumerActionsUpdated()
        {
            var actions = _actionCenter.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0)
            {
                return;
            }
            
            // Only the first pending action is handled, and only if it is a login action; other
            // kinds are left alone.
            if (actions.First() is ILoginAction loginAction)
            {
                HandleLoginAction(loginAction);
            }
        }

        private void ConnectionStatusUpdated(ConnectionStatus status)
        {
            // Connecting is skipped so the flags set for a sign-in in progress survive until it
            // ends in some other status.
            if (status == ConnectionStatus.Connecting)
            {
                return;
            }

            Log.Debug("Reset");
            _lastErrors = null;
            _newConfigReceived = false;
            _timeout.Reset();
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // Skips while the action is already authenticating or after Dispose.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }
           
            if (loginAction is SetDisplayNameAction setDisplayNameAction)
            {
                // A fixed display name is filled in and submitted, since no user is there to type
                // one.
                setDisplayNameAction.DisplayName = HeadlessDisplayName;
                setDisplayNameAction.Submit();
            }
            else
            {
                var errors = GetErrors(loginAction);
                var hasErrors = errors != null && errors.Count > 0;

                try
                {
                    // With no errors, the action is answered from the configurator manager and the
                    // handler returns without waiting.
                    if(!hasErrors)
                    {
                        loginAction.ServiceResponse(_configurationManager);
                        return;
                    }
                }
                catch (ProviderNotSupportedException e)
                {
                    // An unsupported provider, including the onboarding subclass, becomes the
                    // single reported error, and the handler falls through to the wait and retry.
                    Log.Warn(e.Message);
                    errors = new List<string> { e.Message };
                }

                _lastErrors = errors;

                try
                {
                    // Cleared so the errors just stored become visible through GetLastErrors; a
                    // config arriving during the wait sets it again.
                    _newConfigReceived = false;
                    // Blocks the caller until the timeout runs out or is cancelled.
                    _timeout.Timeout();
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Timeout was cancelled");
                    if (_stopRunning)
                    {
                        return;
                    }
                }

                // Resubmits after the wait whether it ran out or was cancelled by a new config;
                // only Dispose prevents this.
                loginAction.SubmitWithLinks(true, false, false);
            }
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            // A certificate-trust action always counts as an error with a fixed message, so it
            // never goes through ServiceResponse.
            if (loginAction is TrustCertificateAction)
            {
                return new List<string> { "Missing trusted CA certificate" };
            }
            
            var errorMessages = loginAction.GetErrorMessages();

            // Keeps only messages flagged by ErrorMessage.HasError; a null result from the action
            // stays null, which HandleLoginAction treats like an empty list.
            return errorMessages?.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
        }
    }
}
