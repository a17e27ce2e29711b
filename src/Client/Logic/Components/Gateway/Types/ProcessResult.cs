/*
 * Outcomes of a processing step; Continue is 0 and therefore the default.
 */
namespace Shared.Client.Logic.Components.Gateway.Types
{
    public enum ProcessResult
    {
        Continue,
        Failed,
        Success,
        Aborted
    }
}
