/*
 * Maps binding values to view properties for XAML: booleans, nulls or empty strings, presence
 * states and a "mine" flag become visibility, brushes and alignment. The LinkText attached
 * property rebuilds a TextBlock's inlines each time its text changes, splitting the text into
 * plain runs and clickable hyperlinks found by a URL pattern.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using ChatApp.Shared;

namespace ChatApp.Client;

public class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is true) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is Visibility v && v == Visibility.Visible) ^ Invert;
}

public class NullToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is null || (value is string s && s.Length == 0)) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public class PresenceToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other Presence, or a value that is not a Presence, falls back to the offline brush.
        var key = value is Presence p ? p switch
        {
            Presence.Online => "OnlineBrush",
            Presence.Away   => "AwayBrush",
            _               => "OfflineBrush",
        } : "OfflineBrush";

        // Looking the key up on each conversion picks up whichever theme dictionary is merged at
        // that moment.
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Mine → right, theirs → left.</summary>
public class MineToAlignmentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Attached property: renders a message with its URLs turned into links that open in the browser.</summary>
public static partial class LinkText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(LinkText),
            new PropertyMetadata(null, OnTextChanged));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    // http/https plus bare 'www.' - people write both.
    [GeneratedRegex(@"(https?://[^\s<>""]+|www\.[^\s<>""]+)", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRx();

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets other than a TextBlock are left untouched.
        if (d is not System.Windows.Controls.TextBlock tb) return;
        tb.Inlines.Clear();
        // Null text just clears the block.
        var s = e.NewValue as string ?? "";

        int last = 0;
        foreach (Match m in UrlRx().Matches(s))
        {
            if (m.Index > last) tb.Inlines.Add(new Run(s[last..m.Index]));

            // Full stops and brackets get swallowed by the pattern - give them back.
            var url = m.Value.TrimEnd('.', ',', ')', ';', '!', '?');
            // Only the target gains the scheme; the link still shows the text as typed.
            var target = url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url;

            var link = new Hyperlink(new Run(url)) { ToolTip = target };
            link.SetResourceReference(Hyperlink.ForegroundProperty, "AccentBrush");
            // A failure to launch the browser is swallowed.
            link.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); } catch { } };
            tb.Inlines.Add(link);

            last = m.Index + url.Length;
        }
        if (last < s.Length) tb.Inlines.Add(new Run(s[last..]));
    }
}
