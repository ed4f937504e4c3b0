/*
 * Lists the user's file transfer history fetched from the server and pairs each item with the path
 * it was downloaded to locally, if any. From the list the user can re-fetch, reveal a downloaded
 * file in Explorer, or start a download. A download builds a fresh message view model for the file
 * and hands it to the main view model. It then watches that view model's property changes to
 * update the status line and to reload the list once a local path appears.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ChatApp.Client.Services;
using ChatApp.Client.ViewModels;
using ChatApp.Shared;

namespace ChatApp.Client.Views;

public partial class TransfersWindow : Window
{
    private readonly MainViewModel _vm;
    public TransfersWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Wraps a history item for binding; the Details suffix reports server unavailability first,
    /// then whether a local path is known.
    /// </summary>
    public record Row(FileHistoryItem Item, string? LocalPath)
    {
        public string FileName => Item.FileName;
        public string Direction => Item.Sent ? "↑" : "↓";
        public string Details =>
            $"{(Item.Sent ? "To" : "From")} {Item.PeerName} · {Format.Size(Item.Size)} · {Item.CreatedUtc.ToLocalTime():d MMM yyyy, h:mm tt} · " +
            (!Item.Available ? "No longer available on server" : LocalPath != null ? "Downloaded" : "Available");
        /// <summary>
        /// Checks the disk on each read, so deleting a downloaded file makes Open unavailable
        /// again.
        /// </summary>
        public bool CanOpen => LocalPath != null && File.Exists(LocalPath);
        /// <summary>
        /// Only received files that are still on the server and not already present on disk can be
        /// downloaded.
        /// </summary>
        public bool CanDownload => Item.Available && !Item.Sent && !CanOpen;
    }

    private async Task LoadAsync()
    {
        Status.Text = "Loading…";
        try
        {
            // Only ApiException is caught, and its message replaces the status text.
            var history = await App.Api.GetAsync<List<FileHistoryItem>>("/api/files/history");
            List.ItemsSource = history.Select(i => new Row(i, _vm.Transfers.DownloadedPath(i.FileId))).ToList();
            Status.Text = history.Count == 0 ? "No files yet." :
                $"{history.Count} file(s). Files are kept on the server for {_vm.ServerLimits.RetentionDays} days.";
        }
        catch (ApiException ex) { Status.Text = ex.Message; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The "/select," argument opens Explorer with the file highlighted; rows without a local
        // path do nothing.
        if ((sender as FrameworkElement)?.DataContext is Row { LocalPath: { } path })
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row { Item: var i }) return;

        // The new message view model carries just the file identity and size that the main view
        // model needs to download it.
        var vm = new MessageViewModel(Guid.NewGuid(), i.PeerId, false)
        {
            FileId = i.FileId,
            FileName = i.FileName,
            FileSize = i.Size
        };
        _vm.Download(vm);

        Status.Text = $"Downloading {i.FileName} to {AppSettings.Current.DownloadFolder}…";
        // Updates are posted through the window's Dispatcher so that status text and list reloads
        // run on the UI thread.
        vm.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName == nameof(MessageViewModel.TransferText) ||
                a.PropertyName == nameof(MessageViewModel.LocalPath))
                Dispatcher.InvokeAsync(async () =>
                {
                    // A set LocalPath takes priority over progress text.
                    if (vm.LocalPath != null)
                        await LoadAsync(); // refresh so Download/Open update
                    else if (vm.TransferText != null)
                        Status.Text = $"{i.FileName}: {vm.TransferText}";
                });
        };
    }
}
