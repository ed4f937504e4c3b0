/*
 * UI state for one chat message: From and Update copy the server's fields, while file-transfer
 * flags, local path and preview stay local. Many properties are computed, so each setter re-raises
 * its dependents by name when Set reports a change. RaiseFileState refreshes the whole group of
 * file-related flags at once. Update lets State only move forward, except out of Sending or
 * Failed.
 */
using System.Collections.Generic;
using System.IO;
using ChatApp.Shared;

namespace ChatApp.Client.ViewModels;

/// <summary>
/// One chat message as the UI sees it. Built from a <see cref="MessageDto"/>;
/// file transfer state (progress/paused) is local-only.
/// </summary>
public class MessageViewModel : ObservableObject
{
    public MessageViewModel(Guid id, Guid peerId, bool mine)
    {
        Id = id;
        PeerId = peerId;
        IsMine = mine;
    }

    public Guid Id { get; }

    /// <summary>Conversation partner: receiver of my own messages, sender of incoming ones.</summary>
    public Guid PeerId { get; }

    public bool IsMine { get; }

    private string _text;
    /// <summary>
    /// Preview and HasText derive from Text, so they are re-raised with it.
    /// </summary>
    public string Text { get => _text; set { if (Set(ref _text, value)) Raise(nameof(Preview), nameof(HasText)); } }

    public bool HasText => !string.IsNullOrEmpty(Text) && !IsDeleted;

    private bool _deleted;
    /// <summary>
    /// Deletion hides both text and file, so every property that checks IsDeleted is refreshed.
    /// </summary>
    public bool IsDeleted { get => _deleted; set { if (Set(ref _deleted, value)) Raise(nameof(HasText), nameof(IsFile), nameof(Preview)); } }

    private MessageState _state = MessageState.Sending;
    public MessageState State
    {
        get => _state;
        // CanOpen is included because, for own messages, opening waits until State has left
        // Sending.
        set { if (Set(ref _state, value)) Raise(nameof(StateGlyph), nameof(StateTooltip), nameof(IsRead), nameof(CanOpen)); }
    }

    public bool IsRead => State == MessageState.Read;

    /// <summary>
    /// Delivered and Read share a glyph and IsRead tells them apart; incoming messages show no
    /// glyph at all.
    /// </summary>
    public string StateGlyph => IsMine ? State switch
    {
        MessageState.Sending => "🕓",
        MessageState.Sent => "✓",
        MessageState.Delivered => "✓✓",
        MessageState.Read => "✓✓",
        _ => "⚠"
    } : "";

    /// <summary>
    /// Any other state, e.g. Failed, shows the Error text, or "Not sent" when there is none.
    /// </summary>
    public string StateTooltip => State switch
    {
        MessageState.Sending => "Sending",
        MessageState.Sent => "Sent",
        MessageState.Delivered => "Delivered",
        MessageState.Read => "Read",
        _ => Error ?? "Not sent"
    };

