/*
 * Turns a connection status, together with the pending view action, into the view name string sent
 * to the UI. Most statuses map one to one to a fixed name, and unknown values fall back to
 * "login".
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Parsing
{
    public static class ConnectionStatusToViewParser
    {
        public static string Parse(ConnectionStatus connectionStatus, IViewAction viewAction)
        {
            // An idle status with no view action yields "disconnecting" rather than "login"; with
            // any non-null action, idle falls through to the switch and yields "login".
            if ((viewAction == null) && (connectionStatus == ConnectionStatus.Idle))
            {
                return "disconnecting";
            }

            switch (connectionStatus)
            {
                case ConnectionStatus.Idle:
                    return "login";
                case ConnectionStatus.Connecting:
                    return "connecting";
                case ConnectionStatus.Connected:
                    return "connected";
                case ConnectionStatus.PartiallyConnected:
                    return "partiallyconnected";
                case ConnectionStatus.NoneConnected:
                    return "noneconnected";
                case ConnectionStatus.Disconnecting:
                    return "disconnecting";
                default:
                    return "login";
            }
        }
    }
}
