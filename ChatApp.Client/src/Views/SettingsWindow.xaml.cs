/*
 * Fills its controls from the signed-in user in MainViewModel and from the local
 * AppSettings.Current, then writes each section back through its own button handler. Profile,
 * avatar, privacy, password and account requests go to the server through App.Api; when the server
 * returns a MeDto, it is handed to the view model with SetMe. Local preferences are stored only by
 * Save settings, after validation. The do-not-disturb choice and the theme take effect at once,
 * without that save. A failed server call raises ApiException, whose message is shown in a warning
 * box.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ChatApp.Client.Services;
using ChatApp.Client.ViewModels;
using ChatApp.Shared;
using Microsoft.Win32;

namespace ChatApp.Client.Views;

public partial class SettingsWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Stays true until the constructor ends, so setting Dnd.SelectedIndex below does not run
    /// Dnd_SelectionChanged, which would write a mute time and save settings while the form is only
    /// being filled in.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        var me = vm.Me;
        var s = AppSettings.Current;

        DisplayName.Text = me.DisplayName;
        StatusLine.Text = me.StatusLine ?? "";
        // Email and mobile are appended only when not null, so a user "ann" with an email but no
        // phone gets "User name: @ann · Email: …".
        AccountInfo.Text = "User name: @" + me.UserName + (me.Email != null ? " · Email: " + me.Email : "") +
                           (me.Phone != null ? " · Mobile: " + me.Phone : "");
        ShowAvatar();

        HideStatus.IsChecked = me.HideStatus;
        HideLastSeen.IsChecked = me.HideLastSeen;
        ReadReceipts.IsChecked = me.SendReadReceipts;

        Sound.IsChecked = s.Sound;
        // The combo box always opens on its first item; any mute still running is shown by
        // UpdateDndInfo from the stored MutedUntilUtc instead.
        Dnd.SelectedIndex = 0;
        UpdateDndInfo();

        DownloadFolder.Text = s.DownloadFolder;
        AutoDownload.IsChecked = s.AutoDownload;
        AutoDownloadMB.Text = s.AutoDownloadMaxMB.ToString();
        StartWithWindows.IsChecked = s.StartWithWindows;
        StartMinimized.IsChecked = s.StartMinimized;
        AwayMinutes.Text = s.AwayMinutes.ToString();

        (s.Theme == "Dark" ? ThemeDark : ThemeLight).IsChecked = true;

        // ToString(3) shows three version parts, such as 2.1.0.
        About.Text = $"ChatApp {Updater.CurrentVersion.ToString(3)} · Server: {s.ServerUrl} · File limit: {Format.Size(vm.ServerLimits.MaxFileSizeBytes)}";
        // From here on, Dnd changes made by the user are handled.
        _loading = false;
    }

    /// <summary>
    /// The initial is always set; the image element is made visible with a brush only when MyAvatar
    /// is not null, and collapsed otherwise.
    /// </summary>
    private void ShowAvatar()
    {
        AvatarInitial.Text = _vm.MyInitial;
        if (_vm.MyAvatar != null)
        {
            AvatarImage.Fill = new ImageBrush(_vm.MyAvatar) { Stretch = Stretch.UniformToFill };
            AvatarImage.Visibility = Visibility.Visible;
        }
        else
        {
            AvatarImage.Visibility = Visibility.Collapsed;
        }
    }

    private void Error(string message) => MessageBox.Show(this, message, "ChatApp", MessageBoxButton.OK, MessageBoxImage.Warning);
    private void Info(string message) => MessageBox.Show(this, message, "ChatApp", MessageBoxButton.OK, MessageBoxImage.Information);

    // --- profile ---

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both fields are trimmed, and the MeDto returned by the server replaces the current
            // user.
            _vm.SetMe(await App.Api.PutAsync<MeDto>("/api/me/profile", new UpdateProfileRequest(DisplayName.Text.Trim(), StatusLine.Text.Trim())));
            Info("Profile saved.");
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private async void ChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
            Title = "Choose a profile picture"
        };
        if (dialog.ShowDialog(this) != true) return;
        var info = new FileInfo(dialog.FileName);
        // The 1 MB limit is 1,048,576 bytes and is checked before any upload.
        if (info.Length > 1024 * 1024) { Error("Choose an image up to 1 MB."); return; }

        try
        {
            _vm.SetMe(await App.Api.UploadAvatarAsync(dialog.FileName));
            // ShowAvatar reads _vm.MyAvatar again after a 400 ms pause rather than right after
            // SetMe.
            await Task.Delay(400);
            ShowAvatar();
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private async void RemoveAvatar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await App.Api.DeleteAsync("/api/me/avatar");
            // DeleteAsync returns no MeDto, so a copy of the current record with HasAvatar false
            // is set locally.
            _vm.SetMe(_vm.Me with { HasAvatar = false });
            await Task.Delay(200);
            ShowAvatar();
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private async void Privacy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Using == true makes an unchecked or indeterminate box count as false.
            _vm.SetMe(await App.Api.PutAsync<MeDto>("/api/me/privacy",
                new PrivacyRequest(HideStatus.IsChecked == true, HideLastSeen.IsChecked == true, ReadReceipts.IsChecked == true)));
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private void Dnd_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Each item's Tag holds a whole number of minutes; 0 means stop muting.
        if (Dnd.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        var minutes = int.Parse(tag);
        // For example, a Tag of "60" chosen at 14:00 UTC stores 15:00 UTC, and the setting is
        // saved at once.
        AppSettings.Current.MutedUntilUtc = minutes == 0 ? null : DateTime.UtcNow.AddMinutes(minutes);
        AppSettings.Current.Save();
        UpdateDndInfo();
    }

    private void UpdateDndInfo()
    {
        var until = AppSettings.Current.MutedUntilUtc;
        // Text appears only while the stored time is still ahead; a null or past time gives an
        // empty string.
        DndInfo.Text = until is { } u && u > DateTime.UtcNow
            ? $"Notifications are muted until {u.ToLocalTime():h:mm tt, d MMM}."
            : "";
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Where should received files be saved?", InitialDirectory = DownloadFolder.Text };
        if (dialog.ShowDialog(this) == true) DownloadFolder.Text = dialog.FolderName;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Previews the theme right away; it is stored only when Save settings runs.
        App.ApplyTheme(ThemeDark.IsChecked == true ? "Dark" : "Light");
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Current;
        // Validation comes first, so input such as "0" or "abc" stops the save with nothing
        // changed.
        if (!int.TryParse(AutoDownloadMB.Text, out var mb) || mb < 1) { Error("Enter the auto-download size in MB (1 or more)."); return; }
        if (!int.TryParse(AwayMinutes.Text, out var away) || away < 1) { Error("Enter the Away time in minutes (1 or more)."); return; }

        // Creating the folder also tests that the path can be used; an existing folder passes.
        try { Directory.CreateDirectory(DownloadFolder.Text); }
        catch (Exception ex) { Error("The download folder cannot be used: " + ex.Message); return; }

        s.Sound = Sound.IsChecked == true;
        s.DownloadFolder = DownloadFolder.Text;
        s.AutoDownload = AutoDownload.IsChecked == true;
        s.AutoDownloadMaxMB = mb;
        s.StartWithWindows = StartWithWindows.IsChecked == true;
        s.StartMinimized = StartMinimized.IsChecked == true;
        s.AwayMinutes = away;
        s.Theme = ThemeDark.IsChecked == true ? "Dark" : "Light";
        s.Save();
        // Runs after Save so the stored StartWithWindows value and the applied one match.
        StartupManager.Apply(s.StartWithWindows);
        Info("Settings saved.");
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the new password is accepted; otherwise the result is the message to
        // show.
        var policy = InputRules.Password(NewPassword.Password);
        if (policy != null) { Error(policy); return; }
        try
        {
            await App.Api.PostAsync("/api/me/password", new ChangePasswordRequest(CurrentPassword.Password, NewPassword.Password));
            // The boxes are cleared only after the server accepts the change.
            CurrentPassword.Clear();
            NewPassword.Clear();
            Info("Password changed.");
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The window is closed before EndSession, which gets no message and is told to call the
        // server.
        Close();
        App.EndSession(null, callServer: true);
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        // The password comes from the Account section's field, so it must be typed there first.
        if (string.IsNullOrEmpty(CurrentPassword.Password))
        {
            Error("Type your current password in the Account section first, then click Delete my account.");
            CurrentPassword.Focus();
            return;
        }
        // No is the default button, so pressing Enter does not delete the account.
        if (MessageBox.Show(this,
                "Delete your account permanently? All your messages and files will be removed. This cannot be undone.",
                "Delete account", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            await App.Api.PostAsync("/api/me/delete", new DeleteAccountRequest(CurrentPassword.Password));
            Close();
            // callServer is false because the server has already removed the account.
            App.EndSession("Your account has been deleted.", callServer: false);
        }
        catch (ApiException ex) { Error(ex.Message); }
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear the local cache and the list of downloaded files? Your account, messages and the files themselves stay.",
                "Clear cache", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        try
        {
            // Only files directly in CacheDir are deleted; a failure is logged and the download
            // history is still cleared.
            foreach (var file in Directory.GetFiles(AppPaths.CacheDir)) File.Delete(file);
        }
        catch (Exception ex) { Log.Error("Clearing cache", ex); }

        _vm.Transfers.ClearDownloadHistory();
        Info("Cache cleared.");
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        Process.Start("explorer.exe", AppPaths.LogDir);
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Uses the saved ServerUrl, not any unsaved text from this window.
        await Updater.CheckAsync(AppSettings.Current.ServerUrl, showIfCurrent: true);
    }
}