    private string _error;
    public string Error { get => _error; set { if (Set(ref _error, value)) Raise(nameof(StateTooltip), nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(Error);

    private DateTime _sentUtc;
    public DateTime SentUtc { get => _sentUtc; set { if (Set(ref _sentUtc, value)) Raise(nameof(TimeText)); } }
    public string TimeText => Format.MessageTime(SentUtc);

    /// <summary>
    /// Priority is deleted notice, then file name, then text, with an empty string when all are
    /// absent.
    /// </summary>
    public string Preview => IsDeleted ? "This message was deleted" : FileName is not null ? "📎 " + FileName : Text ?? "";

    // ---------------------------------------------------------------- file --

    public Guid? FileId { get; set; }
    public string FileName { get; set; }
    public long FileSize { get; set; }
    public string Sha256 { get; set; }
    public bool IsFile => FileName is not null && !IsDeleted;

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    public string FileSizeText => Format.Size(FileSize);
    /// <summary>
    /// A null FileName gives an empty extension, so IsImage is false and FileIcon falls back to 📎.
    /// </summary>
    public string Extension => Path.GetExtension(FileName ?? "").ToLowerInvariant();
    public bool IsImage => ImageExtensions.Contains(Extension);
    public string FileIcon => Extension switch
    {
        ".pdf" => "📕",
        ".doc" or ".docx" or ".txt" or ".rtf" => "📄",
        ".xls" or ".xlsx" or ".csv" => "📊",
        ".ppt" or ".pptx" => "📙",
        ".zip" or ".rar" or ".7z" => "🗜",
        ".mp3" or ".wav" or ".m4a" => "🎵",
        ".mp4" or ".mkv" or ".mov" or ".avi" => "🎬",
        ".exe" or ".msi" or ".bat" or ".cmd" => "⚙",
        _ => IsImage ? "🖼" : "📎"
    };

    private bool _fileAvailable = true;
    public bool FileAvailable { get => _fileAvailable; set { if (Set(ref _fileAvailable, value)) RaiseFileState(); } }

    private string _localPath;
    public string LocalPath
    {
        get => _localPath;
        // Clearing the cached bitmap makes ImagePreview reload from the new path on its next read.
        set { if (Set(ref _localPath, value)) { _preview = null; RaiseFileState(); Raise(nameof(Preview), nameof(ImagePreview)); } }
    }

    /// <summary>
    /// The file's existence is checked on every read, so changes on disk are only noticed when
    /// RaiseFileState re-notifies.
    /// </summary>
    public bool HasLocalFile => LocalPath is not null && File.Exists(LocalPath);

    private bool _isTransferring;
    public bool IsTransferring { get => _isTransferring; set { if (Set(ref _isTransferring, value)) RaiseFileState(); } }

    private bool _isPaused;
    public bool IsPaused { get => _isPaused; set { if (Set(ref _isPaused, value)) RaiseFileState(); } }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private string _transferText;
    public string TransferText { get => _transferText; set { if (Set(ref _transferText, value)) Raise(nameof(FileStatusText)); } }

    public bool ShowProgress => IsTransferring || IsPaused;
    public bool CanDownload => IsFile && !IsMine && FileAvailable && !HasLocalFile && !IsTransferring && !IsPaused;
    /// <summary>
    /// An incoming file opens once downloaded; an own file opens only after leaving Sending.
    /// </summary>
    public bool CanOpen => IsFile && HasLocalFile && !IsTransferring && !IsPaused && (!IsMine || State != MessageState.Sending);
    public bool CanPause => IsTransferring && !IsPaused;
    public bool CanResume => IsPaused;
    public bool CanCancel => IsTransferring || IsPaused;

    /// <summary>
    /// Unavailability wins only when no local copy exists; otherwise TransferText shows, else
    /// "Downloaded" for an incoming file that is on disk.
    /// </summary>
    public string FileStatusText =>
        !FileAvailable && !HasLocalFile ? "File no longer available" :
        TransferText ?? (IsMine ? "" : HasLocalFile ? "Downloaded" : "");

    private System.Windows.Media.ImageSource _preview;
    public System.Windows.Media.ImageSource ImagePreview
    {
        get
        {
            // The bitmap is built once and cached; while transferring, or after a load failure, it
            // stays null so a later read tries again.
            if (_preview is null && IsImage && HasLocalFile && !IsTransferring)
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image into memory so the file isn't left locked, the
                    // 280-pixel decode keeps a small thumbnail, and Freeze allows use across
                    // threads.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 280;
                    bmp.UriSource = new Uri(LocalPath!);
                    bmp.EndInit();
                    bmp.Freeze();
                    _preview = bmp;
                }
                catch { }
            }
            return _preview;
        }
    }

    public void RaiseFileState() => Raise(
        nameof(CanDownload), nameof(CanOpen), nameof(CanPause), nameof(CanResume), nameof(CanCancel),
        nameof(ShowProgress), nameof(FileStatusText), nameof(HasLocalFile), nameof(ImagePreview));

    /// <summary>Builds a row from a server message.</summary>
    public static MessageViewModel From(MessageDto dto, Guid me)
    {
        var mine = dto.SenderId == me;
        var vm = new MessageViewModel(dto.Id, mine ? dto.ReceiverId : dto.SenderId, mine);
        vm.Update(dto);
        return vm;
    }

    /// <summary>Refreshes from a server message, keeping local-only state.</summary>
    public void Update(MessageDto dto)
    {
        Text = dto.Text;
        SentUtc = dto.SentUtc;
        IsDeleted = dto.DeletedForAll;
        if (dto.File is not null)
        {
            FileId = dto.File.Id;
            FileName = dto.File.FileName;
            FileSize = dto.File.Size;
            Sha256 = dto.File.Sha256;
            FileAvailable = dto.File.Available;
            // These file fields are plain auto-properties without notification, so their
            // dependents are raised together here.
            Raise(nameof(IsFile), nameof(FileName), nameof(FileSizeText), nameof(IsImage), nameof(FileIcon), nameof(Preview));
        }
        // Timestamps map to the furthest state reached: read beats delivered, which beats sent.
        var state = dto.ReadUtc is not null ? MessageState.Read
            : dto.DeliveredUtc is not null ? MessageState.Delivered
            : MessageState.Sent;
        // This relies on MessageState's declared order: a local Read stays Read if the server copy
        // shows only Delivered, while Sending or Failed is always replaced because the server copy
        // proves the message arrived.
        if (state > State || State == MessageState.Failed || State == MessageState.Sending)
        {
            State = state;
        }
    }
}
