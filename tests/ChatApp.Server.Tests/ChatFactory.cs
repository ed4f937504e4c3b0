/*
 * Starts the real server in memory for integration tests, giving each factory instance its own
 * temporary data folder and a log queue that tests read sign-in codes from. Tests register and
 * sign in users over HTTP, get clients that carry a bearer token, and open SignalR connections
 * over the in-memory test server. Because xUnit shares one factory across a test class, users,
 * data and admin settings carry over between that class's tests. The HubExtensions helpers turn
 * hub events and HTTP responses into awaitable results that assert as they go.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using ChatApp.Server.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ChatApp.Server.Tests;

/// <summary>The real Program on its own temporary data folder, with its log kept for the codes it "sends".</summary>
public class ChatFactory : WebApplicationFactory<Program>
{
    public const string Password = "Passw0rd1";
    /// <summary>
    /// Each factory gets a new folder under the temp path, so classes that run side by side never
    /// share stored files; Dispose removes it.
    /// </summary>
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "chatapp-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every message the app logs, at every level, is queued here as formatted text. Only the
    /// message text is kept, without category or level.
    /// </summary>
    public ConcurrentQueue<string> Log { get; } = new();
    /// <summary>
    /// The override is written into configuration as "True" or "False" through ToString.
    /// </summary>
    protected virtual bool RequireVerification => false;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Storage:DataFolder", _dataFolder);
        // A very high limit, so the many registrations and logins in one class are not throttled.
        builder.UseSetting("Auth:RequestsPerMinute", "100000");
        builder.UseSetting("Auth:RequireVerification", RequireVerification.ToString());
        builder.ConfigureLogging(l => l.AddProvider(new ListLogger(Log)));
    }

    public async Task<HttpResponseMessage> RegisterAsync(string name, string? email = "", string? phone = "") =>
        await CreateClient().PostAsJsonAsync("/api/auth/register",
            new RegisterRequest(name, name + " Display", email == "" ? name + "@example.com" : email, phone, Password));

    public async Task<LoginResponse> LoginAsync(string name, string password = Password)
    {
        var res = await CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest(name, password));
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    /// <summary>A registered, signed-in user and a client that carries the token.</summary>
    public async Task<(HttpClient Http, LoginResponse Login)> UserAsync(string name)
    {
        (await RegisterAsync(name)).EnsureSuccessStatusCode();
        // Registration fails on a name already taken, so each test uses names that no other test
        // in the class uses.
        var login = await LoginAsync(name);
        return (Authorized(login.Token), login);
    }

    public async Task<HttpClient> AdminAsync()
    {
        var res = await CreateClient().PostAsJsonAsync("/api/admin/login", new AdminLoginRequest("admin", "ChangeMe123"));
        res.EnsureSuccessStatusCode();
        return Authorized((await res.Content.ReadFromJsonAsync<AdminToken>())!.Token);
    }

    private record AdminToken(string Token);

    public HttpClient Authorized(string token)
    {
        // Every call makes a new client, so one user's token never ends up on another user's
        // requests.
        var http = CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>A hub connection on /hubs/chat with the token in the query string, as a WebSocket.</summary>
    public async Task<HubConnection> HubAsync(string token)
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, "hubs/chat?access_token=" + token), o =>
            {
                // Skipping negotiation works only with the WebSocket transport alone. The factory
                // sends the socket through the in-memory test server, because nothing listens on a
                // real port.
                o.SkipNegotiation = true;
                o.Transports = HttpTransportType.WebSockets;
                o.WebSocketFactory = async (ctx, ct) => await Server.CreateWebSocketClient().ConnectAsync(ctx.Uri, ct);
            }).Build();
        await hub.StartAsync();
        // An invocation runs only after OnConnectedAsync, so the connection is registered from here;
        // this one changes nothing, as the client announces nothing once connected.
        await hub.InvokeAsync("MarkRead", Guid.Empty);
        return hub;
    }

    /// <summary>The last code the stand-in delivery wrote to the log for this user and purpose.</summary>
    public string CodeFor(string name, string purpose) =>
        Log.Select(l => Regex.Match(l, $@"Code for {purpose} of {name}, to .*: (\d{{6}})$")).Last(m => m.Success).Groups[1].Value;

    public async Task WithDbAsync(Func<ChatDbContext, Task> work)
    {
        // The context is scoped, so it is resolved in a scope of its own and disposed once the
        // work finishes.
        using var scope = Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ChatDbContext>());
    }

    /// <summary>
    /// Resolves from the root provider, which the tests use for StoragePaths and RetentionService.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The host is disposed first so it lets go of its files. DirectoryNotFoundException
        // derives from IOException, so a folder that was never created is ignored too.
        try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
    }

    /// <summary>
    /// A single instance serves as both the provider and the logger for every category, so all
    /// output goes to the one queue.
    /// </summary>
    private sealed class ListLogger(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            log.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}

public static class HubExtensions
{
    /// <summary>The next event of this name that matches, registered before the call that causes it.</summary>
    public static Task<T> Next<T>(this HubConnection hub, string name, Func<T, bool>? match = null)
    {
        // Continuations run asynchronously, so a test that awaits this task does not resume inside
        // SignalR's handler.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is live as soon as Next returns, so call Next before the action that raises
        // the event. Events that fail the filter are skipped, and TrySetResult ignores any later
        // match.
        var sub = hub.On<T>(name, v => { if (match?.Invoke(v) ?? true) tcs.TrySetResult(v); });
        // The handler is removed once a matching event has completed the task.
        tcs.Task.ContinueWith(_ => sub.Dispose());
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public static async Task<T> ReadAsync<T>(this Task<HttpResponseMessage> response)
    {
        var res = await response;
        // On failure, the assertion message shows the status code and the response body.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    public static async Task<string> ErrorAsync(this Task<HttpResponseMessage> response, HttpStatusCode status)
    {
        var res = await response;
        Assert.Equal(status, res.StatusCode);
        // The status is checked first, and then the Error text of the body is returned for the
        // test to inspect.
        return (await res.Content.ReadFromJsonAsync<ErrorResponse>())!.Error;
    }
}
