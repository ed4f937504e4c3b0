/*
 * Exposes minimal-API endpoints for direct messages and file transfers; every route sits behind
 * the "user" policy and is scoped to the caller's id from the claims. The message routes query
 * ChatDbContext for conversations, history pages, undelivered messages and search hits, honouring
 * per-side deletion flags. Delete-for-all also pushes "MessageDeleted" over SignalR. Files follow
 * a fixed sequence: init creates a StoredFile row and its storage, chunks are PUT in order to
 * advance NextChunk, and complete checks SHA-256 before creating the message and notifying the
 * receiver. Download then streams from an optional start offset.
 */
using ChatApp.Server.Data;
using ChatApp.Server.Hubs;
using ChatApp.Server.Services;
using ChatApp.Shared;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Endpoints;

public static class MessageEndpoints
{
    public static void MapMessages(this WebApplication app)
    {
        // Every route registered on this group shares the "/api" prefix and the "user"
        // authorization policy.
        var group = app.MapGroup("/api").RequireAuthorization("user");

        group.MapGet("/conversations", async (HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            var me = ctx.User.UserId();
            var viewer = await ViewerContext.LoadAsync(db, me);

            // This query is deferred and reused twice, once for peer ids and once for each peer's
            // last message. Because && binds tighter than ||, it reads as (sent by me and not
            // hidden for me) or (received by me and not hidden for me). Messages deleted for
            // everyone are not excluded.
            var mine = db.Messages
                .Where(m => m.SenderId == me && !m.DeletedForSender ||
                            m.ReceiverId == me && !m.DeletedForReceiver);

            // The peer is whichever side of the message is not the caller, and Distinct yields one
            // entry per conversation.
            var peerIds = await mine
                .Select(m => m.SenderId == me ? m.ReceiverId : m.SenderId)
                .Distinct()
                .ToListAsync();

            var peers = await db.Users.Where(u => peerIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id);

            // Unread counts are grouped by sender and cover only messages to me that have no
            // ReadUtc and are not hidden or deleted for all. Peers with no entry get 0 through
            // GetValueOrDefault below.
            var unread = await db.Messages
                .Where(m => m.ReceiverId == me && m.ReadUtc == null && !m.DeletedForReceiver && !m.DeletedForAll)
                .GroupBy(m => m.SenderId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count);

            var list = new List<ConversationDto>();
            foreach (var peerId in peerIds)
            {
                // A peer id with no matching user row is skipped, so it produces no conversation.
                if (!peers.TryGetValue(peerId, out var peer))
                    continue;

                // This runs one query per peer. It picks the newest message in the caller's
                // visible set where the peer is on either side.
                var last = await mine.Include(m => m.File)
                    .Where(m => m.SenderId == peerId || m.ReceiverId == peerId)
                    .OrderByDescending(m => m.SentUtc)
                    .FirstOrDefaultAsync();

                list.Add(new ConversationDto(
                    viewer.ToDto(peer, tracker),
                    last is null ? null : last.ToDto(hideRead: last.SenderId == me && !peer.SendReadReceipts),
                    unread.GetValueOrDefault(peerId)));
            }

            // Conversations are sorted by the time of their last message, newest first.
            return Results.Ok(list.OrderByDescending(c => c.LastMessage?.SentUtc));
        });

        // Returns one page of history with the peer. It takes up to `take` messages older than
        // `before`, ordered oldest to newest.
        group.MapGet("/messages/{peerId:guid}", async (Guid peerId, DateTime? before, int? take, HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            // Read status of my messages is hidden when the peer doesn't share read receipts
            var peer = await db.Users.FindAsync(peerId);
            // If the peer does not exist, read status is not hidden.
            var hideRead = peer is not null && !peer.SendReadReceipts;
            // Example: no take gives 50, take=0 gives 1, and take=500 gives 200.
            var limit = Math.Clamp(take ?? 50, 1, 200);
            IQueryable<Message> q = db.Messages.Include(m => m.File)
                .Where(m =>
                    (m.SenderId == me && m.ReceiverId == peerId && !m.DeletedForSender) ||
                    (m.SenderId == peerId && m.ReceiverId == me && !m.DeletedForReceiver));
            if (before is not null)
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time before
                // converting it.
                var beforeUtc = before.Value.ToUniversalTime();
                q = q.Where(m => m.SentUtc < beforeUtc);
            }
            // The newest `limit` rows are fetched and then reversed, so the page is chronological.
            // Its first element holds the oldest SentUtc, which can serve as the next `before`.
            var messages = await q.OrderByDescending(m => m.SentUtc).Take(limit).ToListAsync();
            messages.Reverse();
            return Results.Ok(messages.Select(m => m.ToDto(hideRead: m.SenderId == me && hideRead)));
        });

