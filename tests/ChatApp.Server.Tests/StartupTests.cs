/*
 * Integration tests drive the server through in-process HTTP clients from a shared ChatFactory
 * fixture. They check that the version route needs no token, that limits need one, that user and
 * admin access are kept apart, and that a later sign-in invalidates an earlier token. A derived
 * factory lowers the auth request limit so the rate limiter can be hit quickly. xUnit creates one
 * fixture per test class, so server state may carry over between that class's tests.
 */
namespace ChatApp.Server.Tests;

public class StartupTests(ChatFactory app) : IClassFixture<ChatFactory>
{
    [Fact]
    public async Task Version_answers_without_a_token()
    {
        var version = await app.CreateClient().GetAsync("/api/version").ReadAsync<VersionInfo>();
        Assert.Equal("1.0.0", version.Latest);
        Assert.Equal("1.0.0", version.Minimum);
    }

    [Fact]
    public async Task Limits_without_a_token_is_401()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/limits")).StatusCode);
    }

    [Fact]
    public async Task Seeded_admin_signs_in_and_reads_the_dashboard()
    {
        await app.UserAsync("dashuser");
        var admin = await app.AdminAsync();
        var dashboard = await admin.GetAsync("/api/admin/dashboard").ReadAsync<AdminDashboard>();
        // This is a lower bound rather than an exact count because other tests on the same fixture
        // also register users.
        Assert.True(dashboard.RegisteredUsers >= 1);
        Assert.Equal(7, dashboard.Last7Days.Length);
        // A user token is not an admin token, and a wrong admin password is refused.
        var (user, _) = await app.UserAsync("notadmin");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/admin/dashboard")).StatusCode);
        await app.CreateClient().PostAsJsonAsync("/api/admin/login", new AdminLoginRequest("admin", "wrong")).ErrorAsync(HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task A_second_sign_in_voids_the_first_token()
    {
        var (first, _) = await app.UserAsync("twice");
        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync("/api/limits")).StatusCode);
        // The same user signs in again. The first client still holds the older token, which the
        // next line expects to be refused.
        var second = app.Authorized((await app.LoginAsync("twice")).Token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await first.GetAsync("/api/limits")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("/api/limits")).StatusCode);
    }
}

public class RateLimitFactory : ChatFactory
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // With three permits per minute, the limit is reached within one short test.
        builder.UseSetting("Auth:RequestsPerMinute", "3");
    }
}

public class RateLimitTests(RateLimitFactory app) : IClassFixture<RateLimitFactory>
{
    [Fact]
    public async Task Auth_calls_past_the_permit_count_get_429()
    {
        var http = app.CreateClient();
        // Each of these calls still reaches the login handler and fails on bad credentials with
        // 401. That shows the limiter lets the first three through.
        for (var i = 0; i < 3; i++)
            await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("nobody", "x")).ErrorAsync(HttpStatusCode.Unauthorized);
        // The fourth call on the same client exceeds the three permits.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.PostAsJsonAsync("/api/auth/login", new LoginRequest("nobody", "x"))).StatusCode);
        // Other routes are not limited.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/version")).StatusCode);
    }
}
