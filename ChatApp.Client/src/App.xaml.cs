using System.Windows;
using ChatApp.Client.Services;
using ChatApp.Client.ViewModels;
using ChatApp.Client.Views;
using ChatApp.Shared;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ChatApp.Client;

public partial class App : Application
{
    /// <summary>HttpClient + SignalR. MUST be the same instance the ViewModels use, or the token won't have taken effect.</summary>
    public static ApiClient Api { get; } = new();

    public static TrayService? Tray { get; private set; }
    public static MainViewModel? Session { get; private set; }
    public static MainWindow? MainWin { get; private set; }

    /// <summary>Only one copy of us per user: the mutex and the show signal are named after the user.</summary>
    private const string InstanceName = "ChatApp.SingleInstance";
    private Mutex? _mutex;
    private EventWaitHandle? _showSignal;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _mutex = new Mutex(true, $"{InstanceName}.{Environment.UserName}", out var first);
        if (!first)
        {
            // Ask the running copy to come forward. If we can't reach it, just quietly bow out.
            try { EventWaitHandle.OpenExisting($"{InstanceName}.Show.{Environment.UserName}").Set(); } catch { }
            Shutdown();
            return;
        }

        // A show signal from a second copy brings the running window forward.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $"{InstanceName}.Show.{Environment.UserName}");
        var watcher = new Thread(() => { while (_showSignal.WaitOne()) Dispatcher.Invoke(() => ShowMain(null)); })
        { IsBackground = true };
        watcher.Start();

        DispatcherUnhandledException += (_, ex) =>
        { Log.Error("Unhandled UI exception", ex.Exception); MessageBox.Show($"Something went wrong: {ex.Exception.Message}", "ChatApp", MessageBoxButton.OK, MessageBoxImage.Error); ex.Handled = true; };
        TaskScheduler.UnobservedTaskException += (_, ex) => { Log.Error("Unobserved task exception", ex.Exception); ex.SetObserved(); };

        Log.Info($"Starting ChatApp {Updater.CurrentVersion}");
        AppSettings.Load();
        ApplyTheme(AppSettings.Current.Theme);
        StartupManager.Apply(AppSettings.Current.StartWithWindows);

        Tray = new TrayService();
        Tray.OpenRequested  += () => ShowMain(null);
        Tray.ExitRequested  += ExitApp;
        Tray.StatusRequested += s => { if (Session != null) _ = Session.SetStatusAsync(s); };

        var s = AppSettings.Current;
        Api.Configure(s.ServerUrl, null);
        Api.Unauthorized += () => Dispatcher.InvokeAsync(() => EndSession("Your session has ended. Please sign in again.", callServer: false));

        // Before anything else - a broken build should not be allowed to log in and set up a Voice session.
        if (!await Updater.CheckAsync(s.ServerUrl, false)) return;     // it's shutting us down

        // Started at logon: go straight to the tray if the user asked for that.
        var minimized = e.Args.Contains("--startup") && s.StartMinimized;

        var token = TokenStore.Load();
        if (token is not null)
        {
            Api.Configure(s.ServerUrl, token);
            try { var me = await Api.GetAsync<MeDto>("/api/me"); StartSession(token, me, minimized); return; }
            // Server's down, not us: don't punish them with a login screen while we wait for it to come back.
            catch (ApiException ex) when (ex.IsNetwork && s.CachedMe is not null) { StartSession(token, s.CachedMe, minimized); return; }
            // Only a refusal from the server voids the saved sign-in; a server error or no network
            // keeps it for the next start.
            catch (ApiException ex) { if (ex.Status < System.Net.HttpStatusCode.InternalServerError) TokenStore.Clear(); Api.Configure(s.ServerUrl, null); }
        }

        ShowLogin(null);
    }

    public static void ApplyTheme(string theme)
    {
        // The brushes the XAML uses, so everything follows along.
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        { Source = new Uri(theme == "Dark" ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative) };
    }

    public static void ShowLogin(string? message)
    {
        var login = new LoginWindow(message);
        login.Show();
        login.Activate();
    }

    public static void StartSession(string token, MeDto me, bool minimized = false)
    {
        var s   = AppSettings.Current;
        s.CachedMe = me; s.LastUserName = me.UserName; s.Save();

        Api.Configure(s.ServerUrl, token);

        Session = new MainViewModel(Api, me, token);
        Session.LoggedOut   += reason => EndSession(reason, callServer: false);
        Session.ShowWindowRequested += ShowMain;

        MainWin = new MainWindow(Session);
        if (!minimized) MainWin.Show();      // otherwise straight to the tray, quietly
        Session.Start();                     // connect + voice, NOT before we have a token
    }

    /// <summary>Everything funnels through here: it must bring the window up even when it's sitting
    /// in the tray, and optionally select a peer.</summary>
    public static void ShowMain(PeerViewModel? peer)
    {
        if (MainWin is null)
        {
            // No main window while signed out: bring the login window forward instead.
            foreach (Window w in Current.Windows) if (w is LoginWindow) { w.Show(); w.Activate(); }
            return;
        }
        MainWin.Show();                                                  // out of the tray first
        // Still minimised just looks like 'nothing happened': come out of the tray AND onto the screen.
        if (MainWin.WindowState == WindowState.Minimized) MainWin.WindowState = WindowState.Normal;
        MainWin.Activate();
        if (peer != null && Session is not null)
        {
            Session.SearchText = "";
            Session.Selected = peer;
        }
    }

    /// <summary>Tell the user a message has arrived while the window is visible but not active.</summary>
    public static void FlashMainWindow()
    {
        if (MainWin is { IsVisible: true, IsActive: false }) Native.Flash(MainWin);
    }

    public static async void EndSession(string message, bool callServer = false)
    {
        if (Session is null) return;                         // already handled (e.g. 401 then Closed)
        var vm = Session; Session = null;

        if (callServer) await vm.LogoutAsync();              // we clicked it - log THIS device out

        TokenStore.Clear();
        AppSettings.Current.CachedMe = null; AppSettings.Current.Save();
        Api.Configure(AppSettings.Current.ServerUrl, null);  // any request that was still in flight now 401s quietly

        MainWin?.CloseForReal();
        MainWin = null;
        await vm.DisposeAsync();
        Tray?.Update(Presence.Offline, false, 0);            // and reset the tray when logging out
        ShowLogin(message);
    }

    public static async void ExitApp()
    {
        if (_exiting) return;                                // two Exit clicks in quick succession would dispose twice
        _exiting = true;
        if (Session != null) await Session.DisposeAsync();
        Tray?.Dispose();
        Current.Shutdown();
    }

    static bool _exiting;
}
