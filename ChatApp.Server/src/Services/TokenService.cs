/*
 * Issues JWTs signed with HMAC-SHA256 using the KeyStore's JWT key, and reads their claims back.
 * User tokens carry id, name, the "user" role and the session id, and last Jwt:UserTokenDays days
 * (30 by default). Admin tokens carry no session claim and last Jwt:AdminTokenHours hours (8 by
 * default). ClaimsExtensions reads the same claim types that Write stores.
 */
using System.IdentityModel.Tokens.Jwt;

using System.Security.Claims;


using ChatApp.Server.Data;

using Microsoft.Extensions.Configuration;

using Microsoft.IdentityModel.Tokens;



namespace ChatApp.Server.Services;



public class TokenService

{

    private readonly KeyStore _keys;

    private readonly IConfiguration _config;

    public const string SessionClaim = "sess";



    public TokenService(KeyStore keys, IConfiguration config) { _keys = keys; _config = config; }



    public string Issuer => _config["Jwt:Issuer"] ?? "ChatApp";

    /// <summary>
    /// A new key object is built from the stored bytes on each read, so signing and anything
    /// validating through this property share one secret.
    /// </summary>
    public SymmetricSecurityKey SigningKey => new(_keys.JwtKey);



    public (string Token, DateTime Expires) CreateUserToken(User user)

    {

        var days = _config.GetValue("Jwt:UserTokenDays", 30);

        var expires = DateTime.UtcNow.AddDays(days);

        var claims = new[]

        {

            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),

            new Claim(ClaimTypes.Name, user.UserName),

            new Claim(ClaimTypes.Role, "user"),

            new Claim(SessionClaim, user.SessionId.ToString()),

        };

        return (Write(claims, expires), expires);

    }



    public (string Token, DateTime Expires) CreateAdminToken(AdminUser admin)

    {

        var hours = _config.GetValue("Jwt:AdminTokenHours", 8);

        var expires = DateTime.UtcNow.AddHours(hours);

        var claims = new[]

        {

            new Claim(ClaimTypes.NameIdentifier, admin.Id.ToString()),

            new Claim(ClaimTypes.Name, admin.UserName),

            new Claim(ClaimTypes.Role, "admin"),

        };

        return (Write(claims, expires), expires);

    }



    private string Write(IEnumerable<Claim> claims, DateTime expires)

    {

        // The issuer doubles as the audience, and the token is valid from the moment of issue; an
        // admin token issued at 10:00 with the default setting expires at 18:00.
        var jwt = new JwtSecurityToken(Issuer, Issuer, claims, DateTime.UtcNow, expires,

            new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256));

        return new JwtSecurityTokenHandler().WriteToken(jwt);

    }

}



public static class ApiClaims

{

    /// <summary>The user's id, as TokenService writes it.</summary>
    public const string Id = ClaimTypes.NameIdentifier;

}



public static class ClaimsExtensions

{

    public static Guid UserId(this ClaimsPrincipal p) => Guid.Parse(p.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public static string Name(this ClaimsPrincipal p) => p.FindFirstValue(ClaimTypes.Name) ?? "";

    /// <summary>
    /// A missing or malformed sess claim, as in admin tokens, yields Guid.Empty, whereas UserId
    /// throws when the id claim is absent.
    /// </summary>
    public static Guid SessionId(this ClaimsPrincipal p) => Guid.TryParse(p.FindFirstValue("sess"), out var g) ? g : Guid.Empty;

}
