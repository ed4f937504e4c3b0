/*
 * Immutable positional records for file history, server limits, version data, admin login and
 * admin user rows; they hold data only, with no logic.
 */
namespace ChatApp.Shared;

public record FileHistoryItem(Guid FileId, string FileName, long Size, bool Sent, Guid PeerId, string PeerName, DateTime CreatedUtc, string Status, bool Available);

/// <summary>
/// Record equality compares the BlockedExtensions array by reference, not by contents.
/// </summary>
public record ServerLimits(long MaxFileSizeBytes, int MaxMessageLength, string[] BlockedExtensions, int RetentionDays, int DeleteForAllMinutes);

public record VersionInfo(string Latest, string Minimum, string DownloadUrl);

public record AdminLoginRequest(string UserName, string Password);

public record AdminUserRow(Guid Id, string UserName, string DisplayName, string? Email, string? Phone, Presence Presence, DateTime CreatedUtc, DateTime? LastLoginUtc, bool IsBlocked, bool IsVerified);
