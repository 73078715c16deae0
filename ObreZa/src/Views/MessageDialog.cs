/*
 * Builds a small themed dialog in code: a symbol, wrapped selectable text and a right-aligned row
 * of buttons. Open builds the dialog and hands back a task. A Closed handler completes the task
 * with the result of the last button clicked, or with the default when the window was closed any
 * other way. Show discards the task. AskAsync returns it to the caller.
 */
using Avalonia.Layout;
using Avalonia.Media;
using ObreZa.Foundation;
using ObreZa.Resources;

namespace ObreZa.Views;

public enum MessageBoxButton { OK }

public enum MessageBoxImage { Warning, Question }

public enum MessageBoxResult { OK, Yes, No }

/// <summary>A small dialog: a symbol, a text and a row of buttons.</summary>
public static class MessageDialog
{
    /// <summary>
    /// With no owner the dialog gets its own taskbar entry and is centred on the screen.
    /// </summary>
    public static void Show(string text, string title, MessageBoxButton button, MessageBoxImage image) =>
        Show(null, text, title, button, image);

    /// <summary>Shows the message and returns at once; modal over <paramref name="owner"/> when it is open.</summary>
    public static void Show(Window? owner, string text, string title, MessageBoxButton button, MessageBoxImage image) =>
        _ = Open(owner, title, text, image, MessageBoxResult.OK, [(Strings.Common_Close, MessageBoxResult.OK)]);

    /// <summary>The button chosen; closing the dialog otherwise gives <paramref name="default"/>.</summary>
    public static Task<MessageBoxResult> AskAsync(Window owner, string title, string text, MessageBoxImage image,
        MessageBoxResult @default, params (string Text, MessageBoxResult Result)[] buttons) =>
        Open(owner, title, text, image, @default, buttons);

    static Task<MessageBoxResult> Open(Window? owner, string title, string text, MessageBoxImage image,
        MessageBoxResult @default, (string Text, MessageBoxResult Result)[] buttons)
    {
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        // Starts as the default, so closing from the title bar or with Escape yields @default.
        var chosen = @default;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, result) in buttons)
        {
            // Every button whose result equals @default becomes the Enter button and is styled as
            // the accent.
            var button = new Button { Content = label, MinWidth = 88, IsDefault = result == @default };
            if (result == @default) button.Classes.Add("accent");
            // chosen is set before Close, because the Closed handler reads it.
            button.Click += (_, _) => { chosen = result; window.Close(); };
            row.Children.Add(button);
        }
        var symbol = new TextBlock
        {
            Text = image == MessageBoxImage.Warning ? "⚠" : "?",
            FontSize = 28,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The colour is bound to a theme resource key, so it follows theme changes.
        Palette.Brush(symbol, TextBlock.ForegroundProperty,
            image == MessageBoxImage.Warning ? "SystemFillColorCautionBrush" : "AccentTextFillColorPrimaryBrush");
        var body = new DockPanel();
        DockPanel.SetDock(row, Dock.Bottom);
        DockPanel.SetDock(symbol, Dock.Left);
        // A DockPanel docks its children in the order they were added and fills the rest with the
        // last one. The buttons take the bottom, the symbol takes the left, and the text takes the
        // remaining space.
        body.Children.Add(row);
        body.Children.Add(symbol);
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new(16, 4, 0, 20) });
        window.Content = new Border { Padding = new(24, 20), Child = body };
        AppIcons.Apply(window);

        var done = new TaskCompletionSource<MessageBoxResult>();
        // The task completes on any close. TrySetResult tolerates a second completion.
        window.Closed += (_, _) => done.TrySetResult(chosen);
        // The dialog is modal only over an owner that is showing. A hidden or missing owner gets a
        // free-standing window. The task from ShowDialog is ignored, because the result comes
        // through done.
        if (owner is { IsVisible: true }) _ = window.ShowDialog(owner);
        else window.Show();
        return done.Task;
    }
}
