namespace ChatApp.Client.Services;

public enum TransferKind { Upload, Download }

/// <summary>A file transfer as TransferManager keeps it in transfers.json, so it resumes after a restart.</summary>
public class TransferJob
{
    public TransferKind Kind { get; set; }
    /// <summary>The message the file belongs to; for an upload also the server's ClientMessageId.</summary>
    public Guid MessageId { get; set; }
    public Guid PeerId { get; set; }
    public Guid? FileId { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>The file sent, or where a download is saved.</summary>
    public string LocalPath { get; set; } = "";
    public bool Paused { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
