using ChatApp.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Services;

/// <summary>
/// Applies the admin's retention settings at start and then every hour: Ready files older than
/// RetentionDays become Expired and their stored data goes; when MessageRetentionDays is above 0,
/// older messages are deleted.
/// </summary>
public class RetentionService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsService _settings;
    private readonly FileStorage _storage;
    private readonly ILogger<RetentionService> _log;

    public RetentionService(IServiceScopeFactory scopes, SettingsService settings, FileStorage storage, ILogger<RetentionService> log)
    { _scopes = scopes; _settings = settings; _storage = storage; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            try { await SweepAsync(); }
            catch (Exception ex) { _log.LogError(ex, "Retention sweep failed"); }
        } while (await timer.WaitForNextTickAsync(ct));
    }

    public async Task SweepAsync()
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
        var s = _settings.Current;
        var fileCutoff = DateTime.UtcNow.AddDays(-s.RetentionDays);
        var expired = await db.Files.Where(f => f.Status == FileStatus.Ready && f.CreatedUtc < fileCutoff).ToListAsync();
        foreach (var f in expired) f.Status = FileStatus.Expired;
        await db.SaveChangesAsync();
        foreach (var f in expired) _storage.Delete(f.Id);

        if (s.MessageRetentionDays > 0)
        {
            var messageCutoff = DateTime.UtcNow.AddDays(-s.MessageRetentionDays);
            await db.Messages.Where(m => m.SentUtc < messageCutoff).ExecuteDeleteAsync();
        }
        if (expired.Count > 0) _log.LogInformation("Retention: {Count} file(s) expired", expired.Count);
    }
}
