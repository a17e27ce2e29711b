/*
 * Buffers remedy and token events in a thread-safe queue so they can be handled later on a thread
 * the caller chooses, one event per Process call. The constructor subscribes AddMessage to six
 * events of the remedy source. Process dequeues a single message, and CallEvent dispatches it by
 * runtime type to the matching IControlChannelHandler method.
 */
using System;
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Queue for RPC control channel events.
    /// </summary>
    public class ControlChannelQueue
    {
        /// <summary>
        /// Holds the payloads as plain objects; their runtime type is what CallEvent switches on.
        /// </summary>
        private readonly ConcurrentQueue<object> _queue = new ConcurrentQueue<object>();

        public ControlChannelQueue(IControlChannelRemedyEvents remedyEvents)
        {
            // AddMessage takes object, and delegate variance lets it bind to each typed event
            // because the payloads are reference types. These handlers stay attached for as long
            // as the source lives.
            remedyEvents.OnOtpAuth += AddMessage;
            remedyEvents.OnDisplayMessage += AddMessage;
            remedyEvents.OnReason += AddMessage;
            remedyEvents.OnTokenRenewal += AddMessage;
            remedyEvents.OnTokenRevocation += AddMessage;
            remedyEvents.OnSessionRemoved += AddMessage;
        }

        /// <summary>
        /// Process messages in queue.
        /// 
        /// Typical case is to check if we need to trigger a remedy action in the main thread,
        /// which is needed in WPF.
        /// </summary>
        public void Process(IControlChannelHandler events)
        {
            Log.Trace("Process");
            // At most one message is handled per call, so a backlog of three needs three calls. An
            // empty queue returns right after the first trace.
            if (_queue.Count == 0) return;
            Log.Trace("TryDequeue");
            // TryDequeue can still come back empty if another thread took the item after the count
            // check, and in that case nothing is dispatched.
            if (_queue.TryDequeue(out var message))
            {
                Log.Trace("Calling event");
                CallEvent(message, events);
            }
        }

        private void AddMessage(object message)
        {
            Log.Debug($"AddMessage {message}");
            _queue.Enqueue(message);
        }

        /// <exception cref="ArgumentException"><paramref name="message"/> is not a handled object.</exception>
        private static void CallEvent(object message, IControlChannelHandler events)
        {
            Log.Debug($"[CallEvent: message '{message}', '{events}']");
            switch (message)
            {
                case RemedyDisplayMessage remedyDisplayMessage:
                    events.DisplayMessage(remedyDisplayMessage);
                    break;
                case RemedyOtp remedyOtp:
                    events.OtpAuthentication(remedyOtp);
                    break;
                case RemedyReason remedyReason:
                    events.Reason(remedyReason);
                    break;
                case TokenRenewal tokenRenewal:
                    events.TokenRenewal(tokenRenewal);
                    break;
                case TokenRevocation tokenRevocation:
                    events.TokenRevocation(tokenRevocation);
                    break;
                case SessionRemoved sessionRemoved:
                    events.SessionRemoved(sessionRemoved);
                    break;
                // Any other payload type throws ArgumentException out of Process, after the
                // message has already been removed from the queue.
                default:
                    Log.Error("We have an unknown object in the queue");
                    throw new ArgumentException("Unknown object in queue.", nameof(message));
            }
        }
    }
}
