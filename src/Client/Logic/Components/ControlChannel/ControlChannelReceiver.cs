/*
 * Connects control channel events to the parts of the client that act on them. Remedy prompts go
 * to an IRemedyConsumer, while token renewal, token revocation and session removal all end in
 * ITokenProvider.UpdateTokenId. Subscriptions are made in the constructor and removed in Dispose
 * against the same event source, so the receiver stops acting once it is disposed. The debug
 * string only labels log lines.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IDisposable
    {
        private readonly string _debugString;
        /// <summary>
        /// Kept so Dispose unsubscribes from the same source the constructor subscribed to.
        /// </summary>
        private readonly IControlChannelRemedyEvents _controlChannelRemedyEvents;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;

        public ControlChannelReceiver(string debugString, IControlChannelRemedyEvents controlChannelRemedyEvents,
            IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider)
        {
            _debugString = debugString;
            _controlChannelRemedyEvents = controlChannelRemedyEvents;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            AddControlChannelEvents(controlChannelRemedyEvents);
        }

        public void Dispose()
        {
            RemoveControlChannelEvents(_controlChannelRemedyEvents);
        }

        #region Private functions

        /// <summary>
        /// Seven handlers are attached here, and the same seven are removed in
        /// RemoveControlChannelEvents; the app-update event is not subscribed. A handler added in
        /// one method but not the other would stay attached after Dispose.
        /// </summary>
        private void AddControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage += HandleDisplayMessage;
            channelEvent.OnOtpAuth += HandleOtp;
            channelEvent.OnReason += HandleReason;
            channelEvent.OnEnterPassword += HandleEnterPassword;
            channelEvent.OnTokenRevocation += HandleTokenRevocation;
            channelEvent.OnTokenRenewal += HandleTokenRenewal;
            channelEvent.OnSessionRemoved += HandleSessionRemoved;
        }

        private void RemoveControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage -= HandleDisplayMessage;
            channelEvent.OnOtpAuth -= HandleOtp;
            channelEvent.OnReason -= HandleReason;
            channelEvent.OnEnterPassword -= HandleEnterPassword;
            channelEvent.OnTokenRevocation -= HandleTokenRevocation;
            channelEvent.OnTokenRenewal -= HandleTokenRenewal;
            channelEvent.OnSessionRemoved -= HandleSessionRemoved;
        }

        /// <summary>
        /// The four remedy handlers hand the payload unchanged to the consumer and differ only in
        /// their log line.
        /// </summary>
        private void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugString}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage);
        }

        private void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugString}'. {otp}");
            _remedyConsumer.Consume(otp);
        }

        private void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugString}'. {reason}");
            _remedyConsumer.Consume(reason);
        }

        private void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugString}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword);
        }

        private void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugString}'. Will update the token.");
            // Revocation and renewal are handled the same way: the token id and remaining time
            // from the push both go to the provider.
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        private void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        /// <summary>
        /// Session removal carries no token id, so the provider's current claims token id is used
        /// with a remaining time of zero.
        /// </summary>
        private void HandleSessionRemoved(SessionRemoved reason)
        {
            // Reads the provider's claims token at the moment of the event, so ClaimsToken must
            // already be set by then.
            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info($"Session removed for [{tokenId}] is received by '{_debugString}'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }

        #endregion
    }
}
