using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media;

namespace ObreZa.Views;

/// <summary>Small pieces every window uses.</summary>
public static class Ui
{
    public static FontFamily Monospace { get; } = new("DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace");

    /// <summary>Shows the window, restores it when minimised and brings it to the front.</summary>
    public static void Present(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// A drop-down of labelled values with <paramref name="current"/> selected (else the first);
    /// <paramref name="changed"/> hears each value the user picks.
    /// </summary>
    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T? current, Action<T> changed, double width = 260)
    {
        var list = items.ToList();
        var box = new ComboBox
        {
            ItemsSource = list.Select(item => item.Label).ToList(),
            SelectedIndex = Math.Max(0, list.FindIndex(item => EqualityComparer<T>.Default.Equals(item.Value, current))),
            Width = width,
        };
        // Subscribed after the first selection, so building the box reports nothing.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) changed(list[box.SelectedIndex].Value); };
        return box;
    }

    public static void CopyText(Control control, string text) =>
        _ = TopLevel.GetTopLevel(control)?.Clipboard?.SetTextAsync(text);
}

/// <summary>Theme brushes that follow light and dark.</summary>
public static class Palette
{
    public static void Brush(Control control, AvaloniaProperty property, string resourceKey) =>
        control.Bind(property, control.GetResourceObservable(resourceKey));
}
