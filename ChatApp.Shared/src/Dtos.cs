/*
 * Positional records with value equality carry account data: password reset, error text, the
 * current user's profile, profile and privacy updates, password change and account deletion.
 */
using System;

namespace ChatApp.Shared
{
    public record ResetPasswordRequest(string UserNameOrEmail, string Code, string NewPassword);
    public record ErrorResponse(string Error);

    /// <summary>
    /// Email, Phone and StatusLine may be null, and HasAvatar is only a flag with no image data.
    /// </summary>
    public record MeDto(Guid Id, string UserName, string DisplayName, string? Email, string? Phone, string? StatusLine, bool HasAvatar, bool HideStatus, bool HideLastSeen, bool SendReadReceipts);
    public record UpdateProfileRequest(string? DisplayName, string? StatusLine);
    public record PrivacyRequest(bool HideStatus, bool HideLastSeen, bool SendReadReceipts);
    public record ChangePasswordRequest(string CurrentPassword, string NewPassword);
    public record DeleteAccountRequest(string Password);

}
