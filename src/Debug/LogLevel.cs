/*
 * Severities rise by declaration order, from Dump at 0 to Fatal at 6, so a comparison like level
 * >= Info can filter them.
 */
namespace Shared.Debug
{
    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
