/*
 * Tests the account endpoints end to end against a test server that ChatFactory hosts:
 * registration, sign-in, lockout, password reset, sign-out, profile, avatar, account deletion and
 * admin actions. Each test creates its own users through the factory's helpers, then checks status
 * codes and error texts. Verification codes come from the factory's log through CodeFor, and the
 * database is read or changed directly through WithDbAsync. All tests in a class share one
 * factory, so state such as admin settings and the admin password stays in place from one test to
 * the next.
 */
using ChatApp.Server.Data;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Tests;

public class AccountTests(ChatFactory app) : IClassFixture<ChatFactory>
{
    [Fact]
    public async Task Register_with_email_or_phone_and_the_refusals()
    {
        // With this factory no verification is needed, so a new account can sign in at once.
        Assert.False((await app.RegisterAsync("mailuser").ReadAsync<RegisterResponse>()).VerificationRequired);
        await app.RegisterAsync("phoneuser", email: null, phone: "98765 43210").ReadAsync<RegisterResponse>();
        // The spaces in the mobile number are removed before it is stored, so "98765 43210" comes
        // back as "9876543210".
        Assert.Equal("9876543210", (await app.LoginAsync("phoneuser")).Me.Phone);

        Assert.Contains("User name", await app.RegisterAsync("a!").ErrorAsync(HttpStatusCode.BadRequest));
        Assert.Contains("mobile number or an email", await app.RegisterAsync("nocontact", email: null).ErrorAsync(HttpStatusCode.BadRequest));
        Assert.Contains("valid email", await app.RegisterAsync("bademail", email: "x@y").ErrorAsync(HttpStatusCode.BadRequest));
        // "12345" has only five digits, so it is refused.
        Assert.Contains("10 digits", await app.RegisterAsync("badphone", email: null, phone: "12345").ErrorAsync(HttpStatusCode.BadRequest));
        // This call is made directly, not through RegisterAsync, so that a password other than the
        // default can be sent. "password" has letters but no numbers.
        var weak = await app.CreateClient().PostAsJsonAsync("/api/auth/register", new RegisterRequest("weakpw", "W", "weak@example.com", null, "password"))
            .ErrorAsync(HttpStatusCode.BadRequest);
        Assert.Contains("letters and numbers", weak);
        // User names are compared without case, so "MAILUSER" clashes with "mailuser" even though
        // the email is different.
        Assert.Contains("already taken", await app.RegisterAsync("MAILUSER", email: "other@example.com").ErrorAsync(HttpStatusCode.Conflict));
        // Emails are compared without case as well, so this one clashes with the email of mailuser
        // registered above.
        Assert.Contains("email is already", await app.RegisterAsync("mailuser2", email: "MailUser@Example.com").ErrorAsync(HttpStatusCode.Conflict));
        // The number is checked against the stored form with the spaces removed, so it matches
        // phoneuser's "98765 43210".
        Assert.Contains("mobile number is already", await app.RegisterAsync("phoneuser2", email: null, phone: "9876543210").ErrorAsync(HttpStatusCode.Conflict));
    }

