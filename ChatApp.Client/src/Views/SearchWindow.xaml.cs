/*
 * Searches messages through the server's search endpoint, either within one conversation or across
 * every chat, and lists the hits so that double-clicking one opens that chat in the main window.
 * The constructor fixes which peer the scope checkbox refers to. The button and the Enter key both
 * call one async search, which turns each result into a display row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ChatApp.Client.Services;
using ChatApp.Client.ViewModels;
using ChatApp.Shared;

namespace ChatApp.Client.Views;

/// <summary>
/// Search your messages: the current conversation or across all chats.
/// Double-clicking a result opens that chat.
/// </summary>
public partial class SearchWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly PeerViewModel? _peer;

    public SearchWindow(MainViewModel vm, PeerViewModel? peer)
    {
        InitializeComponent();
        _vm = vm;
        _peer = peer;
        OnlyThisChat.Content = peer != null ? "Only the chat with " + peer.DisplayName : "Only the open chat";
        OnlyThisChat.IsChecked = peer != null; // default to the conversation with whoever's open
        // The box stays usable without a passed peer if the main view has a selected chat, because
        // the search falls back to that selection.
        OnlyThisChat.IsEnabled = peer != null || vm.Selected != null;
        Loaded += (_, _) => Query.Focus();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void Query_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SearchAsync();
    }

    private async Task SearchAsync()
    {
        var q = Query.Text.Trim();
        // A trimmed query shorter than two characters never reaches the server; for example, " a "
        // becomes "a" and is rejected here.
        if (q.Length < 2)
        {
            Status.Text = "Type at least 2 characters.";
            return;
        }
        // A passed peer takes priority over the main window's selection; if the box is unchecked,
        // or neither is set, peerId is left out and all chats are searched.
        var peer = OnlyThisChat.IsChecked == true ? _peer ?? _vm.Selected : null;
        Status.Text = "Searching…";
        try
        {
            var url = $"/api/messages/search?q={Uri.EscapeDataString(q)}" + (peer != null ? $"&peerId={peer.Id}" : "");
            var results = await App.Api.GetAsync<List<MessageSearchResult>>(url);
            Results.ItemsSource = results.Select(r => new Row(
                r.PeerId,
                r.Message.SenderId == _vm.Me.Id ? "You → " + r.PeerName : r.PeerName,
                r.Message.File is { } f ? "📎 " + f.FileName : r.Message.Text ?? "",
                Format.MessageTime(r.Message.SentUtc))).ToList();
            Status.Text = results.Count == 0 ? "No messages found." : $"{results.Count} result(s). Double-click to open the chat.";
        }
        catch (ApiException ex)
        {
            Status.Text = ex.Message;
        }
    }

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Results.SelectedItem is not Row row) return;
        // Rows keep only the peer id, so the peer is looked up again; if it is not found, the
        // double-click does nothing.
        var peer = _vm.AllPeers.FirstOrDefault(p => p.Id == row.PeerId);
        if (peer != null) App.ShowMain(peer);
    }

    public record Row(Guid PeerId, string Who, string Text, string Time);
}
