using System;

namespace ChatApp.Shared
{
    /// <summary>
    /// Email and Phone may be empty; at least one of them is needed.
    /// </summary>
    public record RegisterRequest(string UserName, string DisplayName, string? Email, string? Phone, string Password);
    public record RegisterResponse(bool VerificationRequired, string Message);
    public record VerifyRequest(string UserName, string Code);
    public record ForgotPasswordRequest(string UserNameOrEmail);
    public record LoginRequest(string UserName, string Password);
    public record LoginResponse(string Token, DateTime Expires, MeDto Me);
}
