/*
 * Appends timestamped lines to a per-day file in the log folder. A lock serializes writers within
 * the process, and every error is swallowed so logging never disturbs callers.
 */
using System.IO;

namespace ChatApp.Client.Services;

/// <summary>Daily log file in %LocalAppData%\ChatApp\logs. Never throws.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>
    /// The name is recomputed on each write from the local date (yyyyMMdd), so logging rolls to a
    /// new file after local midnight.
    /// </summary>
    public static string CurrentFile => Path.Combine(AppPaths.LogDir, $"client-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);
    /// <summary>
    /// The exception is appended through its ToString, which includes type, message and stack
    /// trace.
    /// </summary>
    public static void Error(string message, Exception ex = null) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(CurrentFile, $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
