using System.Drawing;
using System.Windows.Forms;
using ChatApp.Shared;

namespace ChatApp.Client.Services;

/// <summary>The notification-area icon: open, status, exit, and balloons for new messages.</summary>
public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private Action? _balloonClick;

    public event Action? OpenRequested;
    public event Action? ExitRequested;
    /// <summary>"Online", "Away" or "Hidden".</summary>
    public event Action<string>? StatusRequested;

    public TrayService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open ChatApp", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Online", null, (_, _) => StatusRequested?.Invoke("Online"));
        menu.Items.Add("Away", null, (_, _) => StatusRequested?.Invoke("Away"));
        menu.Items.Add("Appear offline", null, (_, _) => StatusRequested?.Invoke("Hidden"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "ChatApp", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
        _icon.BalloonTipClicked += (_, _) => (_balloonClick ?? (() => OpenRequested?.Invoke()))();
    }

    public void Update(Presence presence, bool hidden, int unread)
    {
        var status = hidden ? "Appear offline" : presence.ToString();
        var text = unread > 0 ? $"ChatApp · {status} · {unread} unread" : $"ChatApp · {status}";
        // A tray tooltip holds at most 63 characters.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Notify(string title, string text, Action? onClick = null)
    {
        _balloonClick = onClick;
        _icon.ShowBalloonTip(5000, title, string.IsNullOrEmpty(text) ? " " : text, ToolTipIcon.None);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
