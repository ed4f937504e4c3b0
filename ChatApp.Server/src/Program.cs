using System.Threading.RateLimiting;
using ChatApp.Server.Data;
using ChatApp.Server.Endpoints;
using ChatApp.Server.Hubs;
using ChatApp.Server.Services;
using ChatApp.Shared;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.AddSingleton<StoragePaths>();
services.AddSingleton<KeyStore>();
services.AddSingleton<TokenService>();
services.AddSingleton<PresenceTracker>();
services.AddSingleton<PresenceNotifier>();
services.AddSingleton<SettingsService>();
services.AddSingleton<FileStorage>();
services.AddSingleton<RetentionService>();
services.AddHostedService(sp => sp.GetRequiredService<RetentionService>());
services.AddDbContext<ChatDbContext>((sp, o) =>
    o.UseSqlite($"Data Source={Path.Combine(sp.GetRequiredService<StoragePaths>().Root, "chat.db")}"));
services.AddScoped<OtpService>();
// One AckDelivered carries up to the 2000 ids that /api/messages/undelivered hands out.
services.AddSignalR(o => o.MaximumReceiveMessageSize = 128 * 1024);

services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<TokenService>((o, tokens) =>
{
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = tokens.Issuer,
        ValidAudience = tokens.Issuer,
        IssuerSigningKey = tokens.SigningKey,
    };
    o.Events = new JwtBearerEvents
    {
        // The hub's connection carries its token in the query string.
        OnMessageReceived = ctx =>
        {
            if (ctx.Request.Path.StartsWithSegments("/hubs")) ctx.Token = ctx.Request.Query["access_token"];
            return Task.CompletedTask;
        },
        // A user token counts only while it belongs to the user's current session and the account
        // is not blocked; sign-in, reset, logout and an admin block change the session.
        OnTokenValidated = async ctx =>
        {
            if (!ctx.Principal!.IsInRole("user")) return;
            var db = ctx.HttpContext.RequestServices.GetRequiredService<ChatDbContext>();
            var user = await db.Users.FindAsync(ctx.Principal.UserId());
            if (user is null || user.IsBlocked || user.SessionId != ctx.Principal.SessionId()) ctx.Fail("The session has ended.");
        },
    };
});
services.AddAuthorizationBuilder()
    .AddPolicy("user", p => p.RequireRole("user"))
    .AddPolicy("admin", p => p.RequireRole("admin"));
services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddPolicy("auth", ctx => RateLimitPartition.GetFixedWindowLimiter(ctx.Connection.RemoteIpAddress?.ToString() ?? "", _ =>
        new FixedWindowRateLimiterOptions
        {
            PermitLimit = ctx.RequestServices.GetRequiredService<IConfiguration>().GetValue("Auth:RequestsPerMinute", 30),
            Window = TimeSpan.FromMinutes(1),
        }));
});

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
    db.Database.EnsureCreated();
    // Nothing else creates an admin, and /api/admin/login needs one.
    if (!db.Admins.Any() && app.Configuration["Admin:UserName"] is { Length: > 0 } name && app.Configuration["Admin:Password"] is { Length: > 0 } password)
    {
        db.Admins.Add(new AdminUser { Id = Guid.NewGuid(), UserName = name, PasswordHash = PasswordHasher.Hash(password) });
        db.SaveChanges();
    }
}
await app.Services.GetRequiredService<SettingsService>().LoadAsync();

// The client's start-up update check.
app.MapGet("/api/version", (IConfiguration config) => config.GetSection("Client").Get<VersionInfo>());
app.MapAuth();
app.MapUsers();
app.MapMessages();
app.MapFiles();
app.MapAdmin();
app.MapHub<ChatHub>("/hubs/chat");

app.Run();

public partial class Program;
