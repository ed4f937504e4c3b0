/*
 * Per-peer state for the contact list and chat header: profile fields from Apply, presence,
 * typing, unread count and a last-message summary. Derived texts such as Subtitle and HeaderStatus
 * combine several fields, and each setter re-raises them. The history flags and TypingUntil are
 * plain properties without change notification.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using ChatApp.Shared;

namespace ChatApp.Client.ViewModels;

/// <summary>
/// A conversation partner. Holds the loaded message window, presence, typing
/// state and unread count.
/// </summary>
public class PeerViewModel : ObservableObject
{
    public PeerViewModel(Guid id)
    {
        Id = id;
        Messages = new ObservableCollection<MessageViewModel>();
    }

    public Guid Id { get; }
    public ObservableCollection<MessageViewModel> Messages { get; }
    public bool HistoryLoaded { get; set; }
    /// <summary>
    /// Starting true lets the first history load be attempted before anything is known.
    /// </summary>
    public bool HasMoreHistory { get; set; } = true;
    public bool LoadingHistory { get; set; }
    /// <summary>
    /// This only records a deadline; IsTyping is set separately and does not read it.
    /// </summary>
    public DateTime TypingUntil { get; set; }

    private string _userName = "";
    public string UserName { get => _userName; set => Set(ref _userName, value); }

    private string _displayName = "";
    public string DisplayName { get => _displayName; set { if (Set(ref _displayName, value)) Raise(nameof(Initial)); } }

    /// <summary>
    /// A name like "zed" gives "Z"; an empty name gives "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(DisplayName) ? "?" : char.ToUpper(DisplayName[0]).ToString();

    private string _statusLine;
    public string StatusLine { get => _statusLine; set { if (Set(ref _statusLine, value)) Raise(nameof(Subtitle)); } }

    private bool _hasAvatar;
    public bool HasAvatar { get => _hasAvatar; set => Set(ref _hasAvatar, value); }

    private ImageSource _avatar;
    public ImageSource Avatar { get => _avatar; set => Set(ref _avatar, value); }

    private Presence _presence;
    public Presence Presence { get => _presence; set { if (Set(ref _presence, value)) Raise(nameof(PresenceText), nameof(IsOnline), nameof(HeaderStatus)); } }

    private DateTime? _lastSeenUtc;
    public DateTime? LastSeenUtc { get => _lastSeenUtc; set { if (Set(ref _lastSeenUtc, value)) Raise(nameof(PresenceText), nameof(HeaderStatus)); } }

    /// <summary>
    /// Away counts as online; only Offline does not.
    /// </summary>
    public bool IsOnline => Presence != Presence.Offline;
    public string PresenceText => Presence switch
    {
        Presence.Online => "Online",
        Presence.Away => "Away",
        _ => Format.LastSeen(LastSeenUtc)
    };

    public string HeaderStatus => IsTyping ? "typing…" : PresenceText;

    private bool _isContact;
    public bool IsContact { get => _isContact; set => Set(ref _isContact, value); }

    private bool _isBlockedByMe;
    public bool IsBlockedByMe { get => _isBlockedByMe; set => Set(ref _isBlockedByMe, value); }

    private bool _isTyping;
    public bool IsTyping { get => _isTyping; set { if (Set(ref _isTyping, value)) Raise(nameof(HeaderStatus), nameof(Subtitle)); } }

    private string _lastMessageText = "";
    public string LastMessageText { get => _lastMessageText; set { if (Set(ref _lastMessageText, value)) Raise(nameof(Subtitle)); } }

    private DateTime? _lastMessageUtc;
    public DateTime? LastMessageUtc
    {
        get => _lastMessageUtc;
        set { if (Set(ref _lastMessageUtc, value)) Raise(nameof(LastMessageTimeText), nameof(HasConversation), nameof(SortTicks)); }
    }

    public string LastMessageTimeText => LastMessageUtc is null ? "" : Format.ShortTime(LastMessageUtc.Value);
    public bool HasConversation => LastMessageUtc is not null;

    /// <summary>
    /// Negated ticks make an ascending sort put the newest conversation first; peers with no
    /// message get 0 and sort after all others.
    /// </summary>
    public long SortTicks => -(LastMessageUtc?.Ticks ?? 0);

    /// <summary>
    /// Priority is typing, then the last message, then the status line.
    /// </summary>
    public string Subtitle => IsTyping ? "typing…" : string.IsNullOrEmpty(LastMessageText) ? (StatusLine ?? "") : LastMessageText;

    private int _unread;
    public int UnreadCount { get => _unread; set { if (Set(ref _unread, value)) Raise(nameof(HasUnread)); } }
    public bool HasUnread => UnreadCount > 0;

    /// <summary>Applies fresh profile data from the server.</summary>
    public void Apply(UserDto u)
    {
        UserName = u.UserName;
        DisplayName = u.DisplayName;
        StatusLine = u.StatusLine;
        HasAvatar = u.HasAvatar;
        Presence = u.Presence;
        LastSeenUtc = u.LastSeenUtc;
        IsContact = u.IsContact;
        IsBlockedByMe = u.IsBlockedByMe;
    }

    public void SetLastMessage(MessageViewModel m)
    {
        // The >= lets a message with the same timestamp replace the summary, while older ones,
        // such as loaded history, leave it untouched.
        if (LastMessageUtc is null || m.SentUtc >= LastMessageUtc)
        {
            LastMessageText = m.Preview;
            LastMessageUtc = m.SentUtc;
        }
    }
}
