/*
 * Writes timestamped log lines from anywhere in the process and drops those below a shared minimum
 * level. Each line holds the UTC time to the millisecond, the level, the managed thread id and the
 * message. It goes to the current target when one is set, otherwise to standard error.
 */
using System;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Process-wide logger. A line is written when its level is at or above <see cref="Level"/>,
    /// to <see cref="Target"/> when one is set, otherwise to the console.
    /// </summary>
    public static class Log
    {
        private static readonly object Lock = new object();

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static ILogTarget Target { get; set; }

        public static bool IsDumpEnabled => Level <= LogLevel.Dump;

        public static bool IsTraceEnabled => Level <= LogLevel.Trace;

        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // The LogLevel ordering decides what is kept: with Level at Info, Debug and Trace
            // calls return here without formatting anything.
            if (level < Level)
            {
                return;
            }

            var time = DateTime.UtcNow;
            var output = $"{time:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}";
            // Target is read once into a local, so a concurrent switch to null between the check
            // and the call cannot fail here. Calls to a target are not serialized by Lock.
            var target = Target;
            if (target != null)
            {
                target.Log(time, level, output);
                return;
            }

            lock (Lock)
            {
                Console.Error.WriteLine(output);
            }
        }
    }
}
