/*
 * Immutable positional records with value equality that carry user, presence, profile, file and
 * message data; UserDto and PresenceDto share the Presence type and the nullable LastSeenUtc
 * field.
 */
namespace ChatApp.Shared;

public record UserDto(Guid Id, string UserName, string DisplayName, string StatusLine, bool HasAvatar, Presence Presence, DateTime? LastSeenUtc, bool IsContact, bool IsBlockedByMe);
public record PresenceDto(Guid UserId, Presence Presence, DateTime? LastSeenUtc);
public record ProfileChangedDto(Guid UserId, string DisplayName, string StatusLine, bool HasAvatar);
public record FileInfoDto(Guid Id, string FileName, long Size, string Sha256, bool Available);
/// <summary>
/// File is nullable, so code reading a MessageDto must handle a missing FileInfoDto.
/// </summary>
public record MessageDto(Guid Id, Guid SenderId, Guid ReceiverId, string Text, DateTime SentUtc, DateTime? DeliveredUtc, DateTime? ReadUtc, bool DeletedForAll, FileInfoDto? File);
