/*
 * Keeps one PeerViewModel per user and drives the chat window from it. Hub events arrive through
 * ChatConnection and are posted onto the UI dispatcher. They update the shared peers, which
 * AllPeers exposes through three live-filtered views. Each time the hub connects, OnConnectedAsync
 * pulls limits, profile, conversations, contacts, online users and undelivered messages, then
 * flushes the outbox and resumes transfers. Outgoing text goes into the Outbox first and is then
 * flushed over the hub, so nothing typed while offline is lost. A one-second timer expires typing
 * indicators and tracks idle-based away, and a separate 350 ms timer debounces user search.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ChatApp.Client.Services;
using ChatApp.Shared;
using WinForms = System.Windows.Forms;

namespace ChatApp.Client.ViewModels;

public class MainViewModel : ObservableObject, IAsyncDisposable
{
    private readonly ApiClient _api;
    private readonly ChatConnection _hub;
    private readonly Outbox _outbox;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Indexes the same PeerViewModel instances that AllPeers holds. Upsert is the only place that
    /// adds to either, so the two stay in step and every view and search result shares one object
    /// per user.
    /// </summary>
    private readonly Dictionary<Guid, PeerViewModel> _peers = new();
    /// <summary>
    /// Captured when the view model is built, so it must be created after the WPF application
    /// exists. Hub and transfer callbacks are posted through it so that collections and bound
    /// properties are only touched on the UI thread.
    /// </summary>
    private readonly Dispatcher _ui = System.Windows.Application.Current.Dispatcher;
    /// <summary>
    /// Throttles typing notices in OnDraftChanged. Its default value is far in the past, so the
    /// first keystroke always sends.
    /// </summary>
    private DateTime _lastTypingSent;
    /// <summary>
    /// Set only by OnTick from system idle time. It is kept apart from _manualAway so that coming
    /// back from idle does not clear an away status the user chose; presence reports Away while
    /// either flag is true.
    /// </summary>
    private bool _autoAway;

    public TransferManager Transfers { get; }

    // The chat screen keeps three live views of the same peers: recent chats, addressbook and online users.
    public ObservableCollection<PeerViewModel> AllPeers { get; } = new();
    public ICollectionView Conversations { get; }
    public ICollectionView Contacts { get; }
    public ICollectionView OnlineUsers { get; }

    public bool IsWindowActive { get; set; }

    /// <summary>
    /// Raised when a new message is added to the currently selected conversation, whether sent,
    /// queued as a file, or received.
    /// </summary>
    public event Action<MessageViewModel>? MessageAdded;
    /// <summary>
    /// Carries the reason text the server supplies with a forced logout.
    /// </summary>
    public event Action<string>? LoggedOut;
    /// <summary>
    /// Passed null for the summary of store-and-forward messages, and passed the peer when a
    /// notification for one conversation is clicked.
    /// </summary>
    public event Action<PeerViewModel?>? ShowWindowRequested;

    public MainViewModel(ApiClient api, MeDto me, string token)
    {
        _api = api;
        _me = me;
        // The outbox and the transfer manager are both scoped to the signed-in user's id.
        _outbox = new Outbox(me.Id);
        Transfers = new TransferManager(api, me.Id);
        Transfers.UploadCompleted += OnUploadCompleted;
        // Marshalled back to the UI thread because transfers complete away from it.
        Transfers.DownloadCompleted += vm => _ui.InvokeAsync(() => vm.RaiseFileState());
        Transfers.Notify += (title, text) => _ui.InvokeAsync(() => App.Tray?.Notify(title, text));

        // Only peers with a conversation, ordered by SortTicks and re-filtered as soon as
        // HasConversation changes.
        Conversations = MakeView(nameof(PeerViewModel.HasConversation), nameof(PeerViewModel.SortTicks),
            p => p.HasConversation, nameof(PeerViewModel.HasConversation));
        // The sort is left empty here because ApplyContactSort installs it. OnlineOnly is read
        // inside the filter but is not a live property, so its setter refreshes this view itself.
        Contacts = MakeView(null, null,
            p => p.IsContact && (!OnlineOnly || p.IsOnline), nameof(PeerViewModel.IsContact), nameof(PeerViewModel.Presence));
        // Online users, sorted by name, with peers you blocked dropped live as soon as
        // IsBlockedByMe turns true.
        OnlineUsers = MakeView(null, nameof(PeerViewModel.DisplayName),
            p => p.IsOnline && !p.IsBlockedByMe, nameof(PeerViewModel.Presence), nameof(PeerViewModel.IsBlockedByMe));
        // Must run after Contacts is assigned, since it casts and edits that view.
        ApplyContactSort();

        _hub = new ChatConnection(api.BaseUrl, token);
        // Runs again on every Connected event, so the full sync after a reconnect is repeated.
        _hub.Connected += () => _ui.InvokeAsync(OnConnectedAsync);
        // Only the status changes on disconnect. Peers and messages stay in memory until the next
        // sync refreshes them.
        _hub.Disconnected += () => _ui.InvokeAsync(() => { IsConnected = false; ConnectionText = "Reconnecting…"; UpdateTray(); });
        _hub.MessageReceived += m => _ui.InvokeAsync(() => OnMessageReceivedAsync(m));
        _hub.MessageStatus += r => _ui.InvokeAsync(() => OnReceipt(r));
        _hub.MessageDeleted += id => _ui.InvokeAsync(() => OnDeleted(id));
        _hub.Presence += p => _ui.InvokeAsync(() => OnPresenceAsync(p));
        _hub.Typing += id => _ui.InvokeAsync(() => OnTyping(id));
        _hub.ForceLogout += r => _ui.InvokeAsync(() => LoggedOut?.Invoke(r));
        _hub.ProfileChanged += p => _ui.InvokeAsync(() => OnProfileChanged(p));

        // Not started here; Start begins both the hub and this timer.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();

        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Each change to SearchText restarts this timer, so the search runs once, 350 ms after the
        // last keystroke. The handler stops the timer first so that it does not repeat.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RunSearchAsync(); };

        // Not awaited. It uses the MeDto passed in, which OnConnectedAsync and SetMe may later
        // replace.
        LoadMyAvatarAsync();
    }

    public void Start()
    {
        // The constructor only wires handlers; no connection, timer or tray update happens until
        // this is called.
        _hub.Start();
        _timer.Start();
        UpdateTray();
    }

    private ICollectionView MakeView(string? liveSortProp, string? sortProp,
        Predicate<PeerViewModel> filter, params string[] liveFilter)
    {
        // Every view wraps the same AllPeers list, so changing a property on a peer is reflected
        // in whichever views match it.
        var view = new ListCollectionView(AllPeers) { Filter = o => filter((PeerViewModel)o) };
        // Live filtering re-runs the filter for a peer when one of the named properties changes.
        // Other properties the filter reads only take effect on a Refresh.
        view.IsLiveFiltering = true;
        foreach (var p in liveFilter) view.LiveFilteringProperties.Add(p);
        if (sortProp is not null)
        {
            view.SortDescriptions.Add(new SortDescription(sortProp, ListSortDirection.Ascending));
            view.IsLiveSorting = true;
            view.LiveSortingProperties.Add(sortProp);
        }
        return view;
    }

    private MeDto _me;
    public MeDto Me { get => _me; private set { if (Set(ref _me, value)) Raise(nameof(MyInitial), nameof(MyStatusText)); } }
    /// <summary>
    /// Falls back to "?" for an empty or null name; otherwise it takes the upper-cased first
    /// character, so "anna" gives "A".
    /// </summary>
    public string MyInitial => string.IsNullOrEmpty(Me.DisplayName) ? "?" : char.ToUpper(Me.DisplayName[0]).ToString();

    private BitmapImage? _myAvatar;
    public BitmapImage? MyAvatar { get => _myAvatar; private set => Set(ref _myAvatar, value); }

    private bool _manualAway;
    /// <summary>
    /// The order of checks decides the text: a lost connection shows ConnectionText (such as
    /// "Reconnecting…") even for a hidden user, and hidden wins over away. For example, connected,
    /// not hidden and idle gives "Away".
    /// </summary>
    public string MyStatusText => !IsConnected ? ConnectionText : Me.HideStatus ? "Appear offline" : _manualAway || _autoAway ? "Away" : "Online";
    /// <summary>
    /// HideStatus is not reflected here; UpdateTray passes it to the tray separately.
    /// </summary>
    public Presence MyPresence => !IsConnected ? Presence.Offline : _manualAway || _autoAway ? Presence.Away : Presence.Online;

    private bool _isConnected;
    public bool IsConnected { get => _isConnected; private set { if (Set(ref _isConnected, value)) Raise(nameof(MyStatusText), nameof(MyPresence)); } }

    private string _connectionText = "Connecting…";
    public string ConnectionText { get => _connectionText; private set { if (Set(ref _connectionText, value)) Raise(nameof(MyStatusText)); } }

    // Filled from /api/limits once connected; defaults keep the UI usable before then.
    private ServerLimits _limits = new(Limits.AbsoluteMaxFileSize, Limits.AbsoluteMaxMessageLength, [], 30, 60);
    public ServerLimits ServerLimits => _limits;
    /// <summary>
    /// Stays at the local default until the server limits arrive, and drives both DraftCounter and
    /// DraftTooLong.
    /// </summary>
    public int MaxMessageLength => _limits.MaxMessageLength;

    private PeerViewModel? _selected;
    public PeerViewModel? Selected
    {
        get => _selected;
        set
        {
            // Set returns false when the same peer is selected again, so reselecting neither
            // clears the draft nor reloads the chat.
            if (!Set(ref _selected, value)) return;
            Raise(nameof(HasSelection), nameof(SelectedMessages));
            // Drafts are not kept per conversation; switching chats discards the text.
            Draft = "";
            // Not awaited. It loads the first history page if needed and then marks the chat read.
            if (value is not null) OpenChatAsync(value);
        }
    }
    public bool HasSelection => Selected is not null;
    public ObservableCollection<MessageViewModel>? SelectedMessages => Selected?.Messages;

    private string _draft = "";
    public string Draft
    {
        get => _draft;
        // Every edit also feeds the typing-notice throttle in OnDraftChanged.
        set { if (Set(ref _draft, value)) { Raise(nameof(DraftCounter), nameof(DraftTooLong)); OnDraftChanged(); } }
    }
    /// <summary>
    /// Uses N0 grouping, for example "1,234 / 4,000" under an English culture.
    /// </summary>
    public string DraftCounter => $"{Draft.Length:N0} / {MaxMessageLength:N0}";
    public bool DraftTooLong => Draft.Length > MaxMessageLength;

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!Set(ref _searchText, value)) return;
            Raise(nameof(IsSearching));
            _searchTimer.Stop();
            // Text that becomes blank clears results at once instead of waiting for the debounce.
            if (IsSearching) _searchTimer.Start();
            else SearchResults.Clear();
        }
    }
    /// <summary>
    /// Whitespace-only text does not count as searching.
    /// </summary>
    public bool IsSearching => SearchText.Trim().Length > 0;

    private ObservableCollection<PeerViewModel> _searchResults = new();
    /// <summary>
    /// RunSearchAsync replaces the whole collection rather than editing it, so the setter raises a
    /// change for the binding.
    /// </summary>
    public ObservableCollection<PeerViewModel> SearchResults { get => _searchResults; private set => Set(ref _searchResults, value); }

    public bool OnlineOnly
    {
        get => AppSettings.Current.OnlineOnly;
        // Persisted immediately, and Contacts is refreshed by hand because OnlineOnly is not one
        // of that view's live filter properties.
        set { AppSettings.Current.OnlineOnly = value; AppSettings.Current.Save(); Contacts.Refresh(); Raise(nameof(OnlineOnly)); }
    }
    public string ContactSort
    {
        get => AppSettings.Current.ContactSort;
        set { AppSettings.Current.ContactSort = value; AppSettings.Current.Save(); ApplyContactSort(); Raise(nameof(ContactSort)); }
    }

    /// <summary>
    /// Recomputed on every read. Upsert raises it whenever a peer's UnreadCount changes.
    /// </summary>
    public int TotalUnread => AllPeers.Sum(p => p.UnreadCount);

    private void ApplyContactSort()
    {
        var view = (ListCollectionView)Contacts;
        // DeferRefresh turns the clear and re-add into a single re-sort instead of one per change.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.LiveSortingProperties.Clear();
            // "Latest" sorts by SortTicks; any other setting value falls back to DisplayName.
            var prop = ContactSort == "Latest" ? nameof(PeerViewModel.SortTicks) : nameof(PeerViewModel.DisplayName);
            view.SortDescriptions.Add(new SortDescription(prop, ListSortDirection.Ascending));
            view.IsLiveSorting = true;
            view.LiveSortingProperties.Add(prop);
        }
    }

    // ---------------------------------------------------------------- connection

    private async Task OnConnectedAsync()
    {
        // Status is shown as online before the sync starts. The whole sync sits in one try, so a
        // failure at any step logs and skips every later step, including the outbox flush and
        // resuming transfers.
        IsConnected = true;
        ConnectionText = "Online";
        UpdateTray();
        try
        {
            // Fetched first, so that length checks and file limits use the server's values before
            // anything else runs.
            _limits = await _api.GetAsync<ServerLimits>("/api/limits");
            Raise(nameof(MaxMessageLength), nameof(DraftCounter), nameof(DraftTooLong));
            Me = await _api.GetAsync<MeDto>("/api/me");

            var conversations = await _api.GetAsync<List<ConversationDto>>("/api/conversations");
            foreach (var c in conversations)
            {
                var p = Upsert(c.Peer);
                // The server's unread count overwrites whatever was counted locally before the
                // reconnect.
                p.UnreadCount = c.UnreadCount;
                if (c.LastMessage is not null)
                {
                    // The last message is used only for the sidebar preview and time; it is not
                    // put into Messages, which fill on first open.
                    var last = MessageViewModel.From(c.LastMessage, Me.Id);
                    p.LastMessageText = last.Preview;
                    p.LastMessageUtc = last.SentUtc;
                }
            }
            // Contacts and online users are merged through Upsert, so a user in several lists
            // still maps to one peer.
            foreach (var c in await _api.GetAsync<List<UserDto>>("/api/contacts")) Upsert(c);
            foreach (var c in await _api.GetAsync<List<UserDto>>("/api/users/online")) Upsert(c);

            // Anything the server is still holding for us, store-and-forward.
            var pending = await _api.GetAsync<List<MessageDto>>("/api/messages/undelivered");
            // Added without notifications or unread increments, because the conversation list
            // above already supplied the unread counts.
            foreach (var m in pending) await AddIncomingAsync(m, notify: false, countUnread: false);
            if (pending.Count > 0)
            {
                // All pending ids are acknowledged in one call, and only after every message has
                // been added.
                await _hub.AckDeliveredAsync(pending.Select(m => m.Id).ToArray());
                if (!IsWindowActive)
                    App.Tray?.Notify("ChatApp", $"You have {pending.Count} new message(s).", () => ShowWindowRequested?.Invoke(null));
            }

            // The open chat is re-fetched so that status changes missed while disconnected show
            // up.
            if (Selected is not null) await RefreshOpenChatAsync(Selected);
            await FlushOutboxAsync();
            Transfers.ResumeAll();
            // A new connection does not know about away set earlier, so it is sent again if either
            // flag is set.
            if (_manualAway || _autoAway) await _hub.SetAwayAsync(true);
            UpdateTray();
        }
        catch (Exception ex)
        {
            Log.Error("Sync after connect", ex);
        }
    }

    private PeerViewModel Upsert(UserDto u)
    {
        // A new peer is hooked once so that changes to its unread count bubble up to TotalUnread
        // and the tray badge.
        if (!_peers.TryGetValue(u.Id, out var p))
        {
            p = new PeerViewModel(u.Id);
            _peers[u.Id] = p;
            p.Apply(u);
            p.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(p.UnreadCount)) { Raise(nameof(TotalUnread)); UpdateTray(); } };
            AllPeers.Add(p);
            LoadAvatarAsync(p);
        }
        else
        {
            // Read before Apply overwrites it. The avatar is reloaded when the user newly has one,
            // or had one whose image never loaded; for example, false before and true now triggers
            // a load.
            var hadAvatar = p.HasAvatar;
            p.Apply(u);
            if (u.HasAvatar && (!hadAvatar || p.Avatar is null)) LoadAvatarAsync(p);
            // A removed avatar clears the cached image immediately.
            if (!u.HasAvatar) p.Avatar = null;
        }
        return p;
    }

    private async Task<PeerViewModel?> GetPeerAsync(Guid id)
    {
        // Known peers are returned without a request; unknown ids are fetched and registered
        // through Upsert.
        if (_peers.TryGetValue(id, out var p)) return p;
        try
        {
            var u = await _api.GetAsync<UserDto>($"/api/users/{id}");
            return Upsert(u);
        }
        catch (Exception ex)
        {
            Log.Error("Loading user", ex);
            // Callers treat null as "drop the event", so a message from a user who cannot be
            // loaded is not shown.
            return null;
        }
    }

    private async Task LoadAvatarAsync(PeerViewModel p)
    {
        // Peers without an avatar never issue a request.
        if (!p.HasAvatar) return;
        var bytes = await _api.GetBytesAsync($"/api/users/{p.Id}/avatar");
        p.Avatar = ToImage(bytes);
    }

    private async Task LoadMyAvatarAsync()
    {
        MyAvatar = Me.HasAvatar ? ToImage(await _api.GetBytesAsync($"/api/users/{Me.Id}/avatar")) : null;
    }

    private static BitmapImage? ToImage(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // after this method.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes at 96 pixels wide to keep avatar memory small regardless of the uploaded
            // size.
            img.DecodePixelWidth = 96;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Freezing makes the image read-only and usable from threads other than the one that
            // created it.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- search and users

    private async Task RunSearchAsync()
    {
        var q = SearchText.Trim();
        // Queries shorter than two characters clear the results without calling the server.
        if (q.Length < 2) { SearchResults.Clear(); return; }
        try
        {
            var users = await _api.GetAsync<List<UserDto>>("/api/users/search?q=" + Uri.EscapeDataString(q));
            // If the text changed while the request was running, these results are stale and are
            // dropped.
            if (q != SearchText.Trim()) return; // a newer search is underway
            // Results go through Upsert, so they are the same instances shown in the other lists.
            SearchResults = new ObservableCollection<PeerViewModel>(users.Select(Upsert));
        }
        catch (ApiException ex)
        {
            Log.Info("Search failed: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- messages

    private async Task OpenChatAsync(PeerViewModel peer)
    {
        // The first page is loaded only once per peer; later pages come from the view calling
        // LoadOlderAsync.
        if (!peer.HistoryLoaded) await LoadOlderAsync(peer);
        await MarkReadAsync(peer);
    }

    public async Task MarkReadAsync(PeerViewModel peer)
    {
        // Skips the hub call when there is no unread count and every incoming message is already
        // Read.
        if (peer.UnreadCount == 0 && !peer.Messages.Any(m => !m.IsMine && m.State != MessageState.Read)) return;
        peer.UnreadCount = 0;
        // Incoming messages are marked read locally before the hub call, so the UI does not wait
        // on the network.
        foreach (var m in peer.Messages.Where(m => !m.IsMine)) m.State = MessageState.Read;
        await _hub.MarkReadAsync(peer.Id);
    }

    /// <summary>Pages further back in the conversation. Returns how many new ones arrived.</summary>
    public async Task<int> LoadOlderAsync(PeerViewModel peer)
    {
        // Returns 0 while a load is running, or when a full load has already shown that there is
        // nothing older.
        if (peer.LoadingHistory || (peer.HistoryLoaded && !peer.HasMoreHistory)) return 0;
        peer.LoadingHistory = true;
        try
        {
            // Messages still Sending carry local timestamps and do not exist on the server, so
            // they are excluded when choosing the paging cursor. Min over an empty list gives
            // null.
            var oldest = peer.Messages.Where(m => m.State != MessageState.Sending).Select(m => (DateTime?)m.SentUtc).Min();
            var url = $"/api/messages/{peer.Id}?take=50";
            // The first load sends no cursor and gets the newest 50. Later loads ask for the 50
            // before the oldest message held.
            if (peer.HistoryLoaded && oldest is not null)
                url += $"&before={oldest.Value.ToUniversalTime():O}";
            var messages = await _api.GetAsync<List<MessageDto>>(url);
            int added = 0;
            foreach (var dto in messages)
            {
                if (peer.Messages.Any(m => m.Id == dto.Id)) continue;
                // An upload already tracked by the transfer manager is reused, so progress
                // bindings stay on one object.
                var vm = Transfers.Find(dto.Id) ?? MessageViewModel.From(dto, Me.Id);
                vm.Update(dto);
                AttachLocalFile(vm);
                // Insert in time order without reshuffling the ones we already have.
                InsertSorted(peer, vm);
                added++;
            }
            // Only on first load are local pending uploads and unsent outbox items merged in,
            // skipping any whose id is already listed.
            if (!peer.HistoryLoaded)
            {
                foreach (var vm in Transfers.PendingUploads(peer.Id).Where(u => !peer.Messages.Contains(u)))
                    InsertSorted(peer, vm);
                foreach (var o in _outbox.All().Where(o => o.PeerId == peer.Id && peer.Messages.All(m => m.Id != o.Id)))
                    InsertSorted(peer, new MessageViewModel(o.Id, peer.Id, mine: true) { Text = o.Text, SentUtc = o.CreatedUtc, State = MessageState.Sending });
            }
            // A full page means more may exist. If exactly 50 remain, the next call returns none
            // and then clears the flag.
            peer.HasMoreHistory = messages.Count == 50;
            peer.HistoryLoaded = true;
            return added;
        }
        catch (ApiException ex)
        {
            Log.Info("History load failed: " + ex.Message);
            return 0;
        }
        finally { peer.LoadingHistory = false; }
    }

    private async Task RefreshOpenChatAsync(PeerViewModel peer)
    {
        try
        {
            // Only the newest page is re-read: existing messages are updated in place, missing
            // ones are inserted, and the paging state is left alone.
            var messages = await _api.GetAsync<List<MessageDto>>($"/api/messages/{peer.Id}?take=50");
            foreach (var dto in messages)
            {
                var existing = peer.Messages.FirstOrDefault(m => m.Id == dto.Id);
                if (existing != null) existing.Update(dto);
                else
                {
                    var vm = MessageViewModel.From(dto, Me.Id);
                    AttachLocalFile(vm);
                    InsertSorted(peer, vm);
                }
            }
            // The chat is marked read only when the window is active, so messages that arrived
            // while away stay unread.
            if (IsWindowActive) await MarkReadAsync(peer);
        }
        catch (ApiException ex)
        {
            Log.Info("Refresh failed: " + ex.Message);
        }
    }

    /// <summary>Picks up a download queued from the context menu, or one still recorded from before.</summary>
    private void AttachLocalFile(MessageViewModel vm)
    {
        // Text messages have no file and are left untouched.
        if (vm.FileId is null) return;
        Transfers.Attach(vm);
        if (vm.LocalPath is null)
        {
            // A file downloaded in an earlier session is linked to its path when the transfer
            // manager still records it.
            var path = Transfers.DownloadedPath(vm.FileId.Value);
            if (path is not null) vm.LocalPath = path;
        }
    }

    private static void InsertSorted(PeerViewModel peer, MessageViewModel vm)
    {
        var list = peer.Messages;
        // Scans back from the end because new messages are usually the latest. Equal times go
        // after existing ones. For example, with times 1, 3 and 5, inserting 4 stops at index 2.
        int i = list.Count;
        while (i > 0 && list[i - 1].SentUtc > vm.SentUtc) i--;
        list.Insert(i, vm);
        peer.SetLastMessage(vm);
    }

    /// <summary>Queues the current draft for delivery; returns an error to show, or null.</summary>
    public string? Send()
    {
        // The selected peer is read once, so a selection change during this method cannot redirect
        // the message.
        var peer = Selected;
        // Only trailing whitespace is removed and counted toward the limit. Whitespace-only input
        // returns null without any error.
        var text = Draft.TrimEnd();
        if (peer is null || text.Trim().Length == 0) return null;
        if (text.Length > MaxMessageLength)
            return $"The message is too long. The limit is {MaxMessageLength:N0} characters; yours has {text.Length:N0}.";
        if (peer.IsBlockedByMe) return "You blocked this user. Unblock them to send messages.";

        // Writing to the outbox first means a failed or offline send is retried later. The
        // client-made id is reused by every retry and matched when the server replies.
        var item = new Outbox.Item(Guid.NewGuid(), peer.Id, text, DateTime.UtcNow);
        _outbox.Add(item);

        var vm = new MessageViewModel(item.Id, peer.Id, mine: true) { Text = text, SentUtc = item.CreatedUtc, State = MessageState.Sending };
        peer.Messages.Add(vm);
        peer.SetLastMessage(vm);
        Draft = "";
        MessageAdded?.Invoke(vm);
        // Not awaited. If a flush is already running, this one returns at once and the running
        // loop picks up the new item, because it re-reads the outbox on each pass.
        _ = FlushOutboxAsync();
        return null;
    }

    /// <summary>Sends anything that could not be delivered while offline or reconnecting.</summary>
    private async Task FlushOutboxAsync()
    {
        // A zero timeout makes a second caller give up instead of waiting, so only one loop sends
        // at a time and message order is kept.
        if (!await _flushLock.WaitAsync(0)) return;
        try
        {
            // Always takes the first remaining item; only success or a hub refusal removes it.
            while (_outbox.All().FirstOrDefault() is { } item)
            {
                // Stops while offline; the next connect calls this again.
                if (!_hub.IsConnected) break;
                var peer = _peers.GetValueOrDefault(item.PeerId);
                var vm = peer?.Messages.FirstOrDefault(m => m.Id == item.Id);
                try
                {
                    var dto = await _hub.SendMessageAsync(item.Id, item.PeerId, item.Text);
                    _outbox.Remove(item.Id);
                    if (vm != null) { vm.Update(dto); vm.Error = null; }
                }
                catch (Microsoft.AspNetCore.SignalR.HubException ex)
                {
                    // The server refused it for good (for example a blocked user); stop retrying.
                    _outbox.Remove(item.Id);
                    // Keeps the text after the last "HubException: " marker, which is 14
                    // characters long. For example, "...HubException: You are blocked" becomes
                    // "You are blocked".
                    var msg = ex.Message.Contains("HubException: ")
                        ? ex.Message[(ex.Message.LastIndexOf("HubException: ") + 14)..]
                        : ex.Message;
                    if (vm != null) { vm.State = MessageState.Failed; vm.Error = msg; }
                }
                catch (Exception ex)
                {
                    Log.Info("Send deferred: " + ex.Message);
                    // Any other error leaves the item at the head of the outbox and ends the loop,
                    // so later items never jump ahead of it.
                    break;
                }
            }
        }
        finally { _flushLock.Release(); }
    }
    private readonly SemaphoreSlim _flushLock = new(1);

    /// <summary>Queues files for upload; returns the names that were rejected locally.</summary>
    public string? SendFiles(IEnumerable<string> paths)
    {
        var peer = Selected;
        if (peer is null) return null;
        // Each path is checked locally in turn: folders and files over the size limit, empty or of
        // a blocked type are reported, and paths that no longer exist are skipped silently.
        if (peer.IsBlockedByMe) return "You blocked this user. Unblock them to send files.";
        var rejected = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path)) { rejected.Add(Path.GetFileName(path) + ": folders cannot be sent; zip it first."); continue; }
            var info = new FileInfo(path);
            if (!info.Exists) continue;
            if (info.Length > _limits.MaxFileSizeBytes)
                rejected.Add($"{info.Name} is {Format.Size(info.Length)}. The limit is {Format.Size(_limits.MaxFileSizeBytes)} per file.");
            else if (info.Length == 0)
                rejected.Add(info.Name + " is empty.");
            else if (_limits.BlockedExtensions.Contains(info.Extension.ToLowerInvariant()))
                rejected.Add(info.Name + ": files of type " + info.Extension + " are not allowed.");
            else
            {
                // Only files that pass every check are queued, and each becomes its own message in
                // the chat right away.
                var vm = Transfers.QueueUpload(info.FullName, peer.Id);
                peer.Messages.Add(vm);
                peer.SetLastMessage(vm);
                MessageAdded?.Invoke(vm);
            }
        }
        // Rejections come back as one line per file, or null when everything was queued.
        return rejected.Count > 0 ? string.Join(Environment.NewLine, rejected) : null;
    }

    private void OnUploadCompleted(MessageViewModel vm, MessageDto dto) => _ui.InvokeAsync(() =>
    {
        // Copies the server's id, state and file data onto the local message, then refreshes its
        // file buttons.
        vm.Update(dto);
        vm.RaiseFileState();
        if (_peers.TryGetValue(vm.PeerId, out var peer)) peer.SetLastMessage(vm);
    });

    private void OnDraftChanged()
    {
        if (Selected is null || Draft.Length == 0) return;
        // Sends at most one typing notice every three seconds: keystrokes at 0 s, 1 s, 2 s and 3.5
        // s send at 0 s and 3.5 s.
        if (DateTime.UtcNow - _lastTypingSent < TimeSpan.FromSeconds(3)) return;
        _lastTypingSent = DateTime.UtcNow;
        _ = _hub.TypingAsync(Selected.Id);
    }

    private async Task OnMessageReceivedAsync(MessageDto m)
    {
        await AddIncomingAsync(m, notify: true, countUnread: true);
        // Only messages addressed to this user are acknowledged; echoes of our own messages are
        // not.
        if (m.ReceiverId == Me.Id) await _hub.AckDeliveredAsync(new[] { m.Id });
    }

    private async Task AddIncomingAsync(MessageDto m, bool notify, bool countUnread)
    {
        // The peer is the other side of the message, whichever direction it went.
        var peerId = m.SenderId == Me.Id ? m.ReceiverId : m.SenderId;
        var peer = await GetPeerAsync(peerId);
        if (peer is null) return;
        // A message from the peer ends their typing indicator.
        peer.IsTyping = false;

        var existing = peer.Messages.FirstOrDefault(x => x.Id == m.Id);
        MessageViewModel vm;
        if (existing is not null)
        {
            existing.Update(m);
            vm = existing;
        }
        else
        {
            vm = MessageViewModel.From(m, Me.Id);
            AttachLocalFile(vm);
            // If history has not been loaded yet, the message is not inserted, because the first
            // history load will fetch it. The sidebar preview is still updated.
            if (peer.HistoryLoaded) InsertSorted(peer, vm);
            peer.SetLastMessage(vm);
        }
        // Our own messages from another session stop here: they are never counted as unread or
        // notified.
        if (vm.IsMine) return;

        bool viewing = ReferenceEquals(Selected, peer) && IsWindowActive;
        // A message in the chat being viewed is marked read at once; otherwise only a genuinely
        // new message raises the unread count.
        if (viewing)
            await MarkReadAsync(peer);
        else if (existing is null && countUnread)
            peer.UnreadCount++;

        if (ReferenceEquals(Selected, peer) && existing is null)
            MessageAdded?.Invoke(vm);

        var settings = AppSettings.Current;
        // Auto-download applies only to files that are still available, not yet saved and within
        // the size cap. With AutoDownloadMaxMB of 10, the cap is 10,485,760 bytes.
        if (vm.IsFile && vm.FileAvailable && !vm.HasLocalFile && settings.AutoDownload
            && vm.FileSize <= settings.AutoDownloadMaxMB * 1024L * 1024L)
            Download(vm);

        // Muted peers and the chat being viewed produce no tray message, sound or window flash.
        if (notify && !viewing && !settings.IsMuted(peer.Id))
        {
            var text = vm.IsFile ? $"📎 {vm.FileName} ({vm.FileSizeText})" : vm.Text ?? "";
            App.Tray?.Notify(peer.DisplayName, text, () => ShowWindowRequested?.Invoke(peer));
            if (settings.Sound) System.Media.SystemSounds.Asterisk.Play();
            App.FlashMainWindow();
        }
    }

    private void OnReceipt(ReceiptDto r)
    {
        if (!_peers.TryGetValue(r.PeerId, out var peer)) return;
        var ids = r.MessageIds.ToHashSet();
        foreach (var m in peer.Messages.Where(m => m.IsMine && ids.Contains(m.Id)))
            if (r.State > m.State || m.State == MessageState.Failed) m.State = r.State;
    }

    private void OnDeleted(Guid id)
    {
        // The message's peer is not known, so every conversation is scanned.
        foreach (var peer in _peers.Values)
        {
            var m = peer.Messages.FirstOrDefault(x => x.Id == id);
            if (m is not null)
            {
                // The entry stays as a deleted placeholder, and the sidebar preview changes only
                // if it was the last message.
                m.IsDeleted = true;
                m.Text = null;
                if (peer.Messages.LastOrDefault() == m) peer.LastMessageText = m.Preview;
            }
        }
    }

    private async Task OnPresenceAsync(PresenceDto p)
    {
        // Our own presence events are ignored; our status comes from local state.
        if (p.UserId == Me.Id) return;
        if (_peers.TryGetValue(p.UserId, out var peer))
        {
            peer.Presence = p.Presence;
            peer.LastSeenUtc = p.LastSeenUtc;
            // Going offline also clears any typing indicator.
            if (p.Presence == Presence.Offline) peer.IsTyping = false;
        }
        else if (p.Presence != Presence.Offline)
        {
            // Someone new came online; they will appear in the online list on next sync anyway.
            await GetPeerAsync(p.UserId);
        }
    }

    private void OnTyping(Guid id)
    {
        if (!_peers.TryGetValue(id, out var peer)) return;
        // Each notice extends the indicator by four seconds; OnTick turns it off once that time
        // has passed.
        peer.TypingUntil = DateTime.UtcNow.AddSeconds(4);
        peer.IsTyping = true;
    }

    private void OnProfileChanged(ProfileChangedDto d)
    {
        // Changes to our own profile arrive through SetMe, so they are ignored here.
        if (d.UserId == Me.Id) return;
        if (!_peers.TryGetValue(d.UserId, out var peer)) return;
        peer.DisplayName = d.DisplayName;
        peer.StatusLine = d.StatusLine;
        peer.HasAvatar = d.HasAvatar;
        // The image is reloaded whenever the user has an avatar, since the picture itself may have
        // changed.
        if (d.HasAvatar) LoadAvatarAsync(peer); else peer.Avatar = null;
    }

    private void OnTick()
    {
        var now = DateTime.UtcNow;
        // Clears indicators whose four-second window has passed since the last typing notice.
        foreach (var p in _peers.Values.Where(p => p.IsTyping && p.TypingUntil < now))
            p.IsTyping = false;

        // AwayMinutes is clamped to at least one, so a setting of 0 still needs a minute of
        // inactivity.
        bool idle = Native.IdleTime() >= TimeSpan.FromMinutes(Math.Max(1, AppSettings.Current.AwayMinutes));
        // Acts only on changes. The hub is not told when manual away already keeps the status at
        // Away.
        if (idle != _autoAway)
        {
            _autoAway = idle;
            if (!_manualAway) _ = _hub.SetAwayAsync(idle);
            Raise(nameof(MyStatusText), nameof(MyPresence));
            UpdateTray();
        }
    }

    // ---------------------------------------------------------------- actions

    public async Task SetStatusAsync(string status)
    {
        try
        {
            // Appearing offline is stored as a privacy setting, so it survives sign-in and is seen by everyone.
            var hide = status == "Hidden";
            // "Hidden" is stored through the privacy call, which also resends the other two
            // privacy settings unchanged. The call is made only when the hidden state actually
            // changes.
            if (hide != Me.HideStatus)
                Me = await _api.PutAsync<MeDto>("/api/me/privacy", new PrivacyRequest(hide, Me.HideLastSeen, Me.SendReadReceipts));

            // Any status other than "Away" clears manual away; idle away can still keep the user
            // away.
            _manualAway = status == "Away";
            await _hub.SetAwayAsync(_manualAway || _autoAway);
            Raise(nameof(MyStatusText), nameof(MyPresence));
            UpdateTray();
        }
        catch (ApiException ex) { MessageBox.Show(ex.Message, "ChatApp"); }
    }

    public void SetMe(MeDto me)
    {
        // Replaces the profile, then refreshes the avatar and tray to match it.
        Me = me;
        LoadMyAvatarAsync();
        UpdateTray();
    }

    /// <summary>
    /// The tray gets presence, the hidden flag and the unread total together.
    /// </summary>
    public void UpdateTray() => App.Tray?.Update(MyPresence, Me.HideStatus, TotalUnread);

    public async Task ToggleContactAsync(PeerViewModel p)
    {
        try
        {
            if (p.IsContact) await _api.DeleteAsync($"/api/contacts/{p.Id}");
            else await _api.PostAsync($"/api/contacts/{p.Id}");
            // Flipped only after the server accepts the change, and the Contacts view re-filters
            // live on IsContact.
            p.IsContact = !p.IsContact;
        }
        catch (ApiException ex) { MessageBox.Show(ex.Message, "ChatApp"); }
    }

    public async Task ToggleBlockAsync(PeerViewModel p)
    {
        try
        {
            if (p.IsBlockedByMe) await _api.DeleteAsync($"/api/blocks/{p.Id}");
            else await _api.PostAsync($"/api/blocks/{p.Id}");
            // Flipped only after the server accepts the change. OnlineUsers re-filters live on
            // this flag, and Send and SendFiles refuse while it is set.
            p.IsBlockedByMe = !p.IsBlockedByMe;
        }
        catch (ApiException ex) { MessageBox.Show(ex.Message, "ChatApp"); }
    }

    public async Task<string?> DeleteMessageAsync(MessageViewModel m, bool forAll)
    {
        try
        {
            // Our own unsent or failed messages never reached the server, so they are dropped from
            // the outbox and any upload is cancelled instead of calling the API.
            if ((m.State is MessageState.Sending or MessageState.Failed) && m.IsMine)
            {
                _outbox.Remove(m.Id);
                if (m.IsFile) await Transfers.CancelAsync(m.Id);
            }
            else await _api.DeleteAsync($"/api/messages/{m.Id}?forAll={forAll.ToString().ToLowerInvariant()}");

            // Delete-for-all keeps a placeholder in the chat; delete-for-me removes the entry from
            // the list.
            if (forAll) { m.IsDeleted = true; m.Text = null; }
            else if (_peers.TryGetValue(m.PeerId, out var peer)) peer.Messages.Remove(m);
            return null;
        }
        catch (ApiException ex) { return ex.Message; }
    }

    public void Download(MessageViewModel m, string? targetPath = null)
    {
        if (m.FileName is null) return;
        if (targetPath is null)
        {
            var folder = AppSettings.Current.DownloadFolder;
            // GetFileName drops any directory parts of the sender's name. Empty names, "." and
            // ".." are refused, so the target cannot leave the download folder.
            var name = Path.GetFileName(m.FileName);
            if (string.IsNullOrWhiteSpace(name) || name is "." or "..") return;
            // UniquePath is given the full target, so an existing file is not overwritten.
            targetPath = TransferManager.UniquePath(Path.Combine(folder, name));
        }
        Transfers.QueueDownload(m, targetPath);
    }

    private static readonly HashSet<string> RiskyExtensions = new()
        { ".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs", ".js", ".jse", ".wsf", ".reg", ".lnk", ".hta", ".jar" };

    /// <summary>Opens a file someone sent you. Programs and scripts can do real harm, so they get a warning first.</summary>
    public void Open(MessageViewModel m)
    {
        if (!m.HasLocalFile) return;
        // For listed extensions the dialog defaults to No, so only an explicit Yes opens the file.
        if (RiskyExtensions.Contains(m.Extension) && MessageBox.Show(
            $"{m.FileName} is a program or script. Opening it can harm your computer if it is not " +
            "from someone you trust.\n\nOpen it anyway?", "Security warning",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Shell execute opens the file with its associated program; errors are shown in a dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(m.LocalPath!) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "ChatApp"); }
    }

    public static void OpenFolder(MessageViewModel m)
    {
        if (!m.HasLocalFile) return;
        // The /select switch opens Explorer with the downloaded file highlighted.
        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{m.LocalPath}\"");
    }

    public async Task LogoutAsync()
    {
        // A failed server logout is only logged, so local sign-out still goes ahead.
        try { await _api.PostAsync("/api/auth/logout"); } catch (Exception ex) { Log.Info("Logout call failed: " + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped before the hub is disposed, so a late tick does not reach a closed
        // connection.
        _timer.Stop();
        await _hub.DisposeAsync();
    }
}
