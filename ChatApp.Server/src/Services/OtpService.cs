// Stand-in delivery: no mail or SMS gateway can be had here, so each code is written to the server
// log with the user's email or phone. The codes themselves are real: random, kept hashed, timed and
// single-use.
using System.Security.Cryptography;
using ChatApp.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Services;

/// <summary>One-time codes for "verify" and "reset".</summary>
public class OtpService
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private readonly ChatDbContext _db;
    private readonly ILogger<OtpService> _log;

    public OtpService(ChatDbContext db, ILogger<OtpService> log) { _db = db; _log = log; }

    public async Task SendAsync(User user, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        // One code per user and purpose: a newer code replaces an older one.
        var row = await _db.Codes.FindAsync(user.Id, purpose);
        if (row is null) _db.Codes.Add(row = new OneTimeCode { UserId = user.Id, Purpose = purpose });
        row.CodeHash = Hash(user, purpose, code);
        row.ExpiresUtc = DateTime.UtcNow + Lifetime;
        await _db.SaveChangesAsync();
        _log.LogInformation("Code for {Purpose} of {User}, to {Contact}: {Code}", purpose, user.UserName, user.Email ?? user.Phone, code);
    }

    /// <summary>True once for the current, unexpired code; a used code is gone.</summary>
    public async Task<bool> CheckAsync(User user, string purpose, string code)
    {
        var row = await _db.Codes.FindAsync(user.Id, purpose);
        if (row is null || row.ExpiresUtc < DateTime.UtcNow || row.CodeHash != Hash(user, purpose, code.Trim())) return false;
        _db.Codes.Remove(row);
        await _db.SaveChangesAsync();
        return true;
    }

    private static string Hash(User user, string purpose, string code) => Hashing.Sha256Hex($"{user.Id}:{purpose}:{code}");
}
