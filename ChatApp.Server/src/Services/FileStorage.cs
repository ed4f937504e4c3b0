using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ChatApp.Server.Data;

namespace ChatApp.Server.Services;

/// <summary>
/// One file per StoredFile in StoragePaths.Files, encrypted at rest with AES-CTR under
/// KeyStore.FileKey and the file's own IV, each byte at its file offset.
/// </summary>
public class FileStorage
{
    private const int PieceSize = 128 * 1024;
    private readonly StoragePaths _paths;
    private readonly KeyStore _keys;

    public FileStorage(StoragePaths paths, KeyStore keys) { _paths = paths; _keys = keys; }

    private string PathOf(Guid fileId) => Path.Combine(_paths.Files, fileId.ToString("N"));

    public void Create(StoredFile f) => File.Create(PathOf(f.Id)).Dispose();

    /// <summary>Encrypts data in place and writes it at the chunk's offset.</summary>
    public async Task WriteChunkAsync(StoredFile f, int index, byte[] data)
    {
        var offset = (long)index * f.ChunkSize;
        AesCtr.Transform(_keys.FileKey, f.Iv, offset, data);
        await using var fs = new FileStream(PathOf(f.Id), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        fs.Position = offset;
        await fs.WriteAsync(data);
    }

    /// <summary>The plain bytes from offset to the end of the file, in pieces.</summary>
    public async IAsyncEnumerable<byte[]> ReadAsync(StoredFile f, long offset, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var fs = new FileStream(PathOf(f.Id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fs.Position = offset;
        while (offset < f.Size)
        {
            var piece = new byte[(int)Math.Min(PieceSize, f.Size - offset)];
            var n = await fs.ReadAtLeastAsync(piece, piece.Length, throwOnEndOfStream: false, ct);
            if (n == 0) yield break;
            AesCtr.Transform(_keys.FileKey, f.Iv, offset, piece.AsSpan(0, n));
            offset += n;
            yield return n == piece.Length ? piece : piece[..n];
        }
    }

    /// <summary>Upper-case hex SHA-256 of the plain file.</summary>
    public async Task<string> ComputeSha256Async(StoredFile f, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await foreach (var piece in ReadAsync(f, 0, ct)) sha.AppendData(piece);
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    public void Delete(Guid fileId) => File.Delete(PathOf(fileId));
}
