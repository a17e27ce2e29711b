/*
 * Declares an empty class with no members, so it carries no data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    public class AppCanceledContract
    {
    }
}
