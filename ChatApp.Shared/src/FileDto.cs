namespace ChatApp.Shared;

/// <summary>
/// Client → server: declares a new file the sender is about to upload.
/// </summary>
public record FileInitRequest(
    Guid ReceiverId,
    string FileName,
    long Size,
    string Sha256,
    Guid ClientMessageId);

/// <summary>
/// Server → client: accepts a FileInitRequest and tells the sender how
/// big the chunks should be, plus the next chunk index to send.
/// </summary>
public record FileInitResponse(
    Guid FileId,
    int ChunkSize,
    int NextChunk,
    int TotalChunks);

/// <summary>
/// Upload progress of a file: which chunk the server still needs and
/// whether the upload has <see cref="Completed"/>.
/// </summary>
public record FileStatusResponse(
    Guid FileId,
    int NextChunk,
    int TotalChunks,
    bool Completed);
