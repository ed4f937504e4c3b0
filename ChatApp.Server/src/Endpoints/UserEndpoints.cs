/*
 * Registers the HTTP endpoints for the caller's own account, for looking up other users, and for
 * contacts and blocks. Every route sits in a group that requires the "user" authorization policy.
 * Each handler takes the caller's id from the claims through UserId() and reads or writes rows
 * through ChatDbContext. Changes that other users can see are pushed through PresenceNotifier or
 * the ChatHub context. Views of other users are built per caller through ViewerContext.LoadAsync
 * and ToDto together with the PresenceTracker.
 */
using ChatApp.Server.Data;
using ChatApp.Server.Hubs;
using ChatApp.Server.Services;
using ChatApp.Shared;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Endpoints;

public static class UserEndpoints
{
    /// <summary>
    /// An extension method on WebApplication; each MapGroup call adds a route prefix that the
    /// handlers below attach to.
    /// </summary>
    public static void MapUsers(this WebApplication app)
    {
        // The signed-in user's own account: profile, privacy, password, avatar, deletion.
        var me = app.MapGroup("/api/me").RequireAuthorization("user");

        // Returns 401 rather than 404 when the id in the token has no user row.
        me.MapGet("/", async (HttpContext ctx, ChatDbContext db) =>
            await db.Users.FindAsync(ctx.User.UserId()) is { } u
                ? Results.Ok(u.ToMe()) : Results.Unauthorized());

        // Display name + status line.
        me.MapPut("/profile", async (UpdateProfileRequest r, HttpContext ctx,
                                     ChatDbContext db, PresenceNotifier notifier) =>
        {
            // The name is trimmed before it is measured, so "  Ann  " is stored as "Ann" with
            // length 3; a missing or all-space name becomes "" and fails the 1-64 check.
            string display = r.DisplayName?.Trim() ?? "";
            // A whitespace-only status is stored as null, which clears the status line.
            string? status = string.IsNullOrWhiteSpace(r.StatusLine) ? null : r.StatusLine.Trim();
            if (display.Length is < 1 or > 64)
                return AuthEndpoints.Err("Display name must be 1-64 characters.");
            // When status is null the lifted comparison is false, so an empty status always
            // passes.
            if (status?.Length > 140)
                return AuthEndpoints.Err("Status line can be at most 140 characters.");

            var u = await db.Users.FindAsync(ctx.User.UserId());
            u!.DisplayName = display;
            u.StatusLine = status;
            await db.SaveChangesAsync();
            // The notification is sent after SaveChangesAsync, so it goes out only once the new
            // name and status are stored.
            await notifier.ProfileChangedAsync(u);
            return Results.Ok(u.ToMe());
        });

        // Privacy toggles, then re-announce presence.
        me.MapPut("/privacy", async (PrivacyRequest r, HttpContext ctx,
                                     ChatDbContext db, PresenceNotifier notifier) =>
        {
            var u = await db.Users.FindAsync(ctx.User.UserId());
            u!.HideStatus = r.HideStatus;
            u.HideLastSeen = r.HideLastSeen;
            u.SendReadReceipts = r.SendReadReceipts;
            await db.SaveChangesAsync();
            // The privacy flags change what others see of this user, so presence is broadcast
            // again after the save.
            await notifier.BroadcastAsync(u.Id);
            return Results.Ok(u.ToMe());
        });

        me.MapPost("/password", async (ChangePasswordRequest r, HttpContext ctx, ChatDbContext db) =>
        {
            var u = await db.Users.FindAsync(ctx.User.UserId());
            // A missing current password is checked as "", and a wrong one stops the request
            // before the new password is looked at.
            if (!PasswordHasher.Verify(r.CurrentPassword ?? "", u!.PasswordHash))
                return AuthEndpoints.Err("Current password is wrong.");
            // Validate returns null for an acceptable password; otherwise its message is sent back
            // to the client unchanged.
            string? err = PasswordHasher.Validate(r.NewPassword ?? "");
            if (err is not null) return AuthEndpoints.Err(err);
            u.PasswordHash = PasswordHasher.Hash(r.NewPassword!);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // Multipart upload, capped at 1 MB.
        me.MapPost("/avatar", async (IFormFile file, HttpContext ctx,
                                     ChatDbContext db, PresenceNotifier notifier) =>
        {
            // The limit is 1,048,576 bytes inclusive; an empty upload is rejected as well.
            if (file.Length is > 1024 * 1024 or 0)
                return AuthEndpoints.Err("Choose an image up to 1 MB.");
            string type = file.ContentType;
            // Both this check and the stored ContentType come from the part's declared content
            // type.
            if (type is not ("image/png" or "image/jpeg" or "image/gif" or "image/bmp"))
                return AuthEndpoints.Err("Use a PNG, JPG, GIF or BMP image.");

            var id = ctx.User.UserId();
            // The whole upload is buffered in memory, and the size check above bounds how large
            // the buffer can get.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);

            var avatar = await db.Avatars.FindAsync(id);
            // Avatar rows are keyed by user id, so a second upload overwrites the existing row
            // instead of adding a new one.
            if (avatar is null) db.Avatars.Add(avatar = new UserAvatar { UserId = id });
            avatar.Data = ms.ToArray();
            avatar.ContentType = file.ContentType;

            var u = await db.Users.FindAsync(id);
            // HasAvatar on the user row mirrors whether an avatar row exists; both are written by
            // the same SaveChangesAsync.
            u!.HasAvatar = true;
            await db.SaveChangesAsync();
            await notifier.ProfileChangedAsync(u);
            return Results.Ok(u.ToMe());
        }).DisableAntiforgery();

        me.MapDelete("/avatar", async (HttpContext ctx, ChatDbContext db, PresenceNotifier notifier) =>
        {
            var id = ctx.User.UserId();
            // ExecuteDeleteAsync runs at once, separately from the SaveChangesAsync below; when no
            // row exists nothing is deleted and the call still succeeds.
            await db.Avatars.Where(a => a.UserId == id).ExecuteDeleteAsync();
            var u = await db.Users.FindAsync(id);
            u!.HasAvatar = false;
            await db.SaveChangesAsync();
            await notifier.ProfileChangedAsync(u);
            return Results.Ok(u.ToMe());
        });

        // Log every session out and delete the account. Password is required, so a token
        // alone is not enough to delete the account.
        me.MapPost("/delete", async (DeleteAccountRequest r, HttpContext ctx, ChatDbContext db,
                                     FileStorage storage, PresenceTracker tracker, PresenceNotifier notifier) =>
        {
            var u = (await db.Users.FindAsync(ctx.User.UserId()))!;
            if (!PasswordHasher.Verify(r.Password ?? "", u.PasswordHash))
                return AuthEndpoints.Err("Password is wrong.");

            tracker.ForceDisconnect(u.Id);          // drop the caller's live connections before their rows go
            // Deleting the account's rows and stored files is left to AccountDeletion, which is
            // given both the context and the storage.
            await AccountDeletion.DeleteAsync(db, storage, u.Id);
            return Results.Ok();
        });

        // ------------------------------------------------------------------ /api/users
        var u = app.MapGroup("/api/users").RequireAuthorization("user");

        // Search by username, display name, or exact phone/email.
        u.MapGet("/search", async (string q, HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            var viewer = await ViewerContext.LoadAsync(db, ctx.User.UserId());
            q = q?.Trim() ?? "";
            // LIKE wildcards are stripped, so "%%a" becomes "a" and returns an empty list under
            // the length check below.
            string term = q.Replace("%", "").Replace("_", "");
            // Terms shorter than two characters return an empty list rather than scanning every
            // user.
            if (term.Length < 2) return Results.Ok(Array.Empty<UserDto>());

            // Wrapping the term gives a substring match, e.g. "ann" becomes "%ann%" and matches
            // "Joanna".
            string like = "%" + term + "%";
            // Email and phone are compared exactly against the untrimmed-of-wildcards query:
            // lowercased for email, and with spaces and hyphens removed for phone, so "555 12-34"
            // becomes "5551234".
            string lower = q.ToLowerInvariant();
            string phone = q.Replace(" ", "").Replace("-", "");

            // Excludes the caller, rows with IsBlocked set and unverified users, then takes the
            // first 50 by display name.
            var users = await db.Users
                .Where(u => u.Id != viewer.ViewerId && !u.IsBlocked && u.IsVerified &&
                            (EF.Functions.Like(u.UserName, like) || EF.Functions.Like(u.DisplayName, like)
                             || u.Email == lower || u.Phone == phone))
                .OrderBy(u => u.DisplayName).Take(50).ToListAsync();

            // Users who blocked the caller are filtered in memory after Take(50), so fewer than 50
            // results can come back.
            return Results.Ok(users.Where(u => !viewer.BlockedMe.Contains(u.Id)).Select(u => viewer.ToDto(u, tracker)));
        });

        // Who is online right now (for the "online contacts" filter).
        u.MapGet("/online", async (HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            var viewer = await ViewerContext.LoadAsync(db, ctx.User.UserId());
            // The set of online ids comes from the in-memory tracker rather than the database; the
            // caller and users who blocked the caller are removed before the query.
            var ids = tracker.OnlineUsers.Where(id => id != viewer.ViewerId && !viewer.BlockedMe.Contains(id)).ToList();
            // Users who hide their status are dropped here, so they never appear in the online
            // list.
            var users = await db.Users
                .Where(u => ids.Contains(u.Id) && !u.HideStatus && !u.IsBlocked)
                .OrderBy(u => u.DisplayName).Take(500).ToListAsync();
            return Results.Ok(users.Select(u => viewer.ToDto(u, tracker)));
        });

        u.MapGet("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            var viewer = await ViewerContext.LoadAsync(db, ctx.User.UserId());
            // This lookup applies neither the IsBlocked nor the verification filter; only ToDto
            // shapes the result for the caller.
            var user = await db.Users.FindAsync(id);
            return user is null ? Results.NotFound() : Results.Ok(viewer.ToDto(user, tracker));
        });

        // Raw avatar image.
        u.MapGet("/{id:guid}/avatar", async (Guid id, ChatDbContext db) =>
        {
            // Avatar rows are keyed by user id, and the stored bytes are returned with their
            // stored content type.
            var a = await db.Avatars.FindAsync(id);
            return a is null ? Results.NotFound() : Results.File(a.Data, a.ContentType);
        });

        // ------------------------------------------------------------------ /api/contacts
        var c = app.MapGroup("/api/contacts").RequireAuthorization("user");

        c.MapGet("/", async (HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            var viewer = await ViewerContext.LoadAsync(db, ctx.User.UserId());
            // The contact ids are held in ViewerContext; the Contains below is translated into a
            // single query over them.
            var ids = viewer.Contacts.ToList();
            var users = await db.Users.Where(u => ids.Contains(u.Id)).OrderBy(u => u.DisplayName).ToListAsync();
            return Results.Ok(users.Select(u => viewer.ToDto(u, tracker)));
        });

        c.MapPost("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            // Adding yourself and adding an unknown id both give the same 404.
            if (id == me || !await db.Users.AnyAsync(u => u.Id == id)) return AuthEndpoints.Err("User not found.", 404);
            // Adding a contact twice creates no second row and still returns 200.
            if (!await db.Contacts.AnyAsync(x => x.OwnerId == me && x.ContactUserId == id))
            {
                db.Contacts.Add(new Contact { OwnerId = me, ContactUserId = id, CreatedUtc = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            return Results.Ok();
        });

        c.MapDelete("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db) =>
        {
            var me = ctx.User.UserId();
            // Removing a contact that does not exist deletes nothing and still returns 200.
            await db.Contacts.Where(x => x.OwnerId == me && x.ContactUserId == id).ExecuteDeleteAsync();
            return Results.Ok();
        });

        // ------------------------------------------------------------------ /api/blocks
        var b = app.MapGroup("/api/blocks").RequireAuthorization("user");

        b.MapPost("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db, IHubContext<ChatHub> hub) =>
        {
            var me = ctx.User.UserId();
            // Blocking follows the same rules as adding a contact: self or an unknown id gives
            // 404, and a repeated block creates no new row.
            if (id == me || !await db.Users.AnyAsync(u => u.Id == id)) return AuthEndpoints.Err("User not found.", 404);
            if (!await db.Blocks.AnyAsync(x => x.BlockerId == me && x.BlockedId == id))
            {
                db.Blocks.Add(new Block { BlockerId = me, BlockedId = id, CreatedUtc = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            // Block hides status both ways: the blocked user now sees me offline.
            await hub.Clients.User(id.ToString())
                .SendAsync("Presence", new PresenceDto(me, Presence.Offline, null));
            return Results.Ok();
        });

        b.MapDelete("/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db,
                                         IHubContext<ChatHub> hub, PresenceTracker tracker) =>
        {
            var me = ctx.User.UserId();
            // The ViewerContext is loaded for the unblocked user, not the caller, so PresenceOf
            // works out how the caller now looks from that user's side.
            await db.Blocks.Where(x => x.BlockerId == me && x.BlockedId == id).ExecuteDeleteAsync();
            var viewer = await ViewerContext.LoadAsync(db, id);
            var self = (await db.Users.FindAsync(me))!;
            // The refreshed presence goes only to the unblocked user's connections and replaces
            // the Offline they were sent when the block was made.
            await hub.Clients.User(id.ToString())
                .SendAsync("Presence", viewer.PresenceOf(self, tracker));
            return Results.Ok();
        });
    }
}
