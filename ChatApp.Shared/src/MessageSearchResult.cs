namespace ChatApp.Shared;

/// <summary>
/// A message search hit, together with the peer it belongs to.
/// </summary>
public record MessageSearchResult(
    MessageDto Message,
    Guid PeerId,
    string PeerName);
