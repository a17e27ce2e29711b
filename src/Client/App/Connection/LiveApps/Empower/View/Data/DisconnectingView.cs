/*
 * Returns a new, empty disconnecting-view contract on every call, using no state or input.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public static class DisconnectingView
    {
        public static DisconnectingViewContract GetContract()
        {
            return new DisconnectingViewContract();
        }
    }
}
