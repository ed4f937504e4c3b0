using System.IO;

namespace ChatApp.Client.Services;

/// <summary>
/// Per-user folders under %LocalAppData%\ChatApp:
/// <list type="bullet">
/// <item><c>settings.json</c> – server URL, last username, toggles</item>
/// <item><c>session.dat</c> – login token, DPAPI-protected</item>
/// <item><c>logs/</c> – client logs (one file per day)</item>
/// <item><c>cache/</c> – cached data</item>
/// <item><c>users/{id}/</c> – per-account data</item>
/// </list>
/// </summary>
public static class AppPaths
{
    public static string DataDir { get; }
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string CacheDir => Path.Combine(DataDir, "cache");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string TokenFile => Path.Combine(DataDir, "session.dat");

    static AppPaths()
    {
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChatApp");
        // Runs once on first use of AppPaths, so every path here exists before it is read.
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogDir);
        Directory.CreateDirectory(CacheDir);
    }

    public static string UserDir(Guid userId)
    {
        // The "N" format gives 32 hex digits with no dashes, a safe folder name.
        var dir = Path.Combine(DataDir, "users", userId.ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
