using System.Text.RegularExpressions;

namespace ChatApp.Shared;

public enum Presence { Offline, Online, Away }
public enum MessageState { Sending, Sent, Delivered, Read, Failed }

public record AdminSettings(int MaxFileSizeMB, int RetentionDays, int MessageRetentionDays, string BlockedExtensions, int MaxMessageLength, int DeleteForAllMinutes);

public record DayCount(string Day, int Messages, int Files);
public record AdminDashboard(int RegisteredUsers, int OnlineNow, long StorageUsedBytes, int FilesStored, DayCount[] Last7Days);

public record AuditRow(long Id, string Admin, string Action, string Target, DateTime AtUtc);

public static class Limits
{
    /// <summary>
    /// The 3L makes the product a long: 3 × 1024³ = 3,221,225,472, which is above int.MaxValue, so
    /// it would not fit in an int.
    /// </summary>
    public const long AbsoluteMaxFileSize = 3L * 1024 * 1024 * 1024; // 3 GB hard ceiling
    public const int AbsoluteMaxMessageLength = 4000;
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes, so a file at the 3 GB ceiling splits into 768 chunks.
    /// </summary>
    public const int ChunkSize = 4 * 1024 * 1024;
}

/// <summary>Login &amp; register validation — offline regex / length rules.</summary>
public static partial class InputRules
{
    public const int PasswordMinLength = 8;
    public const int PhoneLength = 10;

    [GeneratedRegex(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}$")]
    private static partial Regex EmailRx();

    [GeneratedRegex(@"^[0-9]{10}$")]
    private static partial Regex PhoneRx();

    /// <summary>
    /// Only spaces and hyphens are stripped: "98765-43210" becomes "9876543210" and passes, but
    /// "+91…" or "(987)…" keep those characters and fail PhoneRx.
    /// </summary>
    public static string NormalizePhone(string phone) => phone.Replace(" ", "").Replace("-", "");

    public static string? Email(string email) =>
        email.Length <= 254 && !email.Contains("..") && EmailRx().IsMatch(email)
        ? null : "Enter a valid email address, for example name@example.com.";

    public static string? Phone(string phone) =>
        PhoneRx().IsMatch(NormalizePhone(phone)) ? null : $"Mobile number must be exactly {PhoneLength} digits.";

    /// <summary>
    /// Length is checked first, so "abc1" gets the length message. "abcdefgh" gets the
    /// letters-and-numbers message.
    /// </summary>
    public static string? Password(string password) =>
        password.Length >= PasswordMinLength
            ? (password.Any(char.IsLetter) && password.Any(char.IsDigit) ? null : "Password must contain letters and numbers.")
            : $"Password must be at least {PasswordMinLength} characters.";
}

public static class HubEvents
{
    /// <summary>
    /// Each value is the literal event name string, so changing a value changes the name in use.
    /// </summary>
    public const string MessageReceived = "MessageReceived";
    public const string MessageStatus = "MessageStatus";
    public const string MessageDeleted = "MessageDeleted";
    public const string Presence = "Presence";
    public const string Typing = "Typing";
    public const string ForceLogout = "ForceLogout";
    public const string ProfileChanged = "ProfileChanged";
}
