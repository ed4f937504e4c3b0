using ChatApp.Server.Data;
using ChatApp.Shared;

namespace ChatApp.Server.Services;

public static class Mapping
{
    public static MeDto ToMe(this User u) =>
        new(u.Id, u.UserName, u.DisplayName, u.Email, u.Phone, u.StatusLine, u.HasAvatar, u.HideStatus, u.HideLastSeen, u.SendReadReceipts);

    /// <summary>hideRead clears the read time, for a reader who does not send read receipts.</summary>
    public static MessageDto ToDto(this Message m, bool hideRead = false) =>
        new(m.Id, m.SenderId, m.ReceiverId, m.Text!, m.SentUtc, m.DeliveredUtc, hideRead ? null : m.ReadUtc, m.DeletedForAll,
            m.File is { } f ? new FileInfoDto(f.Id, f.FileName, f.Size, f.Sha256, f.Status == FileStatus.Ready) : null);

    /// <summary>Marks a stored time as UTC, so the client's ToLocalTime is right.</summary>
    public static DateTime? Utc(DateTime? t) => t is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : null;
}
