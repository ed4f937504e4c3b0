/*
 * Registers the administrator HTTP API: a rate-limited login that returns an admin token, then a
 * group behind the "admin" authorization policy for password change, dashboard statistics, user
 * search and moderation, settings and the audit log. Every endpoint that changes state first saves
 * that change, then calls Audit, which adds an entry and saves again in a separate
 * SaveChangesAsync call. Block and delete push a ForceLogout hub message to the user before the
 * presence tracker drops their live connections.
 */
using System.Security.Claims;
using System.Linq.Expressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using ChatApp.Server.Data;
using ChatApp.Server.Hubs;
using ChatApp.Server.Services;
using ChatApp.Shared;

namespace ChatApp.Server.Endpoints;

public static class AdminEndpoints
{
    public static void MapAdmin(this WebApplication app)
    {
        app.MapPost("/api/admin/login", async (AdminLoginRequest r, ChatDbContext db, TokenService tokens) =>
        {
            // A null user name becomes empty and is trimmed. An unknown name and a wrong password
            // return the same 401 message, so a caller cannot tell which one failed.
            var admin = await db.Admins.FirstOrDefaultAsync(a => a.UserName == (r.UserName ?? "").Trim());
            if (admin is null || !PasswordHasher.Verify(r.Password ?? "", admin.PasswordHash))
                return AuthEndpoints.Err("Wrong user name or password.", 401);
            // The login is audited before the token is created, so a successful login always
            // leaves an audit row.
            await Audit(db, admin.UserName, "Login", null);
            var (token, exp) = tokens.CreateAdminToken(admin);
            return Results.Ok(new { token, expiresUtc = exp });
        }).RequireRateLimiting("auth");

        var g = app.MapGroup("/api/admin").RequireAuthorization("admin");

        g.MapPost("/password", async (ChangePasswordRequest r, HttpContext ctx, ChatDbContext db) =>
        {
            // FirstAsync throws if no admin row matches the caller's claim name, unlike the null
            // check at login.
            var admin = await db.Admins.FirstAsync(a => a.UserName == ctx.User.Name());
            if (!PasswordHasher.Verify(r.CurrentPassword ?? "", admin.PasswordHash)) return AuthEndpoints.Err("Current password is wrong.", 400);
            // Validate returns null for an acceptable password and otherwise the message that is
            // sent back with the 400.
            var weak = PasswordHasher.Validate(r.NewPassword ?? "");
            if (weak is not null) return AuthEndpoints.Err(weak, 400);
            admin.PasswordHash = PasswordHasher.Hash(r.NewPassword!);
            await db.SaveChangesAsync();
            await Audit(db, admin.UserName, "Changed admin password", null);
            return Results.Ok();
        });

        g.MapGet("/dashboard", async (ChatDbContext db, PresenceTracker tracker) =>
        {
            var today = DateTime.UtcNow.Date;
            var series = new List<DayCount>();
            // Builds seven days, oldest first: with today the 10th, i runs 6 to 0 and gives the
            // 4th through the 10th, each a half-open range from midnight to the next midnight UTC.
            // Each day costs two count queries.
            for (int i = 6; i >= 0; i--)
            {
                var from = today.AddDays(-i);
                var to = from.AddDays(1);
                series.Add(new DayCount(from.ToString("yyyy-MM-dd"),
                    await db.Messages.CountAsync(m => m.SentUtc >= from && m.SentUtc < to && m.FileId == null),
                    await db.Files.CountAsync(f => f.CreatedUtc >= from && f.CreatedUtc < to && f.Status != FileStatus.Deleted)));
            }
            // Uploading files count toward storage along with Ready ones. Summing as long? lets an
            // empty set give null, which becomes 0.
            var filesQ = db.Files.Where(f => f.Status == FileStatus.Ready || f.Status == FileStatus.Uploading);
            return new AdminDashboard(await db.Users.CountAsync(), tracker.OnlineCount,
                await filesQ.SumAsync(f => (long?)f.Size) ?? 0, await filesQ.CountAsync(), series.ToArray());
        });

        g.MapGet("/users", async (string? q, ChatDbContext db, PresenceTracker tracker) =>
        {
            IQueryable<User> qry = db.Users.AsQueryable();
            if (!string.IsNullOrWhiteSpace(q))
            {
                // A search of "ann" becomes "%ann%" and matches it anywhere in user name, display
                // name, email or phone. Results are capped at the 500 newest users.
                var like = $"%{q.Trim()}%";
                qry = qry.Where(u => EF.Functions.Like(u.UserName, like) || EF.Functions.Like(u.DisplayName, like)
                                   || EF.Functions.Like(u.Email, like) || EF.Functions.Like(u.Phone, like));
            }
            var list = await qry.OrderByDescending(u => u.CreatedUtc).Take(500).ToListAsync();
            // SpecifyKind labels the stored creation time as UTC without shifting its value.
            // Online state comes from the in-memory tracker, not the database.
            return list.Select(u => new AdminUserRow(u.Id, u.UserName, u.DisplayName, u.Email, u.Phone,
                tracker.Get(u.Id), DateTime.SpecifyKind(u.CreatedUtc, DateTimeKind.Utc), Mapping.Utc(u.LastLoginUtc), u.IsBlocked, u.IsVerified));
        });

        g.MapPost("/users/{id:guid}/block", async (Guid id, HttpContext ctx, ChatDbContext db, PresenceTracker tracker, IHubContext<ChatHub> hub) =>
        {
            var u = await db.Users.FindAsync(id);
            if (u is null) return Results.NotFound();
            u.IsBlocked = true;
            // The block is saved together with the new SessionId before the user is notified and
            // disconnected.
            u.SessionId = Guid.NewGuid();
            await db.SaveChangesAsync();
            await hub.Clients.User(id.ToString()).SendAsync("ForceLogout", "Your account has been blocked by the administrator.");
            tracker.ForceDisconnect(id);
            await Audit(db, ctx.User.Name(), "Blocked user", u.UserName);
            return Results.Ok();
        });

        g.MapPost("/users/{id:guid}/unblock", async (Guid id, HttpContext ctx, ChatDbContext db) =>
        {
            var u = await db.Users.FindAsync(id);
            if (u is null) return Results.NotFound();
            // Unblocking also clears the failed-login count and the lockout time, not only the
            // block flag.
            u.IsBlocked = false; u.FailedLogins = 0; u.LockoutUntilUtc = null;
            await db.SaveChangesAsync();
            await Audit(db, ctx.User.Name(), "Unblocked user", u.UserName);
            return Results.Ok();
        });

        g.MapPost("/users/{id:guid}/verify", async (Guid id, HttpContext ctx, ChatDbContext db) =>
        {
            var u = await db.Users.FindAsync(id);
            if (u is null) return Results.NotFound();
            u.IsVerified = true;
            await db.SaveChangesAsync();
            await Audit(db, ctx.User.Name(), "Verified user", u.UserName);
            return Results.Ok();
        });

        g.MapDelete("/users/{id:guid}", async (Guid id, HttpContext ctx, ChatDbContext db, FileStorage storage, PresenceTracker tracker, IHubContext<ChatHub> hub) =>
        {
            var u = await db.Users.FindAsync(id);
            if (u is null) return Results.NotFound();
            // The user is notified and disconnected before AccountDeletion removes the account.
            // The user name is copied first so the audit entry can still name the deleted account.
            await hub.Clients.User(id.ToString()).SendAsync("ForceLogout", "Your account has been removed by the administrator.");
            tracker.ForceDisconnect(id);
            var name = u.UserName;
            await AccountDeletion.DeleteAsync(db, storage, id);
            await Audit(db, ctx.User.Name(), "Deleted user", name);
            return Results.Ok();
        });

        g.MapGet("/settings", (SettingsService s) => s.Current);

        g.MapPut("/settings", async (AdminSettings s, HttpContext ctx, SettingsService settings, ChatDbContext db) =>
        {
            var saved = await settings.SaveAsync(s);
            // The audit text uses the values returned by SaveAsync, not the raw request body.
            await Audit(db, ctx.User.Name(), "Changed settings",
                $"MaxFile={saved.MaxFileSizeMB}MB, Retention={saved.RetentionDays}d, MsgRetention={saved.MessageRetentionDays}d, " +
                $"Blocked=[{saved.BlockedExtensions}], MaxMsg={saved.MaxMessageLength}, DeleteForAll={saved.DeleteForAllMinutes}min");
            return Results.Ok(saved);
        });

        // Returns the 500 entries with the highest Id, newest first, with AtUtc labelled as UTC.
        g.MapGet("/audit", async (ChatDbContext db) =>
            (await db.Audit.OrderByDescending(a => a.Id).Take(500).ToListAsync())
            .Select(a => new AuditRow(a.Id, a.Admin, a.Action, a.Target, DateTime.SpecifyKind(a.AtUtc, DateTimeKind.Utc))));
    }

    /// <summary>
    /// Saving here also commits any other changes that the same context is still tracking.
    /// </summary>
    private static async Task Audit(ChatDbContext db, string admin, string action, string? target)
    {
        db.Audit.Add(new AuditEntry { Admin = admin, Action = action, Target = target, AtUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }
}
