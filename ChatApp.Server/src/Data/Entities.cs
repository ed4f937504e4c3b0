namespace ChatApp.Server.Data;

public class User
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>AuthEndpoints.Normalize(UserName): lookups and uniqueness ignore case.</summary>
    public string NormalizedUserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string PasswordHash { get; set; } = "";
    public string? StatusLine { get; set; }
    public bool HasAvatar { get; set; }
    public bool HideStatus { get; set; }
    public bool HideLastSeen { get; set; }
    public bool SendReadReceipts { get; set; } = true;
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool IsVerified { get; set; }
    public bool IsBlocked { get; set; }
    public int FailedLogins { get; set; }
    public DateTime? LockoutUntilUtc { get; set; }
    /// <summary>A user token counts only while its "sess" claim equals this.</summary>
    public Guid SessionId { get; set; }
}

public class AdminUser
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
}

public class Message
{
    /// <summary>The id the sending client made, so a resend finds the stored copy.</summary>
    public Guid Id { get; set; }
    public Guid SenderId { get; set; }
    public Guid ReceiverId { get; set; }
    public string? Text { get; set; }
    public DateTime SentUtc { get; set; }
    public DateTime? DeliveredUtc { get; set; }
    public DateTime? ReadUtc { get; set; }
    public bool DeletedForSender { get; set; }
    public bool DeletedForReceiver { get; set; }
    public bool DeletedForAll { get; set; }
    public Guid? FileId { get; set; }
    public StoredFile? File { get; set; }
}

public enum FileStatus { Uploading, Ready, Deleted, Expired }

public class StoredFile
{
    public Guid Id { get; set; }
    public Guid SenderId { get; set; }
    public Guid ReceiverId { get; set; }
    public Guid ClientMessageId { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Upper-case hex of the plain file.</summary>
    public string Sha256 { get; set; } = "";
    public int ChunkSize { get; set; }
    public int NextChunk { get; set; }
    public int TotalChunks => (int)((Size + ChunkSize - 1) / ChunkSize);
    /// <summary>The file's own AES-CTR IV; the key is KeyStore.FileKey.</summary>
    public byte[] Iv { get; set; } = [];
    public DateTime CreatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public FileStatus Status { get; set; }
}

public class Setting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public class Contact
{
    public Guid OwnerId { get; set; }
    public Guid ContactUserId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public class Block
{
    public Guid BlockerId { get; set; }
    public Guid BlockedId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public class UserAvatar
{
    public Guid UserId { get; set; }
    public byte[] Data { get; set; } = [];
    public string ContentType { get; set; } = "";
}

public class AuditEntry
{
    public long Id { get; set; }
    public string Admin { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Target { get; set; }
    public DateTime AtUtc { get; set; }
}

/// <summary>A one-time code kept by OtpService: only its hash, one per user and purpose.</summary>
public class OneTimeCode
{
    public Guid UserId { get; set; }
    public string Purpose { get; set; } = "";
    public string CodeHash { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
}
