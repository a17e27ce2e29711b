using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// The text channel to the gateway of one site, carried through the tunnel driver. Sent text
    /// goes out as a message contract for the site; messages the driver receives for the site are
    /// queued for ReadMessage. A control channel error of the site, or Dispose, ends the channel:
    /// ReadMessage then throws IOException once the queue is empty.
    /// </summary>
    public class TunDriverControlChannel : ITextMessageCommunication
    {
        private readonly ITunDriverControlChannelCommunication _transmitter;
        private readonly string _id;
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();

        public TunDriverControlChannel(ITunDriverControlChannelCommunication transmitter, string id)
        {
            _transmitter = transmitter;
            _id = id;
            _transmitter.OnControlChannelMessageReceived += HandleMessageReceived;
            _transmitter.OnControlChannelErrorReceived += HandleErrorReceived;
        }

        public void SendMessage(string message)
        {
            if (_messages.IsAddingCompleted)
            {
                throw new IOException($"Control channel of site '{_id}' is closed.");
            }

            _transmitter.SendControlChannelMessage(new TunDriverControlChannelMessageContract
            {
                SiteId = _id,
                Message = JToken.Parse(message)
            });
        }

        public string ReadMessage()
        {
            try
            {
                return _messages.Take();
            }
            catch (InvalidOperationException)
            {
                throw new IOException($"Control channel of site '{_id}' is closed.");
            }
        }

        public void Dispose()
        {
            _transmitter.OnControlChannelMessageReceived -= HandleMessageReceived;
            _transmitter.OnControlChannelErrorReceived -= HandleErrorReceived;
            _messages.CompleteAdding();
        }

        private void HandleMessageReceived(string siteId, object message)
        {
            if (siteId != _id || message == null)
            {
                return;
            }

            var text = message as string ?? Serializer.ToJson(message);
            try
            {
                _messages.Add(text);
            }
            catch (InvalidOperationException)
            {
                // Closed meanwhile; the message has no reader any more.
            }
        }

        private void HandleErrorReceived(string siteId)
        {
            if (siteId == _id)
            {
                _messages.CompleteAdding();
            }
        }
    }
}
