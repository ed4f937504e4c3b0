/*
 * Holds user preferences in a process-wide Current instance. Load replaces it from settings.json
 * through JsonFile, or with defaults if that fails. A blank ServerUrl is then filled from
 * client.json beside the executable, or from a built-in fallback. Save writes the instance back
 * through JsonFile.
 */
using System.IO;
using System.Text.Json;
using ChatApp.Shared;

namespace ChatApp.Client.Services;

/// <summary>
/// Client preferences. The default server URL is read from client.json in the
/// install folder. IT can change it per machine by editing <c>settings.json</c>
/// in <c>%LocalAppData%\ChatApp</c> and setting <c>ServerUrl</c>.
/// </summary>
public class AppSettings
{
    public static AppSettings Current { get; private set; } = new();

    /// <summary>Reads the server URL from client.json (next to the exe), else the hardcoded default.</summary>
    public static string DefaultServerUrl()
    {
        const string fallback = "https://chat.example";
        try
        {
            // AppContext.BaseDirectory is the application's own folder, so this file ships with
            // the install rather than per user.
            var cfg = Path.Combine(AppContext.BaseDirectory, "client.json");
            if (File.Exists(cfg))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                // A missing or empty ServerUrl falls through to the fallback; a non-string value
                // makes GetString throw, which is logged below.
                if (doc.RootElement.TryGetProperty("ServerUrl", out var v) && !string.IsNullOrEmpty(v.GetString()))
                {
                    return v.GetString()!;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Reading client.json", ex);
        }
        return fallback;
    }

    public string ServerUrl { get; set; }
    public string DownloadFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ChatApp");
    public int AutoDownloadMaxMB { get; set; } = 10;
    public bool StartWithWindows { get; set; } = true;
    public bool Sound { get; set; } = true;
    public string Theme { get; set; } = "Light";
    public int AwayMinutes { get; set; } = 10;
    public string LastUserName { get; set; }
    public bool AutoDownload { get; set; } = false;
    public bool StartMinimized { get; set; }
    public List<Guid> MutedContacts { get; set; } = new();
    public DateTime? MutedUntilUtc { get; set; }

    /// <summary>
    /// A contact counts as muted if listed individually or while a global mute lies in the future;
    /// an expired MutedUntilUtc simply stops applying and is not cleared.
    /// </summary>
    public bool IsMuted(Guid peerId) => MutedContacts.Contains(peerId) || (MutedUntilUtc is { } until && until > DateTime.UtcNow);
    public string ContactSort { get; set; } = "Name";
    public bool OnlineOnly { get; set; }
    public MeDto CachedMe { get; set; }

    public static void Load()
    {
        Current = JsonFile.Load(AppPaths.SettingsFile, () => new AppSettings());
        // Checking after loading covers both a fresh default instance and a saved blank URL; the
        // filled-in value is not written back here.
        if (string.IsNullOrWhiteSpace(Current.ServerUrl))
        {
            Current.ServerUrl = DefaultServerUrl();
        }
    }

    public void Save() => JsonFile.Save(AppPaths.SettingsFile, this);
}
