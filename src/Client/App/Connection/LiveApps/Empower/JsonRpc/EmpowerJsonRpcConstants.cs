/*
 * Shared timeout values for Empower JSON-RPC calls and action waits.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcConstants
    {
        public const int JsonRpcTimeout = 30000;
        public const int WaitActionTimeout = 10000;
    }
}
