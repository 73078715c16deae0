/*
 * Shows a single review prompt window and records in the shared preferences that the review page
 * was opened. ShowSingle builds the window only when none is open. Closing the window clears the
 * static reference, so a later call builds a fresh window. Installation hands out a
 * per-installation Guid that is created once and then kept in the same preferences.
 */
using Avalonia.Layout;
using Avalonia.Media;
using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;

namespace ObreZa.Views;

/// <summary>
/// Explains the review, opens its page in the browser and remembers that it was written,
/// so the menus stop offering it.
/// </summary>
public static class ReviewWindow
{
    /// <summary>
    /// The one open review window, or null when none is open. It is set after building and cleared
    /// by the window's Closed handler.
    /// </summary>
    static Window? s_window;

    public static bool IsSent => Preferences.Shared.ReviewSent;

    /// <summary>Raised once the review page has been opened.</summary>
    public static event Action? SentChanged;

    public static string CommandTitle => Strings.Review_Write;

    public static void ShowSingle()
    {
        if (s_window is null)
        {
            var window = new Window
            {
                Title = Strings.Review_Write,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            var write = new Button { Content = Strings.Review_Write, IsDefault = true, Classes = { "accent" } };
            // Order matters: the page opens, the sent flag is stored, listeners are told, and only
            // then does the window close.
            write.Click += (_, _) =>
            {
                FileManager.Open(AppInstallCount.ReviewAddress.AbsoluteUri);
                Preferences.Shared.ReviewSent = true;
                SentChanged?.Invoke();
                window.Close();
            };
            var close = new Button { Content = Strings.Common_Close, IsCancel = true };
            close.Click += (_, _) => window.Close();
            window.Content = new StackPanel
            {
                Margin = new(24, 20),
                Spacing = 20,
                Children =
                {
                    new TextBlock { Text = Strings.Review_Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { close, write },
                    },
                },
            };
            AppIcons.Apply(window);
            window.Closed += (_, _) => s_window = null;
            s_window = window;
        }
        // Runs for both a newly built window and one that is already open.
        Ui.Present(s_window);
    }

    public static class Installation
    {
        /// <summary>This installation's number, made on first use and kept in the preferences.</summary>
        public static Guid InstallationNumber()
        {
            // Guid.Empty marks "not made yet". The first call stores a new Guid, and every later
            // call returns that same value.
            if (Preferences.Shared.InstallationNumber == Guid.Empty)
                Preferences.Shared.InstallationNumber = Guid.NewGuid();
            return Preferences.Shared.InstallationNumber;
        }
    }
}
