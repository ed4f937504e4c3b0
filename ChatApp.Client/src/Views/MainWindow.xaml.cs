/*
 * Code-behind for the main chat window: it binds a MainViewModel to the peer list, chat header,
 * message list, composer and tray behaviour. View-model changes arrive through PropertyChanged and
 * go to ShowList (search and tab state) or OnSelectedChanged (open chat). User actions call
 * view-model methods such as Send, SendFiles, ToggleContactAsync and DeleteMessageAsync, and any
 * error string they return is shown in a message box. The peer list's ItemsSource moves between
 * four collections, and a CollectionChanged subscription moves with it to keep the empty-state
 * text current. Closing only hides the window unless CloseForReal has set its flag first.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ChatApp.Client.Services;
using ChatApp.Client.ViewModels;
using Microsoft.Win32;

namespace ChatApp.Client.Views;

public partial class MainWindow : Window
{
    // Common emoji, in a stable order. Inserted as plain text.
    private static readonly string[] Emojis =
    {
        "😀","😃","😄","😁","😆","😅","😂","🤣","😊","😇","🙂","😉","😍","😘","😋","😜",
        "🤔","🤨","😐","😑","🙄","😏","😴","😎","🤓","😕","😟","😢","😭","😤","😡","🤯",
        "😱","🥳","🤗","🤝","👍","👎","👏","🙌","🙏","💪","👋","👌","✌","🤞","❤","💔",
        "🔥","⭐","✨","🎉","🎂","☕","🍕","✅","❌","⚠","📎","📷","📁","💡","⏰","🚀"
    };

    private readonly MainViewModel _vm;
    /// <summary>
    /// Set only by CloseForReal; while false, OnClosing cancels every close and hides the window
    /// instead.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// Makes the tray notice appear at most once for this window instance.
    /// </summary>
    private bool _toldAboutTray;
    /// <summary>
    /// The peer whose PropertyChanged the header is subscribed to, kept so the handler can be
    /// detached when the selection moves.
    /// </summary>
    private PeerViewModel? _headerPeer;

    public MainWindow(MainViewModel vm)
    {
        // Tab_Checked can fire while InitializeComponent runs, before _vm is assigned, which is
        // why ShowList and Tab_Checked test _vm for null.
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        foreach (var emoji in Emojis)
        {
            var button = new Button
            {
                Content = emoji, FontSize = 18, Width = 36, Height = 36, Padding = new Thickness(0),
                Style = (Style)FindResource("Icon")
            };
            // The foreach variable is fresh for each iteration, so each button's lambda inserts
            // its own emoji.
            button.Click += (_, _) => InsertText(emoji);
            EmojiPanel.Children.Add(button);
        }

        // Index 1 stands for "Latest" and any other stored value selects the first item; the
        // change raises SortBox_SelectionChanged, which writes the chosen item's string Tag back
        // to ContactSort.
        SortBox.SelectedIndex = vm.ContactSort == "Latest" ? 1 : 0;

        vm.PropertyChanged += Vm_PropertyChanged;
        vm.MessageAdded += m =>
        {
            // Auto-scroll happens only for our own messages or when the user is already near the
            // bottom, so reading older history is not interrupted by incoming messages.
            if (m.IsMine || IsNearBottom()) ScrollToBottom();
        };

        ShowList();

        // The view model gets IsWindowActive from both Activated and Deactivated; activation also
        // marks the open conversation read.
        Activated += async (_, _) =>
        {
            _vm.IsWindowActive = true;
            if (_vm.Selected != null) await _vm.MarkReadAsync(_vm.Selected);
        };
        Deactivated += (_, _) => _vm.IsWindowActive = false;

        // Runs before the TextBox inserts pasted content, so files and images can be intercepted
        // and sent instead.
        DataObject.AddPastingHandler(Composer, OnPaste);
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsSearching) or nameof(MainViewModel.SearchResults))
            ShowList();
        else if (e.PropertyName == nameof(MainViewModel.Selected))
            OnSelectedChanged();
    }

    // ---------------------------------------------------------------- lists ---

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // During InitializeComponent both IsLoaded is false and _vm is null, so that early call is
        // skipped.
        if (IsLoaded || _vm != null) ShowList();
    }

    private void ShowList()
    {
        if (PeerList == null || _vm == null) return;

        System.Collections.IEnumerable source;
        string empty;
        if (_vm.IsSearching)
        {
            source = _vm.SearchResults;
            // The hint depends on the trimmed query: "a " trims to length 1 and shows the prompt;
            // "ann" shows "Nobody found." when no results come back.
            empty = _vm.SearchText.Trim().Length < 2 ? "Type at least 2 characters." : "Nobody found.";
        }
        else if (TabContacts.IsChecked == true)
        {
            source = _vm.Contacts;
            empty = "No contacts yet. Search for people and add them with \"Add contact\".";
        }
        else if (TabOnline.IsChecked == true)
        {
            source = _vm.OnlineUsers;
            empty = "Nobody else is online right now.";
        }
        else
        {
            source = _vm.Conversations;
            empty = "No chats yet. Use the Online tab or the search box to find someone.";
        }

        // The contact options row only applies to the Contacts tab outside a search.
        ContactOptions.Visibility = !_vm.IsSearching && TabContacts.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;

        // The old collection is detached before the swap; otherwise every call would leave another
        // subscription behind and stale lists would keep calling UpdateEmpty.
        if (PeerList.ItemsSource is INotifyCollectionChanged old)
            old.CollectionChanged -= List_CollectionChanged;
        PeerList.ItemsSource = source;
        if (source is INotifyCollectionChanged live)
            live.CollectionChanged += List_CollectionChanged;

        // Keeps the open chat highlighted when it is in the new list; if it is not, nothing is
        // selected, and PeerList_SelectionChanged ignores that.
        PeerList.SelectedItem = _vm.Selected;
        EmptyText.Text = empty;
        UpdateEmpty();
    }

    private void List_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmpty();
    }

    private void UpdateEmpty()
    {
        EmptyText.Visibility = PeerList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PeerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only additions are forwarded, so a cleared selection never closes the open chat, and the
        // equality check stops the value OnSelectedChanged pushed into the list from being written
        // back.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is PeerViewModel p && p != _vm.Selected)
            _vm.Selected = p;
    }

    private void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm != null && SortBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            _vm.ContactSort = tag;
    }

    // -------------------------------------------------------------- top bar ---

    private void StatusButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is opened on left click and anchored to the button through PlacementTarget.
        StatusButton.ContextMenu!.PlacementTarget = StatusButton;
        StatusButton.ContextMenu.IsOpen = true;
    }

    private async void Status_Click(object sender, RoutedEventArgs e)
    {
        // Each status menu item carries its status string in Tag.
        await _vm.SetStatusAsync((string)((MenuItem)sender).Tag);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings opens modally; transfers and search windows are modeless and owned by this
        // window.
        new SettingsWindow(_vm) { Owner = this }.ShowDialog();
    }

    private void Transfers_Click(object sender, RoutedEventArgs e)
    {
        new TransfersWindow(_vm) { Owner = this }.Show();
    }

    private void SearchMessages_Click(object sender, RoutedEventArgs e)
    {
        // A null peer is passed here, where SearchInChat_Click passes the open chat.
        new SearchWindow(_vm, null) { Owner = this }.Show();
    }

    // ---------------------------------------------------------- chat header ---

    private void OnSelectedChanged()
    {
        // The subscription moves from the previous peer to the new one, so only the open chat's
        // contact and block changes refresh the header.
        if (_headerPeer != null) _headerPeer.PropertyChanged -= HeaderPeer_PropertyChanged;
        _headerPeer = _vm.Selected;
        if (_headerPeer != null) _headerPeer.PropertyChanged += HeaderPeer_PropertyChanged;

        PeerList.SelectedItem = _vm.Selected;
        UpdateHeader();
        // Deferred to Loaded priority so the message list has been rebuilt for the new peer before
        // scrolling.
        Dispatcher.InvokeAsync(ScrollToBottom, System.Windows.Threading.DispatcherPriority.Loaded);
        Composer.Focus();
    }

    private void HeaderPeer_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PeerViewModel.IsContact) or nameof(PeerViewModel.IsBlockedByMe))
            UpdateHeader();
    }

    private void UpdateHeader()
    {
        var p = _vm.Selected;
        // With no chat selected the header keeps whatever it last showed.
        if (p == null) return;
        ContactButton.Content = p.IsContact ? "✓ Contact" : "+ Add contact";
        ContactButton.ToolTip = p.IsContact ? "Remove from contacts" : "Add to contacts";
        BlockItem.Header = p.IsBlockedByMe ? "Unblock" : "Block";
        // Mute state lives in AppSettings, not on the peer, so no property change refreshes it;
        // More_Click calls UpdateHeader before opening the menu for that reason.
        MuteItem.IsChecked = AppSettings.Current.MutedContacts.Contains(p.Id);
    }

    private async void ToggleContact_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Selected is { } p) await _vm.ToggleContactAsync(p);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        UpdateHeader();
        button.ContextMenu!.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private async void ToggleBlock_Click(object sender, RoutedEventArgs e)
    {
        var p = _vm.Selected;
        if (p == null) return;
        // Only blocking asks for confirmation; unblocking goes straight through.
        if (!p.IsBlockedByMe)
        {
            var r = MessageBox.Show(this,
                $"Block {p.DisplayName}? They will not be able to message you, send you files or see your status.",
                "Block user", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
        }
        await _vm.ToggleBlockAsync(p);
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        var p = _vm.Selected;
        if (p == null) return;
        var s = AppSettings.Current;
        // Remove returns false when the id was absent, in which case it is added, so this toggles;
        // the settings are saved right away either way.
        if (!s.MutedContacts.Remove(p.Id)) s.MutedContacts.Add(p.Id);
        s.Save();
    }

    private void SearchInChat_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Selected is { } p) new SearchWindow(_vm, p) { Owner = this }.Show();
    }

    // -------------------------------------------------------------- messages ---

    private ScrollViewer? MessageScroll => FindScrollViewer(MessageList);

    /// <summary>
    /// Depth-first walk of the visual tree that returns the first ScrollViewer, the element itself
    /// included, or null when none exists.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject d)
    {
        if (d is ScrollViewer s) return s;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(d, i));
            if (found != null) return found;
        }
        return null;
    }

    private bool IsNearBottom()
    {
        var sv = MessageScroll;
        // A missing scroll viewer counts as at the bottom. With ScrollableHeight 1000, offset 930
        // passes (930 >= 920) and offset 900 does not.
        return sv == null || sv.VerticalOffset >= sv.ScrollableHeight - 80;
    }

    private void ScrollToBottom()
    {
        // Deferred so a newly added message is laid out before ScrollToEnd measures the extent.
        Dispatcher.InvokeAsync(() => MessageScroll?.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async void MessageList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Loading older history is triggered only by an upward scroll that reaches the very top.
        if (e.VerticalOffset > 0 || e.VerticalChange >= 0) return;
        // Skips peers with no more history or a load already running, so loads do not overlap.
        if (_vm.Selected is not { HasMoreHistory: true, LoadingHistory: false } p) return;
        var sv = MessageScroll;
        if (sv == null) return;

        // Preserves what the user sees: if the extent grows from 2000 to 2600 after older messages
        // are prepended, the offset becomes 600, keeping the same message at the top.
        double before = sv.ExtentHeight;
        int added = await _vm.LoadOlderAsync(p);
        if (added > 0)
        {
            // Forces layout so ExtentHeight includes the newly added messages before it is read.
            sv.UpdateLayout();
            sv.ScrollToVerticalOffset(sv.ExtentHeight - before);
        }
    }

    /// <summary>
    /// Menu items and file-card buttons inherit their message as DataContext from the item
    /// template; anything else yields null and the handlers do nothing.
    /// </summary>
    private static MessageViewModel? Msg(object sender) =>
        (sender as FrameworkElement)?.DataContext as MessageViewModel;

    // -------------------------------------------------------- message menu ---

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        // File messages with no text copy their file name; if both are null an empty string is
        // copied.
        if (Msg(sender) is { } m) Clipboard.SetText(m.Text ?? m.FileName ?? "");
    }

    private void ShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Msg(sender) is { } m) MainViewModel.OpenFolder(m);
    }

    private async void DeleteForMe_Click(object sender, RoutedEventArgs e)
    {
        if (Msg(sender) is { } m)
        {
            // A returned string is an error message; null means success.
            var error = await _vm.DeleteMessageAsync(m, forAll: false);
            if (error != null) MessageBox.Show(this, error, "ChatApp");
        }
    }

    private async void DeleteForAll_Click(object sender, RoutedEventArgs e)
    {
        if (Msg(sender) is not { } m) return;
        var r = MessageBox.Show(this, "Delete this message for everyone?", "Delete message",
            MessageBoxButton.YesNo);
        if (r != MessageBoxResult.Yes) return;
        var error = await _vm.DeleteMessageAsync(m, forAll: true);
        if (error != null) MessageBox.Show(this, error, "ChatApp");
    }

    // ------------------------------------------------------- file cards ---

    private void Preview_Click(object sender, MouseButtonEventArgs e)
    {
        if (Msg(sender) is { } m) _vm.Open(m);
    }

    private async void FileAction_Click(object sender, RoutedEventArgs e)
    {
        if (Msg(sender) is not { } m) return;
        // The button's Tag selects the action; unknown tags fall through and do nothing.
        switch ((string)((Button)sender).Tag)
        {
            case "download":
                // A null target is passed here, where "saveas" passes the path chosen in the
                // dialog.
                _vm.Download(m, null);
                break;
            case "saveas":
                var dialog = new SaveFileDialog { FileName = m.FileName, Title = "Save file as" };
                // Nothing is downloaded if the dialog is cancelled.
                if (dialog.ShowDialog(this) == true) _vm.Download(m, dialog.FileName);
                break;
            case "open":
                _vm.Open(m);
                break;
            case "folder":
                MainViewModel.OpenFolder(m);
                break;
            case "pause":
                _vm.Transfers.Pause(m.Id);
                break;
            case "resume":
                _vm.Transfers.Resume(m.Id);
                break;
            case "cancel":
                var r = MessageBox.Show(this, $"Cancel the transfer of {m.FileName}?", "Cancel transfer",
                    MessageBoxButton.YesNo);
                if (r == MessageBoxResult.Yes) await _vm.Transfers.CancelAsync(m.Id);
                break;
        }
    }

    // ---------------------------------------------------------- composing ---

    private void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, Shift+Enter adds a newline.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            // Handled in PreviewKeyDown so the TextBox never inserts a newline for a plain Enter.
            e.Handled = true;
            DoSend();
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e) => DoSend();

    private void DoSend()
    {
        var error = _vm.Send();
        if (error != null) MessageBox.Show(this, error, "ChatApp", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Focus returns to the composer whether or not sending failed.
        Composer.Focus();
    }

    private void InsertText(string text)
    {
        // The caret advances by UTF-16 length: inserting 😀 (two chars) at caret 2 in "Hi" leaves
        // the caret at 4, after the emoji.
        int caret = Composer.CaretIndex;
        Composer.Text = Composer.Text.Insert(caret, text);
        Composer.CaretIndex = caret + text.Length;
        Composer.Focus();
    }

    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        EmojiPopup.IsOpen = true;
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Send files (up to 3 GB each)" };
        if (dialog.ShowDialog(this) == true) SendFiles(dialog.FileNames);
    }

    private void SendFiles(IEnumerable<string> paths)
    {
        // Null means every file was accepted; otherwise the returned text is shown as a warning.
        var error = _vm.SendFiles(paths);
        if (error != null) MessageBox.Show(this, error, "Some files were not sent",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ------------------------------------------------------ paste & drag ---

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // With no open chat nothing is intercepted, and the paste proceeds as normal text.
        if (_vm.Selected == null) return;

        if (e.DataObject.GetDataPresent(DataFormats.FileDrop))
        {
            // Cancelling stops the TextBox from pasting the file list as text.
            e.CancelCommand();
            SendFiles((string[])e.DataObject.GetData(DataFormats.FileDrop));
            return;
        }

        // A bitmap is only taken when no Unicode text is offered, so content that carries both
        // pastes as text.
        if (e.DataObject.GetDataPresent(DataFormats.Bitmap) && !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            // The image comes from the system clipboard rather than e.DataObject.
            var image = Clipboard.GetImage();
            if (image == null) return;
            // The timestamp with seconds in the name keeps pastes in different seconds apart; two
            // pastes within the same second get "(1)", "(2)", … so neither overwrites the other.
            var path = TransferManager.UniquePath(Path.Combine(AppPaths.CacheDir, $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}.png"));
            // The PNG is written and the stream closed before SendFiles, so the transfer reads a
            // complete file.
            using (var stream = File.Create(path))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(stream);
            }
            SendFiles(new[] { path });
        }
    }

    private void Chat_DragEnter(object sender, DragEventArgs e)
    {
        bool allowed = _vm.Selected != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        // Copy is offered only when a chat is open and files are dragged; the overlay follows the
        // same rule.
        e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void Chat_DragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void Chat_Drop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // Drops without an open chat or without a string[] file list are ignored.
        if (_vm.Selected != null && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            SendFiles(paths);
    }

    // ------------------------------------------------------------ tray ---

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The close button only hides the window to the tray unless CloseForReal set the flag.
        if (!_reallyClose)
        {
            e.Cancel = true;
            Hide();
            if (!_toldAboutTray)
            {
                // Set even when App.Tray is null, so the notice is never tried again.
                _toldAboutTray = true;
                App.Tray?.Notify("ChatApp is still running",
                    "You stay online and get notifications. Right-click the tray icon to exit.");
            }
        }
        // The base call runs in both branches, so other Closing handlers see e.Cancel as set
        // above.
        base.OnClosing(e);
    }

    public void CloseForReal()
    {
        // The flag must be set before Close so that OnClosing lets the close proceed.
        _reallyClose = true;
        Close();
    }
}
