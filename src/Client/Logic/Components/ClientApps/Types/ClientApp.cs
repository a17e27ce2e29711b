/*
 * Immutable value types describing a parsed client app: its URL and color, its remedies with their
 * parameters, and the stored form that pairs an app with its source's connection state.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A default ClientApp has a null Id, DisplayName and Remedies; this is the app inside the
    /// default StoredClientApp that TryGetStoredApp returns on a miss.
    /// </summary>
    public struct ClientApp
    {
        public string Id { get; }
        public string DisplayName { get; }
        public ClientAppStatus Status { get; }
        public ClientAppData Data { get; }
        /// <summary>
        /// The list is a reference, so every copy of the struct shares one list, and a change to it
        /// shows in each copy.
        /// </summary>
        public List<ClientAppRemedy> Remedies { get; }

        public ClientApp(
            string id, 
            string displayName, 
            ClientAppStatus status, 
            ClientAppData data, 
            List<ClientAppRemedy> remedies)
        {
            Id = id;
            DisplayName = displayName;
            Status = status;
            Data = data;
            Remedies = remedies;
        }
    }

    public struct ClientAppData
    {
        public System.Uri Url { get; }
        /// <summary>
        /// Holds the contract's color code exactly as given; no conversion happens here.
        /// </summary>
        public int Color { get; }

        public ClientAppData(System.Uri url, int color)
        {
            Url = url;
            Color = color;
        }
    }

    public struct ClientAppRemedy
    {
        public string Type { get; }
        public bool Active { get; }
        public ClientAppRemedyParams Params { get; }
        public ClientAppRemedy(
            string type, 
            bool active, 
            ClientAppRemedyParams appRemedyParams)
        {
            Type = type;
            Active = active;
            Params = appRemedyParams;
        }
    }

    public struct ClientAppRemedyParams
    {
        public string ActionIdentifier { get; }
        public string Message { get; }
        public RemedyProperties Properties { get; }

        public ClientAppRemedyParams(string actionIdentifier, string message, RemedyProperties properties)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
            Properties = properties;
        }
    }
    
    public struct StoredClientApp
    {   
        /// <summary>
        /// Copied from the source's IsOnline value when that source's list was last written to the
        /// store.
        /// </summary>
        public bool Connected { get; }
        public ClientApp ClientApp { get; }

        public StoredClientApp(bool connected, ClientApp clientApp)
        {
            Connected = connected;
            ClientApp = clientApp;
        }
    }
}
