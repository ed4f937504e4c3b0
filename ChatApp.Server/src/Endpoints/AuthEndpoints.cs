/*
 * Handles account sign-up, code verification, sign-in with lockout, password reset by one-time
 * code, and sign-out. Every route except logout shares the "auth" rate limit; logout is mapped
 * outside the group and needs a signed-in user. Users are found by a trimmed, upper-cased user
 * name, and on most routes also by a lower-cased email. Sign-in, reset and logout each store a
 * fresh SessionId; reset and logout also ask the presence tracker to cut live connections.
 */
using System.Text.RegularExpressions;
using ChatApp.Server.Data;
using ChatApp.Server.Hubs;
using ChatApp.Server.Services;
using ChatApp.Shared;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http.HttpResults;

namespace ChatApp.Server.Endpoints;

public static partial class AuthEndpoints
{
    /// <summary>
    /// The whole string must be 3 to 32 ASCII letters, digits, dots or underscores: "a.b" passes,
    /// while "ab" and "a b" fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.]{3,32}$")]
    private static partial Regex UserNameRx();

    /// <summary>
    /// Wraps the message in an ErrorResponse JSON body, with status 400 unless another is given.
    /// </summary>
    public static IResult Err(string message, int status = 400)
        => Results.Json(new ErrorResponse(message), statusCode: status);

    /// <summary>
    /// Builds the comparison key for user names, so "  alice " becomes "ALICE" and differently
    /// cased names collide.
    /// </summary>
    public static string Normalize(string userName) => userName.Trim().ToUpperInvariant();