        // Lists messages addressed to me that have no DeliveredUtc yet, oldest first, capped at
        // 2000. Nothing is marked delivered here.
        group.MapGet("/messages/undelivered", async (HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            var list = await db.Messages.Include(m => m.File)
                .Where(m => m.ReceiverId == me && m.DeliveredUtc == null && !m.DeletedForReceiver)
                .OrderBy(m => m.SentUtc).Take(2000).ToListAsync();
            return Results.Ok(list.Select(m => m.ToDto()));
        });

        group.MapGet("/messages/search", async (string q, Guid? peerId, HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            // A missing or whitespace query becomes empty. Anything shorter than 2 characters
            // after trimming returns an empty result.
            q = q?.Trim() ?? "";
            if (q.Length < 2) return Results.Ok(Array.Empty<MessageSearchResult>());
            // % and _ are removed so the input cannot act as LIKE wildcards. Example: "50%_off"
            // becomes the pattern "%50off%".
            var like = "%" + q.Replace("%", "").Replace("_", "") + "%";

            // A hit must be visible to me on my side and not deleted for all, and must match
            // either the text or an attached file's name.
            IQueryable<Message> query = db.Messages.Include(m => m.File)
                .Where(m => !m.DeletedForAll
                    && ((m.SenderId == me && !m.DeletedForSender) || (m.ReceiverId == me && !m.DeletedForReceiver))
                    && (EF.Functions.Like(m.Text!, like) || (m.File != null && EF.Functions.Like(m.File.FileName, like))));

            if (peerId is not null)
                query = query.Where(m => m.SenderId == peerId || m.ReceiverId == peerId);

            // At most the 100 newest matches are returned.
            var found = await query.OrderByDescending(m => m.SentUtc).Take(100).ToListAsync();

            var ids = found.Select(m => m.SenderId == me ? m.ReceiverId : m.SenderId).Distinct().ToList();
            // Display names are loaded in one query for all peers in the results. A missing user
            // shows as "Unknown".
            var names = await db.Users.Where(u => ids.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName);

            return Results.Ok(found.Select(m =>
            {
                var peer = m.SenderId == me ? m.ReceiverId : m.SenderId;
                return new MessageSearchResult(m.ToDto(), peer, names.GetValueOrDefault(peer, "Unknown"));
            }));
        });

        group.MapDelete("/messages/{id:guid}", async (Guid id, bool? forAll, HttpContext ctx, ChatDbContext db,
            SettingsService settings, IHubContext<ChatHub> hub) =>
        {
            var me = ctx.User.UserId();
            // The message is found only if the caller is its sender or receiver; otherwise the
            // result is 404.
            var m = await db.Messages.FirstOrDefaultAsync(x => x.Id == id && (x.SenderId == me || x.ReceiverId == me));
            if (m is null) return Results.NotFound();

            if (forAll == true)
            {
                // Example: with DeleteForAllMinutes = 15, a message sent 16 minutes ago is
                // refused.
                if (m.SenderId != me) return AuthEndpoints.Err("Only the sender can delete a message for everyone.");
                var minutes = settings.Current.DeleteForAllMinutes;
                if (DateTime.UtcNow - m.SentUtc > TimeSpan.FromMinutes(minutes))
                    return AuthEndpoints.Err($"Messages can be deleted for everyone only within {minutes} minutes of sending.");
                // The text is cleared, but the linked file record is not touched.
                m.DeletedForAll = true;
                m.Text = null;
                // The change is saved before the hub notification, so clients that react by
                // refetching see the deleted state.
                await db.SaveChangesAsync();
                // Both participants are notified
                await hub.Clients.Users(m.SenderId.ToString(), m.ReceiverId.ToString())
                    .SendAsync("MessageDeleted", m.Id);
            }
            else
            {
                // Without forAll the message is hidden only on the caller's side. When sender and
                // receiver are the same user, only DeletedForSender is set.
                if (m.SenderId == me) m.DeletedForSender = true; else m.DeletedForReceiver = true;
                await db.SaveChangesAsync();
            }
            return Results.Ok();
        });

