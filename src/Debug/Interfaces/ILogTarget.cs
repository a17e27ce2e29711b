using System;

namespace Shared.Debug.Interfaces
{
    /// <summary>
    /// Sink that receives each log line with its timestamp and level.
    /// </summary>
    public interface ILogTarget
    {
        void Log(DateTime time, LogLevel level, string output);
    }
}