    public static void MapAuth(this WebApplication app)
    {
        var group = app.MapGroup("/api/auth").RequireRateLimiting("auth");

        group.MapPost("/register", async (RegisterRequest r, ChatDbContext db, OtpService otp, IConfiguration config) =>
        {
            // Missing fields become empty strings or null, so the checks below reject them instead
            // of throwing.
            var userName = r.UserName?.Trim() ?? "";
            var display  = r.DisplayName?.Trim() ?? "";
            // Email is lower-cased here, matching the lower-cased comparison in FindByNameOrEmail.
            string? email = string.IsNullOrWhiteSpace(r.Email) ? null : r.Email.Trim().ToLowerInvariant();
            string? phone = string.IsNullOrWhiteSpace(r.Phone) ? null : InputRules.NormalizePhone(r.Phone);

            if (!UserNameRx().IsMatch(userName))
                return Err("User name must be 3-32 characters: letters, numbers, dot or underscore.");
            if (display.Length is < 1 or > 64) return Err("Display name must be 1-64 characters.");
            if (email == null && phone == null) return Err("Enter a mobile number or an email address.");

            if (email != null && InputRules.Email(email) is { } emailErr) return Err(emailErr);
            if (phone != null && InputRules.Phone(phone) is { } phoneErr) return Err(phoneErr);
            if (PasswordHasher.Validate(r.Password ?? "") is { } pwdErr) return Err(pwdErr);

            var norm = Normalize(userName);
            // Duplicates are checked in order of name, email, then phone, and the first hit
            // returns 409.
            if (await db.Users.AnyAsync(u => u.NormalizedUserName == norm))
                return Err("This user name is already taken.", 409);
            if (email != null && await db.Users.AnyAsync(u => u.Email == email))
                return Err("This email is already registered.", 409);
            if (phone != null && await db.Users.AnyAsync(u => u.Phone == phone))
                return Err("This mobile number is already registered.", 409);

            // Defaults to false, so without this setting new accounts are verified at once and no
            // code is sent.
            var requireVerification = config.GetValue<bool>("Auth:RequireVerification", false);

            var user = new User
            {
                Id = Guid.NewGuid(),
                UserName = userName,
                NormalizedUserName = norm,
                DisplayName = display,
                Email = email,
                Phone = phone,
                PasswordHash = PasswordHasher.Hash(r.Password),
                CreatedUtc = DateTime.UtcNow,
                IsVerified = !requireVerification,
                SessionId = Guid.NewGuid()
            };
            db.Users.Add(user);
            await db.SaveChangesAsync();

            // The user is saved before the code is sent, so if sending fails the unverified
            // account still exists and /resend-code can reach it.
            if (requireVerification)
            {
                await otp.SendAsync(user, "verify");
                return Results.Ok(new RegisterResponse(true, "We sent a verification code. Enter it to activate your account."));
            }
            return Results.Ok(new RegisterResponse(false, "Account created. You can sign in now."));
        });

        group.MapPost("/verify", async (VerifyRequest r, ChatDbContext db, OtpService otp) =>
        {
            // Matches on user name only, unlike the other routes, which also accept an email.
            var user = await db.Users.FirstOrDefaultAsync(u => u.NormalizedUserName == Normalize(r.UserName ?? ""));
            if (user == null || !await otp.CheckAsync(user, "verify", r.Code ?? ""))
                return Err("The code is wrong or has expired.");
            user.IsVerified = true;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        group.MapPost("/resend-code", async (ForgotPasswordRequest r, ChatDbContext db, OtpService otp) =>
        {
            var user = await FindByNameOrEmail(db, r.UserNameOrEmail);
            // Returns Ok whether or not the user exists or is already verified.
            if (user != null && !user.IsVerified) await otp.SendAsync(user, "verify");
            return Results.Ok();
        });

        group.MapPost("/login", async (LoginRequest r, ChatDbContext db, TokenService tokens,
            IConfiguration config, IHubContext<ChatHub> hub, PresenceTracker tracker) =>
        {
            var user = await FindByNameOrEmail(db, r.UserName);
            if (user == null) return Err("Wrong user name or password.", 401);

            var now = DateTime.UtcNow;
            // A null LockoutUntilUtc compares false, so the account is not locked. With 90 seconds
            // left, the ceiling of 1.5 gives "2 minute(s)".
            if (user.LockoutUntilUtc > now)
            {
                var mins = (int)Math.Ceiling((user.LockoutUntilUtc.Value - now).TotalMinutes);
                return Err($"Too many wrong attempts. Try again in {mins} minute(s).", 423);
            }

            // The lockout check runs first, so even a correct password is refused while locked.
            // The blocked and unverified checks run after this, so those states are only revealed
            // to someone who knows the password.
            if (!PasswordHasher.Verify(r.Password ?? "", user.PasswordHash))
            {
                user.FailedLogins++;
                var max = config.GetValue("Auth:MaxFailedLogins", 5);
                // The counter returns to 0 when a lockout starts, so a full set of attempts is
                // available after it ends. With the defaults, the fifth wrong password locks the
                // account for 15 minutes.
                if (user.FailedLogins >= max)
                {
                    user.FailedLogins = 0;
                    user.LockoutUntilUtc = now.AddMinutes(config.GetValue("Auth:LockoutMinutes", 15));
                }
                await db.SaveChangesAsync();
                return Err("Wrong user name or password.", 401);
            }

            if (user.IsBlocked) return Err("This account has been blocked. Contact support.", 403);
            if (!user.IsVerified) return Err("NOT_VERIFIED: Verify your account with the code we sent.", 403);

            user.FailedLogins = 0;
            user.LockoutUntilUtc = null;
            user.LastLoginUtc = now;
            // Each sign-in stores a new SessionId, and any user still online is sent a ForceLogout
            // message.
            user.SessionId = Guid.NewGuid();
            await db.SaveChangesAsync();

            if (tracker.IsOnline(user.Id))
                await hub.Clients.User(user.Id.ToString()).SendAsync("ForceLogout", "Your account was signed in on another computer.");

            // The token is created only after the new SessionId has been saved.
            var (token, expires) = tokens.CreateUserToken(user);
            return Results.Ok(new LoginResponse(token, expires, Mapping.ToMe(user)));
        });

        group.MapPost("/forgot", async (ForgotPasswordRequest r, ChatDbContext db, OtpService otp) =>
        {
            var user = await FindByNameOrEmail(db, r.UserNameOrEmail);
            // Blocked users get no code, but the response is the same.
            if (user != null && !user.IsBlocked)
                await otp.SendAsync(user, "reset");
            return Results.Ok(); // same response either way
        });

        group.MapPost("/reset", async (ResetPasswordRequest r, ChatDbContext db, OtpService otp, PresenceTracker tracker) =>
        {
            var user = await FindByNameOrEmail(db, r.UserNameOrEmail);
            if (user == null || !await otp.CheckAsync(user, "reset", r.Code ?? ""))
                return Err("The code is wrong or has expired.");
            // The code is checked before the new password's rules, so a weak password is reported
            // only after a valid code.
            if (PasswordHasher.Validate(r.NewPassword ?? "") is { } pwdErr) return Err(pwdErr);

            user.PasswordHash = PasswordHasher.Hash(r.NewPassword);
            user.SessionId = Guid.NewGuid();   // logs out every device
            // Clearing the lockout lets the user sign in straight away with the new password.
            user.FailedLogins = 0;
            user.LockoutUntilUtc = null;
            await db.SaveChangesAsync();
            tracker.ForceDisconnect(user.Id);
            return Results.Ok();
        });

        app.MapPost("/api/auth/logout", async (HttpContext ctx, ChatDbContext db, PresenceTracker tracker) =>
        {
            // A request without a parseable id claim changes nothing and still returns Ok.
            if (Guid.TryParse(ctx.User.FindFirst(ApiClaims.Id)?.Value, out var id))
            {
                var user = await db.Users.FindAsync(id);

                if (user != null)
                {
                    user.LastSeenUtc = DateTime.UtcNow;   // time stamp for last seen
                    user.SessionId = Guid.NewGuid();   // invalidate this token everywhere
                }
                // Runs even when no user row was found, and ForceDisconnect is called with the
                // claimed id either way.
                await db.SaveChangesAsync();
                tracker.ForceDisconnect(id);
            }
            return Results.Ok();
        }).RequireAuthorization("user");
    }

    private static async Task<User?> FindByNameOrEmail(ChatDbContext db, string value)
    {
        // Blank input returns null. Otherwise the value matches either a normalized user name or a
        // lower-cased email.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var norm = Normalize(value);
        var lower = value.Trim().ToLowerInvariant();
        return await db.Users.FirstOrDefaultAsync(u => u.NormalizedUserName == norm || u.Email == lower);
    }
}
