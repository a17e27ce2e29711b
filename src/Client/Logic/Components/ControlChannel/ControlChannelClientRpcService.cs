/*
 * Receives control channel calls pushed by the server, turns their raw arguments into typed remedy
 * and token objects, and raises one event per call. ControlChannelClient, ControlChannelQueue and
 * ControlChannelReceiver each subscribe to these events through IControlChannelRemedyEvents, so a
 * single push can fan out to all of them. Handlers run synchronously on the thread that made the
 * call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService : IJsonRpcService, IControlChannelRemedyEvents
    {
        #region IControlChannelRemedyEvents

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;
        public event AppUpdateDelegate OnAppUpdate;

        #endregion

        #region IControlChannelServerEvents

        /// <summary>
        /// Each on_* method logs and then raises its event; with no subscribers, the push is logged
        /// and dropped.
        /// </summary>
        public void on_display_message(string message, string actionIdentifier)
        {
            Log.Debug($"Display Message '{message}'");
            OnDisplayMessage?.Invoke(new RemedyDisplayMessage(message, actionIdentifier));
        }

        public void on_otp_authentication(string message, string claimSuffix, string providerId, string actionIdentifier, string displayName)
        {
            Log.Debug($"On Otp '{providerId}'");
            // providerId must be a GUID string here, because the Guid constructor throws on other
            // formats or on null. The exception leaves this method before any event is raised.
            OnOtpAuth?.Invoke(new RemedyOtp(message, new RemedyProperties(claimSuffix, new Guid(providerId), displayName), actionIdentifier));
        }

        public void on_password_authentication(string message, string claimSuffix, string providerId, string actionIdentifier, string displayName)
        {
            Log.Debug($"On EnterPassword '{message}'");
            // Unlike the OTP case, the provider id is passed on as the raw string without parsing.
            OnEnterPassword?.Invoke(new RemedyEnterPassword(message, new RemedyProperties(claimSuffix, providerId, displayName), actionIdentifier));
        }

        public void on_reason(string message, string claimSuffix, string actionIdentifier, string displayName)
        {
            Log.Debug($"On Reason '{message}'");
            // Reason pushes carry no provider, so Guid.Empty fills that slot in the properties.
            OnReason?.Invoke(new RemedyReason(message, new RemedyProperties(claimSuffix, Guid.Empty, displayName), actionIdentifier));
        }

        public void on_token_renewal_notification(string id, long timeLeft)
        {
            Log.Debug($"On Token renewal notification '{id}'");
            // timeLeft arrives as a long and is narrowed to int for TokenRenewal; revocations
            // below use the same cast.
            OnTokenRenewal?.Invoke(new TokenRenewal(id, (int) timeLeft));
        }

        public void on_token_revocation(string id, string reason, long timeLeft)
        {
            Log.Debug($"On Token revocation notification '{id}'");
            OnTokenRevocation?.Invoke(new TokenRevocation(id, reason, (int) timeLeft));
        }

        public void on_session_removed(string reason)
        {
            Log.Debug($"On Session removed notification '{reason}'");
            OnSessionRemoved?.Invoke(new SessionRemoved(reason));
        }
        
        public void on_app_update(JObject apps)
        {
            Log.Debug("On Apps Update notification");
            // Each property name becomes a dictionary key with its value deserialized as an
            // AppContract.
            var contracts = apps.ToObject<Dictionary<string, AppContract>>();
            // Subscribers receive the whole dictionary in one event, keyed as described above.
            OnAppUpdate?.Invoke(new AppsContract {Apps = contracts});
        }
 
        #endregion

        #region IJsonRpcService

        /// <summary>
        /// Server errors are only logged here; no event is raised and nothing is passed to
        /// subscribers.
        /// </summary>
        public void on_error(long code, string message)
        {
            Log.Error($"Returned generic error with code '{code}' and message '{message}'");
        }
        #endregion
    }
}
