/*
 * A SignalR hub for callers in the user role handles one-to-one chat: presence, sending messages,
 * delivery and read receipts, and typing notices. Connect and disconnect events update
 * PresenceTracker, and PresenceNotifier broadcasts only when the tracker reports a change.
 * SendMessage checks the text against SettingsService limits and messaging rules, stores the
 * message, then pushes it to the recipient. Receipt methods stamp timestamps in the database first
 * and notify senders afterwards.
 */
using ChatApp.Server.Data;
using ChatApp.Server.Services;
using ChatApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Hubs;

[Authorize(Roles = "user")]
public class ChatHub : Hub
{
    ChatDbContext _db;
    PresenceTracker _tracker;
    PresenceNotifier _notifier;
    SettingsService _settings;
    ILogger<ChatHub> _log;

    public ChatHub(ChatDbContext db, PresenceTracker tracker, PresenceNotifier notifier, SettingsService settings, ILogger<ChatHub> log)
    { _db = db; _tracker = tracker; _notifier = notifier; _settings = settings; _log = log; }

    Guid Me => Context.User.UserId();

    public override async Task OnConnectedAsync()
    {
        var me = Me;
        var sessionId = Context.User.SessionId();
        // Connections from other sessions of the same user are told why, aborted and dropped from
        // the tracker before this connection is added.
        foreach (var stale in _tracker.StaleSessions(me, sessionId))
        {
            await Clients.Client(stale.ConnectionId).SendAsync("ForceLogout", "Your account was signed in on another computer.");
            stale.Abort();
            _tracker.Disconnect(me, stale.ConnectionId);
        }
        // A broadcast goes out only when Connect returns true.
        bool first = _tracker.Connect(me, Context);
        _log.LogInformation("Connected {User} ({Conn})", Context.User.Name(), Context.ConnectionId);
        if (first) await _notifier.BroadcastAsync(me);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var me = Me;
        bool gone = _tracker.Disconnect(me, Context.ConnectionId);
        _log.LogInformation("Disconnected {User} ({Conn})", Context.User.Name(), Context.ConnectionId);
        if (gone)
        {
            // The last connection has closed: this is when the user was last seen. A deleted
            // account's row may already be gone, and then no row is touched.
            await _db.Users.Where(u => u.Id == me).ExecuteUpdateAsync(s => s.SetProperty(u => u.LastSeenUtc, DateTime.UtcNow));
            await _notifier.BroadcastAsync(me);
        }
        await base.OnDisconnectedAsync(exception);
    }


    public async Task<MessageDto> SendMessage(Guid clientMessageId, Guid toUserId, string text)
    {
        var me = Me;

        // The client-chosen id makes a resend idempotent: a repeat returns the stored message
        // without storing or pushing it again, and an id already used by another sender is
        // refused.
        var existing = await _db.Messages.Include(m => m.File).FirstOrDefaultAsync(m => m.Id == clientMessageId);
        if (existing != null)
        {
            if (existing.SenderId != me) throw new HubException("Invalid message id.");
            return existing.ToDto(false);
        }

        // Null becomes empty and only trailing whitespace is cut, so "hi  " becomes "hi" while
        // leading spaces still count toward the length limit.
        text = (text ?? "").TrimEnd();
        if (text.Length == 0) throw new HubException("Message is empty.");
        if (text.Length > _settings.Current.MaxMessageLength) throw new HubException($"Message is too long. The limit is {_settings.Current.MaxMessageLength:N0} characters.");

        // A null reason means messaging is allowed; otherwise the reason becomes the error the
        // caller sees.
        var blocked = await Rules.CannotMessageReason(_db, me, toUserId);
        if (blocked != null) throw new HubException(blocked);

        var msg = new Message { Id = clientMessageId, SenderId = me, ReceiverId = toUserId, Text = text, SentUtc = DateTime.UtcNow };
        _db.Messages.Add(msg);
        await _db.SaveChangesAsync();

        var dto = msg.ToDto(false);
        // Only the recipient's connections get the push; the sender gets the DTO as this call's
        // return value.
        await Clients.User(toUserId.ToString()).SendAsync("MessageReceived", dto);
        return dto;
    }

    public async Task AckDelivered(Guid[] messageIds)
    {
        var me = Me;
        var now = DateTime.UtcNow;
        // Only undelivered messages addressed to the caller match, so acking again or acking
        // someone else's ids changes nothing.
        var msgs = await _db.Messages.Where(m => messageIds.Contains(m.Id) && m.ReceiverId == me && m.DeliveredUtc == null).ToListAsync();
        if (msgs.Count == 0) return;
        foreach (var m in msgs) m.DeliveredUtc = now;
        await _db.SaveChangesAsync();

        // One receipt goes to each distinct sender, listing only that sender's messages.
        foreach (var group in msgs.GroupBy(m => m.SenderId))
            await Clients.User(group.Key.ToString()).SendAsync("MessageStatus",
                new ReceiptDto(me, group.Select(m => m.Id).ToArray(), MessageState.Delivered, now));
    }

    public async Task MarkRead(Guid peerId)
    {
        var me = Me; var now = DateTime.UtcNow;
        var reads = await _db.Messages.Where(m => m.SenderId == peerId && m.ReceiverId == me && m.ReadUtc == null).ToListAsync();
        if (reads.Count == 0) return;
        // A read message with no delivery time gets one too, so read always implies delivered.
        foreach (var m in reads) { m.ReadUtc = now; m.DeliveredUtc ??= now; }
        await _db.SaveChangesAsync();

        var readUser = await _db.Users.FindAsync(me);
        // The read state is stored either way; only the receipt depends on the reader's
        // SendReadReceipts flag.
        if (readUser?.SendReadReceipts == true)
            await Clients.User(peerId.ToString()).SendAsync("MessageStatus",
                new ReceiptDto(me, reads.Select(m => m.Id).ToArray(), MessageState.Read, now));
    }

    public async Task Typing(Guid peerId)
    {
        var me = Me;

        // A block in either direction silently drops the typing notice.
        if (await _db.Blocks.AnyAsync(b => (b.BlockerId == peerId && b.BlockedId == me) || (b.BlockerId == me && b.BlockedId == peerId))) return;
        await Clients.User(peerId.ToString()).SendAsync("Typing", me);
    }

    public async Task SetAway(bool away)
    {
        // A broadcast goes out only when SetAway reports a change.
        if (_tracker.SetAway(Me, away)) await _notifier.BroadcastAsync(Me);
    }
}