        // What the server allows the client to do — the client doesn't hardcode limits
        group.MapGet("/limits", (SettingsService s) => s.ClientLimits);
    }

    public static void MapFiles(this WebApplication app)
    {
        var group = app.MapGroup("/api/files").RequireAuthorization("user");

        // Validates the request and opens or resumes an upload keyed by sender and
        // ClientMessageId.
        group.MapPost("/init", async (FileInitRequest r, HttpContext ctx, ChatDbContext db, SettingsService settings, FileStorage storage) =>
        {
            var me = ctx.User.UserId();
            // GetFileName drops directory parts, for example "../a/b.txt" becomes "b.txt". The
            // result must be 1–255 characters.
            var name = Path.GetFileName(r.FileName ?? "").Trim();
            if (name.Length is 0 or > 255) return AuthEndpoints.Err("File name is not valid.");
            if (r.Size <= 0) return AuthEndpoints.Err("The file is empty.");
            if (r.Size > settings.MaxFileSizeBytes)
                return AuthEndpoints.Err($"The file is too large. The limit is {settings.MaxFileSizeBytes / 1024 / 1024:N0} MB.");
            // GetExtension returns the extension with its leading dot, lowercased here. Example:
            // "x.EXE" is checked as ".exe".
            if (settings.BlockedExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()))
                return AuthEndpoints.Err($"Files of type {Path.GetExtension(name)} are not allowed.");
            // Only the length is checked: 64 characters, the hex length of a SHA-256 digest.
            if (r.Sha256 is not { Length: 64 }) return AuthEndpoints.Err("Checksum is missing.");
            // A non-null reason means the caller may not message this receiver.
            if (await Rules.CannotMessageReason(db, me, r.ReceiverId) is { } reason)
                return AuthEndpoints.Err(reason);

            // Resume: if an upload with the same messageID already exists, return the existing one
            var existing = await db.Files.FirstOrDefaultAsync(f => f.SenderId == me && f.ClientMessageId == r.ClientMessageId);
            // For an upload still in progress, the response returns its current NextChunk so the
            // client continues from there. Any other status for the same ClientMessageId is
            // rejected with 409.
            if (existing is { Status: FileStatus.Uploading })
                return Results.Ok(new FileInitResponse(existing.Id, existing.ChunkSize, existing.NextChunk, existing.TotalChunks));
            if (existing is not null) return AuthEndpoints.Err("This file was already sent.", 409);

            // The stored hash is uppercased, and each file gets a fresh random 16-byte IV.
            var file = new StoredFile
            {
                Id = Guid.NewGuid(),
                SenderId = me,
                ReceiverId = r.ReceiverId,
                ClientMessageId = r.ClientMessageId,
                FileName = name,
                Size = r.Size,
                Sha256 = r.Sha256.ToUpperInvariant(),
                ChunkSize = Limits.ChunkSize,
                Iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16),
                CreatedUtc = DateTime.UtcNow,
                Status = FileStatus.Uploading,
            };
            // Storage is prepared before the row is persisted.
            storage.Create(file);
            db.Files.Add(file);
            await db.SaveChangesAsync();
            return Results.Ok(new FileInitResponse(file.Id, file.ChunkSize, 0, file.TotalChunks));
        });

        group.MapPut("/{id:guid}/chunks/{index:int}", async (Guid id, int index, HttpContext ctx, ChatDbContext db, FileStorage storage) =>
        {
            var me = ctx.User.UserId();
            var f = await db.Files.FirstOrDefaultAsync(x => x.Id == id && x.SenderId == me);
            if (f is null) return Results.NotFound();
            if (f.Status != FileStatus.Uploading) return AuthEndpoints.Err("This upload is closed.", 409);
            // Resending an earlier chunk is allowed and overwrites it, but skipping past NextChunk
            // returns 409.
            if (index < 0 || index >= f.TotalChunks) return AuthEndpoints.Err("Chunk index out of range.");
            if (index > f.NextChunk) return AuthEndpoints.Err($"Expected chunk {f.NextChunk}.", 409);

            // Every chunk is ChunkSize except the last. Example: Size 10 and ChunkSize 4 give
            // chunks of 4, 4 and min(4, 10−8) = 2. The long cast keeps index × ChunkSize from
            // overflowing int.
            var expected = (int)Math.Min(f.ChunkSize, f.Size - (long)index * f.ChunkSize);
            var buffer = new byte[expected];
            // With throwOnEndOfStream false, a short body returns fewer bytes instead of throwing.
            // Bytes beyond the expected length are left unread.
            var read = await ctx.Request.Body.ReadAtLeastAsync(buffer, expected, throwOnEndOfStream: false);
            if (read != expected) return AuthEndpoints.Err($"Chunk size mismatch: expected {expected} bytes, got {read}.");

            await storage.WriteChunkAsync(f, index, buffer);
            // Only the next expected chunk advances the counter, so resending an earlier chunk
            // leaves progress unchanged.
            if (index == f.NextChunk)
            {
                f.NextChunk++;
                await db.SaveChangesAsync();
            }
            return Results.Ok(new FileStatusResponse(f.Id, f.NextChunk, f.TotalChunks, false));
        });

        group.MapGet("/{id:guid}/status", async (Guid id, HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            var f = await db.Files.FirstOrDefaultAsync(x => x.Id == id && x.SenderId == me);
            // The final flag is true only once complete has verified the file.
            return f is null ? Results.NotFound()
                : Results.Ok(new FileStatusResponse(f.Id, f.NextChunk, f.TotalChunks, f.Status == FileStatus.Ready));
        });

        // Repeating the call after success skips verification, finds the existing message and
        // returns it without notifying again.
        group.MapPost("/{id:guid}/complete", async (Guid id, HttpContext ctx, ChatDbContext db, FileStorage storage, IHubContext<ChatHub> hub) =>
        {
            var me = ctx.User.UserId();
            var f = await db.Files.FirstOrDefaultAsync(x => x.Id == id && x.SenderId == me);
            if (f is null) return Results.NotFound();

            if (f.Status == FileStatus.Uploading)
            {
                if (f.NextChunk < f.TotalChunks)
                    return AuthEndpoints.Err($"Upload is not finished ({f.NextChunk}/{f.TotalChunks}).", 409);

                // Integrity check: compare the hash of the data on disk with what the client reported
                var actual = await storage.ComputeSha256Async(f, ctx.RequestAborted);
                // The comparison ignores case because the stored hash was uppercased.
                if (!actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The data was damaged in transit: rewind to the start so the client resends it.
                    // The server can't refetch from the original device — it sent it over this connection.
                    f.NextChunk = 0;
                    await db.SaveChangesAsync();
                    return AuthEndpoints.Err("CHECKSUM_MISMATCH: The file was damaged in transit and will be sent again.", 409);
                }
                // These changes are saved together with the message below.
                f.Status = FileStatus.Ready;
                f.CompletedUtc = DateTime.UtcNow;
            }
            else if (f.Status != FileStatus.Ready)
                return AuthEndpoints.Err("File no longer available.", 410);

            // The message id is the client-chosen ClientMessageId. An existing message by this
            // sender that already links this file is reused.
            var msg = await db.Messages.Include(m => m.File)
                .FirstOrDefaultAsync(m => m.Id == f.ClientMessageId && m.SenderId == me && m.FileId == f.Id);
            // The id is taken by some other message, so a new one cannot be created with it.
            if (msg is null && await db.Messages.AnyAsync(m => m.Id == f.ClientMessageId))
                return AuthEndpoints.Err("This message ID is already in use.", 409);
            if (msg is null)
            {
                // A file message has no text, and its SentUtc is the completion time, not the init
                // time.
                msg = new Message
                {
                    Id = f.ClientMessageId,
                    SenderId = me,
                    ReceiverId = f.ReceiverId,
                    FileId = f.Id,
                    File = f,
                    SentUtc = DateTime.UtcNow,
                };
                db.Messages.Add(msg);
                await db.SaveChangesAsync();
                // The receiver is notified only when the message is first created.
                await hub.Clients.User(f.ReceiverId.ToString()).SendAsync("MessageReceived", msg.ToDto());
            }
            else
            {
                // This persists any status change made above when the message already existed.
                await db.SaveChangesAsync();
            }
            return Results.Ok(msg.ToDto());
        });

        group.MapDelete("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db, FileStorage storage) =>
        {
            var me = ctx.User.UserId();
            // Only the sender's own in-progress upload can be cancelled; the row is marked Deleted
            // before its storage is removed.
            var f = await db.Files.FirstOrDefaultAsync(x => x.Id == id && x.SenderId == me && x.Status == FileStatus.Uploading);
            if (f is null) return Results.NotFound();
            f.Status = FileStatus.Deleted;
            await db.SaveChangesAsync();
            storage.Delete(f.Id);
            return Results.Ok();
        });

        group.MapGet("/{id:guid}/download", async (Guid id, HttpContext ctx, ChatDbContext db, FileStorage storage) =>
        {
            var me = ctx.User.UserId();
            // Either participant may download, but only once the file is Ready; otherwise the
            // response is 410.
            var f = await db.Files.FirstOrDefaultAsync(x => x.Id == id && (x.SenderId == me || x.ReceiverId == me));
            if (f is null) return Results.NotFound();
            if (f.Status != FileStatus.Ready) return AuthEndpoints.Err("File no longer available.", 410);

            long offset = 0;
            var range = ctx.Request.Headers.Range.ToString();
            // Only the start of the first range is used, and the data always runs to the end of
            // the file. Example: "bytes=100-199" gives offset 100. A suffix form such as
            // "bytes=-500" fails to parse and yields the full file with 200.
            if (range.StartsWith("bytes=") && long.TryParse(range[6..].Split('-')[0], out var o))
                offset = o;
            if (offset < 0 || offset > f.Size) return Results.StatusCode(416);

            var resp = ctx.Response;
            resp.ContentType = "application/octet-stream";
            resp.Headers.AcceptRanges = "bytes";
            // This header lets the client check the whole-file hash after downloading.
            resp.Headers["X-File-Sha256"] = f.Sha256;

            // Example: Size 1000 and offset 400 give ContentLength 600 and Content-Range "bytes
            // 400-999/1000".
            resp.ContentLength = f.Size - offset;
            if (offset > 0)
            {
                resp.StatusCode = StatusCodes.Status206PartialContent;
                resp.Headers.ContentRange = $"bytes {offset}-{f.Size - 1}/{f.Size}";
            }

            // Parts are written straight to the response as storage yields them, so Results.Empty
            // adds nothing further.
            await foreach (var part in storage.ReadAsync(f, offset, ctx.RequestAborted))
                await resp.Body.WriteAsync(part, ctx.RequestAborted);
            return Results.Empty;
        });

        group.MapGet("/history", async (HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            // Up to 500 of my newest files are listed, excluding uploads in progress and cancelled
            // ones.
            var files = await db.Files.Where(f => (f.SenderId == me || f.ReceiverId == me)
                    && f.Status != FileStatus.Uploading && f.Status != FileStatus.Deleted)
                .OrderByDescending(f => f.CreatedUtc).Take(500).ToListAsync();
            var ids = files.Select(f => f.SenderId == me ? f.ReceiverId : f.SenderId).Distinct().ToList();
            var names = await db.Users.Where(u => ids.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName);
            return Results.Ok(files.Select(f =>
            {
                var peer = f.SenderId == me ? f.ReceiverId : f.SenderId;
                // SpecifyKind marks the stored time as UTC so it serializes as UTC. The last flag
                // tells whether the file can still be downloaded.
                return new FileHistoryItem(f.Id, f.FileName, f.Size, f.SenderId == me, peer,
                    names.GetValueOrDefault(peer, "Unknown"),
                    DateTime.SpecifyKind(f.CreatedUtc, DateTimeKind.Utc), f.Status.ToString(),
                    f.Status == FileStatus.Ready);
            }));
        });
    }
}
