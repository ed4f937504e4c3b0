namespace ChatApp.Shared;

/// <summary>
/// A conversation with a particular peer.
/// </summary>
public record ConversationDto(
    UserDto Peer,
    MessageDto LastMessage,
    int UnreadCount);
