namespace ChatApp.Shared;

/// <summary>
/// Delivery/read receipt for a set of messages exchanged with a peer.
/// </summary>
public record ReceiptDto(
    Guid PeerId,
    Guid[] MessageIds,
    MessageState State,
    DateTime AtUtc);
