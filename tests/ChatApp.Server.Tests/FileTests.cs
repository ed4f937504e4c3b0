/*
 * Tests the chunked file upload: an init call fixes the file id, chunk size and chunk count,
 * chunks are PUT strictly in index order, and complete checks the SHA-256 and posts the file
 * message. Other tests cover resuming by message id, rewinding after a checksum mismatch, refusals
 * driven by admin settings, cancelling, whole and ranged download, the per-user history and
 * retention sweeps. The class shares one ChatFactory, so each test uses its own user names and
 * puts back any admin settings it changes.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ChatApp.Server.Data;
using ChatApp.Server.Services;
using Microsoft.AspNetCore.SignalR.Client;

namespace ChatApp.Server.Tests;

public class FileTests(ChatFactory app) : IClassFixture<ChatFactory>
{
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, 64 characters for a SHA-256 hash.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Size and hash come from the data unless a hash is given. The message id is new unless one is
    /// passed in, and passing the same id again resumes an earlier upload.
    /// </summary>
    private static Task<HttpResponseMessage> InitAsync(HttpClient http, Guid to, string name, byte[] data, Guid? messageId = null, string? sha = null) =>
        http.PostAsJsonAsync("/api/files/init", new FileInitRequest(to, name, data.Length, sha ?? Sha(data), messageId ?? Guid.NewGuid()));

    /// <summary>
    /// Chunk i is the bytes from i times chunkSize onward, at most chunkSize of them, so the last
    /// chunk can be shorter. For example, with 4 MiB plus 10 bytes, chunk 1 is 10 bytes.
    /// </summary>
    private static Task<HttpResponseMessage> ChunkAsync(HttpClient http, Guid fileId, int index, byte[] data, int chunkSize) =>
        http.PutAsync($"/api/files/{fileId}/chunks/{index}", new ByteArrayContent(data.Skip(index * chunkSize).Take(chunkSize).ToArray()));

    /// <summary>A file sent whole from a to b, returning its message.</summary>
    private async Task<MessageDto> SendFileAsync(HttpClient from, Guid to, string name, byte[] data)
    {
        var init = await InitAsync(from, to, name, data).ReadAsync<FileInitResponse>();
        // Chunks are sent one after another in index order, each awaited before the next, because
        // the server refuses a chunk that comes out of order.
        for (var i = 0; i < init.TotalChunks; i++) (await ChunkAsync(from, init.FileId, i, data, init.ChunkSize)).EnsureSuccessStatusCode();
        return await from.PostAsync($"/api/files/{init.FileId}/complete", null).ReadAsync<MessageDto>();
    }

    [Fact]
    public async Task Send_a_file_and_the_receiver_gets_its_message()
    {
        var (a, _) = await app.UserAsync("fsa"); var (_, lb) = await app.UserAsync("fsb");
        await using var hubB = await app.HubAsync(lb.Token);
        // The listener is set up before the upload, so the event cannot arrive before anyone is
        // waiting for it.
        var received = hubB.Next<MessageDto>(HubEvents.MessageReceived);
        var data = "plain text that must not stand on disk"u8.ToArray();
        var init = await InitAsync(a, lb.Me.Id, "notes.txt", data).ReadAsync<FileInitResponse>();
        // A file smaller than one chunk gives one chunk of 4 MiB, starting at index 0.
        Assert.Equal((4 * 1024 * 1024, 0, 1), (init.ChunkSize, init.NextChunk, init.TotalChunks));
        var chunk = await ChunkAsync(a, init.FileId, 0, data, init.ChunkSize).ReadAsync<FileStatusResponse>();
        Assert.Equal(1, chunk.NextChunk);
        var message = await a.PostAsync($"/api/files/{init.FileId}/complete", null).ReadAsync<MessageDto>();

        Assert.Equal(new FileInfoDto(init.FileId, "notes.txt", data.Length, Sha(data), true), message.File);
        Assert.Equal(message, await received);
        Assert.True((await a.GetAsync($"/api/files/{init.FileId}/status").ReadAsync<FileStatusResponse>()).Completed);
        var onDisk = await File.ReadAllBytesAsync(Path.Combine(app.Get<StoragePaths>().Files, init.FileId.ToString("N")));
        Assert.Equal(data.Length, onDisk.Length);
        // The stored bytes have the same length as the sent bytes but differ from them, so the
        // plain content is not what sits on disk.
        Assert.NotEqual(data, onDisk);
        // Complete again returns the same message; the closed upload takes no more chunks.
        Assert.Equal(message.Id, (await a.PostAsync($"/api/files/{init.FileId}/complete", null).ReadAsync<MessageDto>()).Id);
        await ChunkAsync(a, init.FileId, 0, data, init.ChunkSize).ErrorAsync(HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task Resume_an_upload_of_two_chunks()
    {
        var (a, _) = await app.UserAsync("rsa"); var (b, lb) = await app.UserAsync("rsb");
        // One chunk of 4 MiB plus 10 bytes means two chunks, the second 10 bytes long.
        var data = RandomNumberGenerator.GetBytes(4 * 1024 * 1024 + 10);
        var messageId = Guid.NewGuid();
        var init = await InitAsync(a, lb.Me.Id, "big.bin", data, messageId).ReadAsync<FileInitResponse>();
        Assert.Equal(2, init.TotalChunks);
        // Chunk 1 before chunk 0 is refused with Conflict.
        await ChunkAsync(a, init.FileId, 1, data, init.ChunkSize).ErrorAsync(HttpStatusCode.Conflict);
        (await ChunkAsync(a, init.FileId, 0, data, init.ChunkSize)).EnsureSuccessStatusCode();

        var again = await InitAsync(a, lb.Me.Id, "big.bin", data, messageId).ReadAsync<FileInitResponse>();
        // Calling init again with the same message id returns the same upload, now waiting for
        // chunk 1.
        Assert.Equal((init.FileId, 1), (again.FileId, again.NextChunk));
        Assert.Equal(new FileStatusResponse(init.FileId, 1, 2, false), await a.GetAsync($"/api/files/{init.FileId}/status").ReadAsync<FileStatusResponse>());
        // A 3-byte body where 10 bytes are expected is refused with BadRequest and does not move
        // the upload forward.
        await a.PutAsync($"/api/files/{init.FileId}/chunks/1", new ByteArrayContent(new byte[3])).ErrorAsync(HttpStatusCode.BadRequest);
        (await ChunkAsync(a, init.FileId, 1, data, init.ChunkSize)).EnsureSuccessStatusCode();
        var message = await a.PostAsync($"/api/files/{init.FileId}/complete", null).ReadAsync<MessageDto>();
        // The message takes the id the client gave at init.
        Assert.Equal(messageId, message.Id);
        Assert.Equal(data, await b.GetByteArrayAsync($"/api/files/{init.FileId}/download"));
        // Once the upload is complete, its message id cannot start a new upload.
        await InitAsync(a, lb.Me.Id, "big.bin", data, messageId).ErrorAsync(HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task A_wrong_checksum_rewinds_the_upload()
    {
        var (a, _) = await app.UserAsync("csa"); var (_, lb) = await app.UserAsync("csb");
        var data = "abc"u8.ToArray();
        // The declared hash is of "abd", so the "abc" bytes will not match it.
        var init = await InitAsync(a, lb.Me.Id, "a.txt", data, sha: Sha("abd"u8.ToArray())).ReadAsync<FileInitResponse>();
        // Complete before all chunks have arrived is refused with Conflict.
        await a.PostAsync($"/api/files/{init.FileId}/complete", null).ErrorAsync(HttpStatusCode.Conflict);
        (await ChunkAsync(a, init.FileId, 0, data, init.ChunkSize)).EnsureSuccessStatusCode();
        Assert.StartsWith("CHECKSUM_MISMATCH:", await a.PostAsync($"/api/files/{init.FileId}/complete", null).ErrorAsync(HttpStatusCode.Conflict));
        // After the mismatch the upload starts over from chunk 0, so every chunk has to be sent
        // again.
        Assert.Equal(0, (await a.GetAsync($"/api/files/{init.FileId}/status").ReadAsync<FileStatusResponse>()).NextChunk);
    }

    [Fact]
    public async Task Init_refusals_and_limits_follow_the_admin_settings()
    {
        var (a, _) = await app.UserAsync("lma"); var (b, lb) = await app.UserAsync("lmb");
        var admin = await app.AdminAsync();
        (await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(1, 7, 0, "exe; .BAT", 4000, 60))).EnsureSuccessStatusCode();
        // The fixture is shared, so the finally block puts the settings back even if an assertion
        // fails.
        try
        {
            var limits = await a.GetAsync("/api/limits").ReadAsync<ServerLimits>();
            Assert.Equal((1024 * 1024, 7), (limits.MaxFileSizeBytes, limits.RetentionDays));
            Assert.Equal([".exe", ".bat"], limits.BlockedExtensions);

            // One byte over the 1 MiB limit.
            Assert.Contains("too large", await InitAsync(a, lb.Me.Id, "big.bin", new byte[1024 * 1024 + 1]).ErrorAsync(HttpStatusCode.BadRequest));
            // The extension check ignores case, so ".EXE" is caught by the ".exe" entry.
            Assert.Contains("not allowed", await InitAsync(a, lb.Me.Id, "run.EXE", [1]).ErrorAsync(HttpStatusCode.BadRequest));
            Assert.Contains("empty", await InitAsync(a, lb.Me.Id, "none.txt", []).ErrorAsync(HttpStatusCode.BadRequest));
            // "ABC" is not a 64-character hex hash.
            Assert.Contains("Checksum", await InitAsync(a, lb.Me.Id, "x.txt", [1], sha: "ABC").ErrorAsync(HttpStatusCode.BadRequest));
            (await b.PostAsync($"/api/blocks/{(await a.GetAsync("/api/me").ReadAsync<MeDto>()).Id}", null)).EnsureSuccessStatusCode();
            // Once b has blocked a, a cannot start an upload to b.
            Assert.Contains("does not accept", await InitAsync(a, lb.Me.Id, "x.txt", [1]).ErrorAsync(HttpStatusCode.BadRequest));
        }
        finally
        {
            (await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(3072, 30, 0, "", 4000, 60))).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task Cancel_an_upload_in_progress()
    {
        var (a, _) = await app.UserAsync("cna"); var (_, lb) = await app.UserAsync("cnb");
        var data = "cancel me"u8.ToArray();
        var init = await InitAsync(a, lb.Me.Id, "c.txt", data).ReadAsync<FileInitResponse>();
        (await a.DeleteAsync($"/api/files/{init.FileId}")).EnsureSuccessStatusCode();
        // A cancelled upload leaves no file on disk and takes no more chunks, and cancelling it a
        // second time gives NotFound.
        Assert.False(File.Exists(Path.Combine(app.Get<StoragePaths>().Files, init.FileId.ToString("N"))));
        await ChunkAsync(a, init.FileId, 0, data, init.ChunkSize).ErrorAsync(HttpStatusCode.Conflict);
        Assert.Equal(HttpStatusCode.NotFound, (await a.DeleteAsync($"/api/files/{init.FileId}")).StatusCode);
    }

    [Fact]
    public async Task Download_whole_and_from_a_range_by_the_two_sides_only()
    {
        var (a, _) = await app.UserAsync("dwa"); var (b, lb) = await app.UserAsync("dwb"); var (c, _) = await app.UserAsync("dwc");
        // 300,000 bytes fit in a single chunk.
        var data = RandomNumberGenerator.GetBytes(300_000);
        var file = (await SendFileAsync(a, lb.Me.Id, "d.bin", data)).File!;

        var whole = await b.GetAsync($"/api/files/{file.Id}/download");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal(Sha(data), whole.Headers.GetValues("X-File-Sha256").Single());
        Assert.Equal(data, await whole.Content.ReadAsByteArrayAsync());
        // The sender can download the file as well as the receiver.
        Assert.Equal(data, await a.GetByteArrayAsync($"/api/files/{file.Id}/download"));

        // An open range from byte 200,001 asks for the rest of the file: 300,000 minus 200,001 is
        // 99,999 bytes, ending at index 299,999.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/files/{file.Id}/download") { Headers = { Range = new RangeHeaderValue(200_001, null) } };
        var part = await b.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 200001-299999/300000", part.Content.Headers.ContentRange!.ToString());
        Assert.Equal(data[200_001..], await part.Content.ReadAsByteArrayAsync());
        // A user who is neither sender nor receiver gets NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/files/{file.Id}/download")).StatusCode);
    }

    [Fact]
    public async Task History_for_both_sides_and_retention_expires_files()
    {
        var (a, la) = await app.UserAsync("hsa"); var (b, lb) = await app.UserAsync("hsb");
        var file = (await SendFileAsync(a, lb.Me.Id, "h.txt", "history"u8.ToArray())).File!;
        var sent = (await a.GetAsync("/api/files/history").ReadAsync<FileHistoryItem[]>()).Single();
        var got = (await b.GetAsync("/api/files/history").ReadAsync<FileHistoryItem[]>()).Single();
        // The sender's entry names the peer by display name. The receiver's entry shows the status
        // "Ready".
        Assert.Equal((true, lb.Me.Id, "hsb Display", true), (sent.Sent, sent.PeerId, sent.PeerName, sent.Available));
        Assert.Equal((false, la.Me.Id, "Ready"), (got.Sent, got.PeerId, got.Status));

        await app.WithDbAsync(async db =>
        {
            (await db.Files.FindAsync(file.Id))!.CreatedUtc = DateTime.UtcNow.AddDays(-31);
            await db.SaveChangesAsync();
        });
        // The sweep is called directly, so the test does not wait for any timer.
        await app.Get<RetentionService>().SweepAsync();
        var expired = (await b.GetAsync("/api/files/history").ReadAsync<FileHistoryItem[]>()).Single();
        Assert.Equal(("Expired", false), (expired.Status, expired.Available));
        // An expired file answers with Gone, and its message reports the file as unavailable.
        Assert.Equal(HttpStatusCode.Gone, (await b.GetAsync($"/api/files/{file.Id}/download")).StatusCode);
        Assert.False((await b.GetAsync($"/api/messages/{la.Me.Id}").ReadAsync<MessageDto[]>()).Single().File!.Available);
        Assert.False(File.Exists(Path.Combine(app.Get<StoragePaths>().Files, file.Id.ToString("N"))));
    }

    [Fact]
    public async Task Message_retention_deletes_old_messages_only_when_set()
    {
        var (a, la) = await app.UserAsync("mra"); var (_, lb) = await app.UserAsync("mrb");
        await using var hub = await app.HubAsync(la.Token);
        // Messages are sent over the hub, each with a new client-chosen id.
        var old = await hub.InvokeAsync<MessageDto>("SendMessage", Guid.NewGuid(), lb.Me.Id, "old");
        await hub.InvokeAsync<MessageDto>("SendMessage", Guid.NewGuid(), lb.Me.Id, "new");
        await app.WithDbAsync(async db =>
        {
            (await db.Messages.FindAsync(old.Id))!.SentUtc = DateTime.UtcNow.AddDays(-3);
            await db.SaveChangesAsync();
        });
        await app.Get<RetentionService>().SweepAsync();
        // With message retention at 0, the sweep keeps every message.
        Assert.Equal(2, (await a.GetAsync($"/api/messages/{lb.Me.Id}").ReadAsync<MessageDto[]>()).Length);

        var admin = await app.AdminAsync();
        (await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(3072, 30, 2, "", 4000, 60))).EnsureSuccessStatusCode();
        // With message retention set to 2 days, the next sweep removes the 3-day-old message and
        // keeps the new one.
        try
        {
            await app.Get<RetentionService>().SweepAsync();
            Assert.Equal(["new"], (await a.GetAsync($"/api/messages/{lb.Me.Id}").ReadAsync<MessageDto[]>()).Select(m => m.Text));
        }
        finally
        {
            (await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(3072, 30, 0, "", 4000, 60))).EnsureSuccessStatusCode();
        }
    }
}
