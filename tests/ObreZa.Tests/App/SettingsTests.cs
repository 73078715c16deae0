/*
 * Opens the settings window headlessly with a fresh settings folder and an empty key store. It
 * checks page selection and the key test status, and that a second ShowSingle reuses the open
 * window. It checks the close prompt when there is no tray. It also places a hanging fake
 * gsettings first on PATH to show that the calls reading it kill the process rather than wait for
 * it.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Controls;
using BelsaRel.SettingsKit;
using SettingsWindow = ObreZa.Views.SettingsWindow;
using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;
using TrayIcon = ObreZa.Shell.TrayIcon;
using ObreZa.Views;

namespace ObreZa.Tests;

[Collection("Settings folder")]
public class SettingsTests
{
    static async Task WithoutAKey()
    {
        // Each call uses a new Guid folder, so every test starts from default preferences.
        AppInfo.UseSettingsFolder(Path.Combine(Path.GetTempPath(), $"obreza-settings-{Guid.NewGuid():N}"));
        Preferences.Reload();
        KeyStore.Current = new MemoryKeyStore(null);
        await KeyStore.LoadAsync();
    }

    [AvaloniaFact]
    public async Task OpensAtTheAskedPageAndTestWithoutAKeySaysSo()
    {
        await WithoutAKey();
        try
        {
            SettingsWindow.ShowSingle("OpenAI");
            var window = SettingsWindow.Current!;
            Assert.Equal("openai", window.View.Current.Id);
            // The test button is found by its visible text and clicked by raising its Click event
            // directly.
            window.GetVisualDescendants().OfType<SettingsButton>().Single(b => b.Text == Strings.Settings_TestKey)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(Strings.Settings_NoKey, SettingsWindow.KeyStatus!.Text);
            // A second request switches the open window's page instead of opening another.
            SettingsWindow.ShowSingle(" privacy ");
            Assert.Same(window, SettingsWindow.Current);
            Assert.Equal("privacy", window.View.Current.Id);
        }
        finally { SettingsWindow.ResetForTests(); }
    }

    [AvaloniaFact]
    public async Task WithoutATrayClosingAsksAndKeepsRunning()
    {
        await WithoutAKey();
        var asked = 0;
        // Replaces the prompt with one that counts calls and always answers Yes.
        SettingsWindow.AskKeepRunning = _ => { asked++; return Task.FromResult(MessageBoxResult.Yes); };
        TrayIcon.SetHostForTests(false);
        try
        {
            SettingsWindow.ShowSingle();
            SettingsWindow.Current!.Close();
            // Runs queued dispatcher work, so the close handling and the prompt finish before the
            // asserts.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Equal(1, asked);
            Assert.Null(SettingsWindow.Current);
            Assert.False(global::ObreZa.App.IsQuitting);
        }
        finally { TrayIcon.SetHostForTests(true); SettingsWindow.ResetForTests(); }
    }

    [Fact]
    public async Task AGsettingsThatNeverAnswersIsKilled()
    {
        // A gsettings first on PATH that notes its pid and hangs.
        var folder = Directory.CreateTempSubdirectory("obreza-gsettings").FullName;
        var pids = Path.Combine(folder, "pids");
        var script = Path.Combine(folder, "gsettings");
        // exec keeps the pid that was written, so the process left sleeping is the one recorded.
        File.WriteAllText(script, $"#!/bin/sh\necho $$ >> {pids}\nexec sleep 60\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended, so this script is found before any real gsettings.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            // The keyboard languages wait 1.5 s; the reduce-motion read runs in the background, at
            // most every 5 s, and gives up after 2 s.
            _ = AppLanguage.UserLanguages();
            // Waits up to 100 × 100 ms for both callers to have started the script.
            for (var i = 0; i < 100 && File.ReadAllLines(pids).Length < 2; i++)
            {
                _ = ReducedMotion.IsOn;
                await Task.Delay(100);
            }
            // Longer than the 1.5 s and 2 s limits noted above, so both processes have been dealt
            // with before the check.
            await Task.Delay(3000);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        var started = File.ReadAllLines(pids);
        Assert.Equal(2, started.Length);
        // A pid with no /proc entry means that process has ended.
        Assert.DoesNotContain(started, pid => Directory.Exists("/proc/" + pid));
    }
}