    [Fact]
    public async Task Sign_in_by_name_or_email_wrong_password_lockout_and_blocked()
    {
        var (_, login) = await app.UserAsync("signer");
        // An email address works in place of the user name at sign-in.
        Assert.Equal("signer", (await app.LoginAsync("signer@example.com")).Me.UserName);
        var http = app.CreateClient();
        // An unknown user gets the same 401 as a wrong password.
        await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("nosuchuser", ChatFactory.Password)).ErrorAsync(HttpStatusCode.Unauthorized);
        // MaxFailedLogins is 5: the fifth wrong password starts the lockout, which even the right one meets.
        for (var i = 0; i < 5; i++)
            await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("signer", "Wrong1234")).ErrorAsync(HttpStatusCode.Unauthorized);
        // 423 is the HTTP Locked status.
        Assert.Contains("Try again in 15 minute", await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("signer", ChatFactory.Password)).ErrorAsync((HttpStatusCode)423));

        await app.UserAsync("blockee");
        var admin = await app.AdminAsync();
        var row = (await admin.GetAsync("/api/admin/users?q=blockee").ReadAsync<AdminUserRow[]>()).Single();
        (await admin.PostAsync($"/api/admin/users/{row.Id}/block", null)).EnsureSuccessStatusCode();
        // A blocked account gets 403 at sign-in, even with the right password.
        Assert.Contains("blocked", await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("blockee", ChatFactory.Password)).ErrorAsync(HttpStatusCode.Forbidden));
    }

    [Fact]
    public async Task Forgot_and_reset_password_with_the_code()
    {
        var (http, _) = await app.UserAsync("forgetful");
        var anon = app.CreateClient();
        (await anon.PostAsJsonAsync("/api/auth/forgot", new ForgotPasswordRequest("forgetful@example.com"))).EnsureSuccessStatusCode();
        // CodeFor reads the last reset code written to the factory's log for this user.
        var code = app.CodeFor("forgetful", "reset");
        // Picks a six-digit code that is sure to differ from the real one.
        var wrong = code == "000000" ? "000001" : "000000";
        Assert.Contains("wrong or has expired", await anon.PostAsJsonAsync("/api/auth/reset", new ResetPasswordRequest("forgetful", wrong, "NewPassw0rd")).ErrorAsync(HttpStatusCode.BadRequest));
        (await anon.PostAsJsonAsync("/api/auth/reset", new ResetPasswordRequest("forgetful", code, "NewPassw0rd"))).EnsureSuccessStatusCode();
        // Once only; the old password and the old token no longer work.
        await anon.PostAsJsonAsync("/api/auth/reset", new ResetPasswordRequest("forgetful", code, "Other0000")).ErrorAsync(HttpStatusCode.BadRequest);
        await anon.PostAsJsonAsync("/api/auth/login", new LoginRequest("forgetful", ChatFactory.Password)).ErrorAsync(HttpStatusCode.Unauthorized);
        // The reset also voids the token issued before it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/me")).StatusCode);
        await app.LoginAsync("forgetful", "NewPassw0rd");
    }

    [Fact]
    public async Task Sign_out_voids_the_token()
    {
        var (http, _) = await app.UserAsync("leaver");
        (await http.PostAsync("/api/auth/logout", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Me_profile_privacy_password_avatar_and_delete_account()
    {
        var (http, login) = await app.UserAsync("profiled");
        // MeDto is a record, so this compares the values, not the references.
        Assert.Equal(login.Me, await http.GetAsync("/api/me").ReadAsync<MeDto>());
        Assert.True(login.Me.SendReadReceipts);

        // The display name is trimmed before it is saved.
        var me = await http.PutAsJsonAsync("/api/me/profile", new UpdateProfileRequest("  New Name ", "Busy")).ReadAsync<MeDto>();
        Assert.Equal(("New Name", "Busy"), (me.DisplayName, me.StatusLine));
        await http.PutAsJsonAsync("/api/me/profile", new UpdateProfileRequest(" ", null)).ErrorAsync(HttpStatusCode.BadRequest);
        // A status line of 141 characters is over the limit.
        await http.PutAsJsonAsync("/api/me/profile", new UpdateProfileRequest("Name", new string('s', 141))).ErrorAsync(HttpStatusCode.BadRequest);

        // The three flags are HideStatus, HideLastSeen and SendReadReceipts, in that order.
        me = await http.PutAsJsonAsync("/api/me/privacy", new PrivacyRequest(true, true, false)).ReadAsync<MeDto>();
        Assert.Equal((true, true, false), (me.HideStatus, me.HideLastSeen, me.SendReadReceipts));

        await http.PostAsJsonAsync("/api/me/password", new ChangePasswordRequest("Wrong1234", "Changed123")).ErrorAsync(HttpStatusCode.BadRequest);
        (await http.PostAsJsonAsync("/api/me/password", new ChangePasswordRequest(ChatFactory.Password, "Changed123"))).EnsureSuccessStatusCode();

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The bytes are stored as sent and checked again below.
        Assert.True((await http.PostAsync("/api/me/avatar", Avatar(png, "image/png")).ReadAsync<MeDto>()).HasAvatar);
        await http.PostAsync("/api/me/avatar", Avatar(png, "text/plain")).ErrorAsync(HttpStatusCode.BadRequest);
        // One byte over 1 MiB is refused.
        await http.PostAsync("/api/me/avatar", Avatar(new byte[1024 * 1024 + 1], "image/png")).ErrorAsync(HttpStatusCode.BadRequest);
        // The avatar is served at a per-user URL, with the content type that was given at upload.
        var image = await http.GetAsync($"/api/users/{login.Me.Id}/avatar");
        Assert.Equal(png, await image.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        Assert.False((await http.DeleteAsync("/api/me/avatar").ReadAsync<MeDto>()).HasAvatar);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/users/{login.Me.Id}/avatar")).StatusCode);

        // The password was changed above, so the old one no longer passes the delete check.
        await http.PostAsJsonAsync("/api/me/delete", new DeleteAccountRequest(ChatFactory.Password)).ErrorAsync(HttpStatusCode.BadRequest);
        (await http.PostAsJsonAsync("/api/me/delete", new DeleteAccountRequest("Changed123"))).EnsureSuccessStatusCode();
        await app.CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest("profiled", "Changed123")).ErrorAsync(HttpStatusCode.Unauthorized);
        // Deleting the account removes the user's row from the database.
        await app.WithDbAsync(async db => Assert.False(await db.Users.AnyAsync(u => u.Id == login.Me.Id)));
    }

    /// <summary>
    /// Builds a form with one part named "file". The content type comes from the caller, while the
    /// file name stays "me.png", so the server's type check sees only the declared type.
    /// </summary>
    private static MultipartFormDataContent Avatar(byte[] data, string type)
    {
        var part = new ByteArrayContent(data);
        part.Headers.ContentType = new(type);
        return new MultipartFormDataContent { { part, "file", "me.png" } };
    }

    [Fact]
    public async Task Admin_jobs_each_in_the_audit_log()
    {
        var admin = await app.AdminAsync();
        var (user, login) = await app.UserAsync("managed");
        var hub = await app.HubAsync(login.Token);
        // The wait for ForceLogout starts before the block, so the event cannot be missed.
        var kicked = hub.Next<string>(HubEvents.ForceLogout);

        // The search also matches on email, so "managed@" finds this user.
        var rows = await admin.GetAsync("/api/admin/users?q=managed@").ReadAsync<AdminUserRow[]>();
        Assert.Equal("managed", Assert.Single(rows).UserName);
        Assert.True((await admin.GetAsync("/api/admin/users").ReadAsync<AdminUserRow[]>()).Length >= 1);
        var id = rows[0].Id;

        (await admin.PostAsync($"/api/admin/users/{id}/block", null)).EnsureSuccessStatusCode();
        Assert.Contains("blocked", await kicked);
        // A block also voids the token the user already holds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/me")).StatusCode);
        Assert.True((await admin.GetAsync("/api/admin/users?q=managed").ReadAsync<AdminUserRow[]>())[0].IsBlocked);
        (await admin.PostAsync($"/api/admin/users/{id}/unblock", null)).EnsureSuccessStatusCode();
        await app.LoginAsync("managed");
        (await admin.PostAsync($"/api/admin/users/{id}/verify", null)).EnsureSuccessStatusCode();

        // The saved values are clamped and trimmed: 99999 is cut to 3072, 0 is raised to 1, and "
        // exe " becomes "exe".
        var saved = await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(99999, 0, 5, " exe ", 10, 30)).ReadAsync<AdminSettings>();
        Assert.Equal(new AdminSettings(3072, 1, 5, "exe", 10, 30), saved);
        // A GET returns the same values that the PUT saved.
        Assert.Equal(saved, await admin.GetAsync("/api/admin/settings").ReadAsync<AdminSettings>());
        (await admin.PutAsJsonAsync("/api/admin/settings", new AdminSettings(3072, 30, 0, "", 4000, 60))).EnsureSuccessStatusCode();

        (await admin.DeleteAsync($"/api/admin/users/{id}")).EnsureSuccessStatusCode();
        // A deleted user no longer shows up in the search.
        Assert.Empty(await admin.GetAsync("/api/admin/users?q=managed").ReadAsync<AdminUserRow[]>());

        // A wrong current admin password is refused with 400.
        await admin.PostAsJsonAsync("/api/admin/password", new ChangePasswordRequest("wrong", "Admin12345")).ErrorAsync(HttpStatusCode.BadRequest);
        (await admin.PostAsJsonAsync("/api/admin/password", new ChangePasswordRequest("ChangeMe123", "Admin12345"))).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/admin/password", new ChangePasswordRequest("Admin12345", "ChangeMe123"))).EnsureSuccessStatusCode();

        // Every admin action above, and the admin's sign-in, must appear in the audit log under
        // the name "admin".
        var audit = await admin.GetAsync("/api/admin/audit").ReadAsync<AuditRow[]>();
        foreach (var action in new[] { "Login", "Blocked user", "Unblocked user", "Verified user", "Changed settings", "Deleted user", "Changed admin password" })
            Assert.Contains(audit, a => a.Action == action && a.Admin == "admin");
        // The timestamp keeps DateTimeKind.Utc after it comes back from the API.
        Assert.Equal(DateTimeKind.Utc, audit[0].AtUtc.Kind);
        await hub.DisposeAsync();
    }
}

/// <summary>
/// This factory has the same setup except that new accounts must be verified before they can sign
/// in.
/// </summary>
public class VerifyingFactory : ChatFactory
{
    protected override bool RequireVerification => true;
}

/// <summary>
/// These tests use VerifyingFactory, so every account made here must be verified with a code first.
/// </summary>
public class VerificationTests(VerifyingFactory app) : IClassFixture<VerifyingFactory>
{
    [Fact]
    public async Task Register_verify_with_the_logged_code_then_sign_in()
    {
        // With this factory, registration reports that verification is required.
        Assert.True((await app.RegisterAsync("newbie").ReadAsync<RegisterResponse>()).VerificationRequired);
        var anon = app.CreateClient();
        // An unverified account gets 403, and the error text starts with the "NOT_VERIFIED:"
        // marker.
        Assert.StartsWith("NOT_VERIFIED:", await anon.PostAsJsonAsync("/api/auth/login", new LoginRequest("newbie", ChatFactory.Password)).ErrorAsync(HttpStatusCode.Forbidden));

        var first = app.CodeFor("newbie", "verify");
        // The logged line names the purpose, the user and the address the code was sent to.
        Assert.Contains("Code for verify of newbie, to newbie@example.com", app.Log.Last(l => l.Contains(first)));
        (await anon.PostAsJsonAsync("/api/auth/resend-code", new ForgotPasswordRequest("newbie@example.com"))).EnsureSuccessStatusCode();
        var second = app.CodeFor("newbie", "verify");
        // The newer code replaces the older one (unless both happened to be the same number).
        if (first != second)
            await anon.PostAsJsonAsync("/api/auth/verify", new VerifyRequest("newbie", first)).ErrorAsync(HttpStatusCode.BadRequest);
        // A code that is not a number is refused.
        await anon.PostAsJsonAsync("/api/auth/verify", new VerifyRequest("newbie", "abc")).ErrorAsync(HttpStatusCode.BadRequest);
        (await anon.PostAsJsonAsync("/api/auth/verify", new VerifyRequest("newbie", second))).EnsureSuccessStatusCode();
        // Once verified, the account can sign in.
        Assert.Equal("newbie", (await app.LoginAsync("newbie")).Me.UserName);
    }

    [Fact]
    public async Task An_expired_code_is_refused()
    {
        // Registering writes a verify code to the log.
        await app.RegisterAsync("latecomer");
        var code = app.CodeFor("latecomer", "verify");
        await app.WithDbAsync(async db =>
        {
            // Moves the expiry of every stored code one minute into the past.
            foreach (var c in db.Codes) c.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            await db.SaveChangesAsync();
        });
        // The code was right, but it has expired, so it is refused with 400.
        await app.CreateClient().PostAsJsonAsync("/api/auth/verify", new VerifyRequest("latecomer", code)).ErrorAsync(HttpStatusCode.BadRequest);
    }
}
