/*
 * Keeps the admin settings in memory for the rest of the server and persists them as key/value
 * rows in the Settings table. LoadAsync and SaveAsync each open their own DI scope to get a
 * ChatDbContext. Both pass values through Normalize, so Current always holds clamped values.
 * Derived properties such as BlockedExtensions and ClientLimits are recomputed from Current on
 * every read.
 */
using ChatApp.Server.Data;
using ChatApp.Shared;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Services;

public class SettingsService
{
    IServiceScopeFactory _scopes;
    /// <summary>
    /// Default values apply until LoadAsync runs. They are in constructor order: file size 3072 MB,
    /// RetentionDays 30, MessageRetentionDays 0, no blocked extensions, the absolute message-length
    /// maximum, and DeleteForAllMinutes 60.
    /// </summary>
    AdminSettings _current = new(3072, 30, 0, "", Limits.AbsoluteMaxMessageLength, 60);

    public SettingsService(IServiceScopeFactory scopes) { _scopes = scopes; }

    public AdminSettings Current => _current;

    /// <summary>
    /// Limits.AbsoluteMaxFileSize is 3072 MB, the same ceiling Normalize puts on MaxFileSizeMB; the
    /// 1024L factors keep the multiplication in long so large MB values cannot overflow int.
    /// </summary>
    public long MaxFileSizeBytes => Math.Min(Limits.AbsoluteMaxFileSize, _current.MaxFileSizeMB * 1024L * 1024L);

    /// <summary>
    /// Commas, semicolons and spaces all separate entries; for example "exe; .BAT,exe" becomes
    /// [".exe", ".bat"].
    /// </summary>
    public string[] BlockedExtensions => _current.BlockedExtensions
        .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
        .Select(e => (e.StartsWith('.') ? e : "." + e).ToLowerInvariant())
        .Distinct()
        .ToArray();

    public ServerLimits ClientLimits => new(MaxFileSizeBytes, _current.MaxMessageLength, BlockedExtensions, _current.RetentionDays, _current.DeleteForAllMinutes);

    public async Task LoadAsync()
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
        var map = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
        // A missing key or unparsable value keeps the current value, so "abc" stored for
        // RetentionDays leaves it at 30.
        int GetInt(string key, int fallback) => map.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
        _current = Normalize(new AdminSettings(GetInt("MaxFileSizeMB", _current.MaxFileSizeMB), GetInt("RetentionDays", _current.RetentionDays), GetInt("MessageRetentionDays", _current.MessageRetentionDays), map.GetValueOrDefault("BlockedExtensions", _current.BlockedExtensions), GetInt("MaxMessageLength", _current.MaxMessageLength), GetInt("DeleteForAllMinutes", _current.DeleteForAllMinutes)));
    }

    public async Task<AdminSettings> SaveAsync(AdminSettings s)
    {
        s = Normalize(s);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
        var pairs = new Dictionary<string, string>
        {
            ["MaxFileSizeMB"] = s.MaxFileSizeMB.ToString(),
            ["RetentionDays"] = s.RetentionDays.ToString(),
            ["MessageRetentionDays"] = s.MessageRetentionDays.ToString(),
            ["BlockedExtensions"] = s.BlockedExtensions,
            ["MaxMessageLength"] = s.MaxMessageLength.ToString(),
            ["DeleteForAllMinutes"] = s.DeleteForAllMinutes.ToString(),
        };
        // Each key is inserted or updated, then written in one SaveChangesAsync; if that throws,
        // _current keeps its old value.
        foreach (var (k, v) in pairs)
        {
            var row = await db.Settings.FindAsync(k);
            if (row == null) db.Settings.Add(new Setting { Key = k, Value = v });
            else row.Value = v;
        }
        await db.SaveChangesAsync();
        _current = s;
        return s;
    }

    /// <summary>
    /// Out-of-range values are clamped rather than rejected: MaxFileSizeMB 5000 becomes 3072 and
    /// RetentionDays 0 becomes 1, while MessageRetentionDays and DeleteForAllMinutes may stay 0.
    /// Null extensions become "".
    /// </summary>
    static AdminSettings Normalize(AdminSettings s) => s with
    {
        MaxFileSizeMB = Math.Clamp(s.MaxFileSizeMB, 1, 3072),
        RetentionDays = Math.Clamp(s.RetentionDays, 1, 3650),
        MessageRetentionDays = Math.Clamp(s.MessageRetentionDays, 0, 36500),
        MaxMessageLength = Math.Clamp(s.MaxMessageLength, 1, Limits.AbsoluteMaxMessageLength),
        DeleteForAllMinutes = Math.Clamp(s.DeleteForAllMinutes, 0, 100000),
        BlockedExtensions = s.BlockedExtensions?.Trim() ?? "",
    };
}
