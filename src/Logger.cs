/*
 * Appends timestamped, level-tagged lines to a log file, but only while enabled; PluginConfig.Load
 * sets that from EnableLogging. All writes go through one lock, and any failure while writing is
 * swallowed, so a log call does not throw into its caller.
 */
using System;
using System.IO;

namespace RE2DotNet_CC
{
    /// <summary>Writes to RE2DotNet-CC.log beside the loaded program while enabled.</summary>
    public static class Logger
    {
        private static readonly object Sync = new();
        public static string LogPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "RE2DotNet-CC.log");

        public static bool IsEnabled { get; private set; }

        public static void SetEnabled(bool enabled) => IsEnabled = enabled;

        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogError(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            // Returns before any formatting, so disabled logging touches no file.
            if (!IsEnabled) return;
            try
            {
                lock (Sync)
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
