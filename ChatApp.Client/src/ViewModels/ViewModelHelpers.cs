/*
 * Supplies shared view-model plumbing: a change-notification base, static formatters and a
 * delegate-backed command. Set assigns a backing field and raises PropertyChanged only when the
 * value actually differs. The formatters turn byte counts, time spans and UTC timestamps into
 * local display strings. RelayCommand wraps delegates and ties its CanExecuteChanged to WPF's
 * CommandManager requery.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ChatApp.Client.Services;
using ChatApp.Shared;

namespace ChatApp.Client.ViewModels;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false and raises nothing when the value equals the field under the default comparer;
    /// the caller's member name fills name, so a setter calling Set(ref _x, value) raises its own
    /// property name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }
    protected void Raise(params string[] names)
    {
        foreach (var n in names)
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}

/// <summary>Display formatting (size, durations, timestamps).</summary>
public static class Format
{
    /// <summary>
    /// Thresholds are checked largest first, so 3072 bytes gives "3 KB" and 1048576 gives "1.0 MB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.00} GB",
        >= 1024L * 1024 => $"{bytes / (1024d * 1024):0.0} MB",
        >= 1024 => $"{bytes / 1024d:0} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// Above an hour the minutes are the remainder, so 90 minutes gives "1h 30m"; below a minute
    /// the seconds are floored at 1, so a zero span shows "1s".
    /// </summary>
    public static string Duration(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" :
        t.TotalMinutes >= 1 ? $"{t.Minutes}m {t.Seconds}s" : $"{Math.Max(1, t.Seconds)}s";

    /// <summary>
    /// Compares the local date with today's date: today shows the time, the day before shows a
    /// word, and dates in the same year drop the year.
    /// </summary>
    public static string ShortTime(DateTime utc)
    {
        var l = utc.ToLocalTime();
        var now = DateTime.Today;
        if (l.Date == now) return l.ToString("h:mm tt");
        if (l.Date == now.AddDays(-1)) return "Yesterday";
        if (l.Year == now.Year) return l.ToString("d MMM");
        return l.ToString("d MMM yyyy");
    }

    public static string MessageTime(DateTime utc)
    {
        var l = utc.ToLocalTime();
        return l.Date == DateTime.Today ? l.ToString("h:mm tt") : l.ToString("d MMM, h:mm tt");
    }

    public static string LastSeen(DateTime? utc)
    {
        if (utc is null) return "Offline";
        var l = utc.Value.ToLocalTime();
        var now = DateTime.Today;
        if (l.Date == now) return $"Last seen today at {l:h:mm tt}";
        if (l.Date == now.AddDays(-1)) return $"Last seen yesterday at {l:h:mm tt}";
        return $"Last seen {l:d MMM} at {l:h:mm tt}";
    }
}

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _can;
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    { _execute = execute; _can = canExecute; }
    public event EventHandler? CanExecuteChanged
    {
        // Forwarding subscriptions to RequerySuggested lets WPF re-query CanExecute on its own
        // input events; the command never raises the event itself.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    /// <summary>
    /// With no predicate supplied, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}
