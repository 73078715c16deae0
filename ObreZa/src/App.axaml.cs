/*
 * Starts and stops the Linux desktop app. Once XAML is loaded, Start wires up language, error
 * handling, POSIX signals, theming, the dictation controller, the tray icon and the updater.
 * StartAsync then loads the keys, starts dictation and runs the launch command through
 * HandleCommand. Quit closes the windows and ends the lifetime, and its Exit event runs OnExit.
 * OnExit releases the tray, dictation and signal registrations and, when Restart has set the flag,
 * launches a new background process.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using ObreZa.Core;
using ObreZa.Core.Shortcuts;
using ObreZa.Dictation;
using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;
using ObreZa.Shell;
using ObreZa.Views;

namespace ObreZa;

/// <summary>The application, built for Linux.</summary>
public class App : Application
{
    /// <summary>
    /// The launch command. On a first run, "show" or "background" is replaced by the OpenAI section
    /// of Settings.
    /// </summary>
    static internal string StartCommand { get; set; } = "show";

    TrayIcon? _tray;
    DictationController? _dictation;
    bool _restart;
    static PosixSignalRegistration[]? s_signals;

    /// <summary>True under UI tests, so system integrations stay out.</summary>
    static internal bool UiTesting { get; set; }

    /// <summary>
    /// Null when the running application is not an App.
    /// </summary>
    static public new App? Current => Application.Current as App;

    /// <summary>
    /// Static and never reset, so signals, the tray and commands can all ask to quit but shutdown
    /// runs once.
    /// </summary>
    static public bool IsQuitting { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        MenuPlacement.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the last window does not end the app; it stays in the tray until Quit calls
            // Shutdown.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            lifetime.Exit += (_, _) => OnExit();

            Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    void Start()
    {
        AppLanguage.Apply();
        OpenAIProblem.Texts = AppLanguage.Text;
        // Only "Key_Super" is redirected to its Linux text; every other key passes through
        // unchanged.
        Shortcut.KeyNames = key => AppLanguage.Text(key == "Key_Super" ? "Key_Super.linux" : key);

        // UI-thread exceptions are logged and shown, then marked handled so the app keeps running
        // instead of crashing.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log(e.Exception);
            MessageDialog.Show(e.Exception.Message, Strings.App_UnexpectedErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        };
        // Kept in a static field so the registrations stay alive until OnExit disposes them.
        s_signals =
        [
            PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal),
            PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal),
        ];

        AppAccent.Apply(this);
        SystemAppearance.StartAsync();        // dark or light, follows what the system declares
        AppIcons.Start();

        _dictation = new DictationController(() =>
            SettingsWindow.ShowSingle(SettingsSection.OpenAI));       // a missing key opens Settings › Open AI
        SettingsWindow.Controller = _dictation;
        SettingsWindow.Changed += () => _dictation?.ApplySettings();
        // _tray is null on macOS, hence the null-conditional calls here and in the other
        // callbacks.
        _dictation.StateChanged += () => _tray?.Rebuild();

        if (!OperatingSystem.IsMacOS())       // no appindicator on macOS — the floating pill is the indicator
            _tray = new TrayIcon
            {
                ToggleDictation = translate => _dictation?.ToggleFromMenu(translate),
                State = () => (_dictation?.IsDictating ?? false, _dictation?.IsTranslating ?? false),
                Quit = Quit,
            };

        if (!UiTesting && !OperatingSystem.IsMacOS())
            _ = TrayIcon.CheckHostAsync();    // flags the missing indicator host once

        if (!UiTesting)
            AppInstallCount.Start();          // one count per install

        if (!UiTesting)
        {
            // The updater receives three callbacks: the update preference, a check for whether
            // dictation is running, and Restart.
            Updater.Start(new UpdaterOptions("voice-linux", "obreza",
                () => Preferences.Shared.CheckForUpdates,
                () => _dictation?.IsDictating ?? false,
                Restart), true);
            Updater.Shared.Changed += () => _tray?.Rebuild();
        }

        _ = StartAsync();
    }

    async Task StartAsync()
    {
        // Keys are loaded before dictation starts and before any command runs.
        await KeyStore.LoadAsync();
        if (!UiTesting && _dictation != null)
            await _dictation.StartAsync();

        // Welcomed is written only after the command runs, so a first launch still opens Settings
        // at the OpenAI section.
        bool first = !Preferences.Shared.Welcomed;
        if (first && StartCommand is "show" or "background")
            HandleCommand("settings OpenAI");
        else
            HandleCommand(StartCommand);

        if (first) Preferences.Shared.Welcomed = true;

        // The portal is asked only when shortcuts go through it and they are not both bound yet.
        if (_dictation is { Shortcuts: ShortcutWay.Portal, Portal: { BothBound: false } })
        {
            // A declined ask is not repeated — the user binds the shortcuts in Settings.
            if (first || !Preferences.Shared.ShortcutsDeclined)
                await _dictation.BindAsync();
        }
    }

    static void OnSignal(PosixSignalContext context)
    {
        // Cancelling the default termination lets Quit run on the UI thread, where windows can be
        // closed.
        context.Cancel = true;
        Dispatcher.UIThread.Post(Quit);
    }

    void OnExit()
    {
        AppInstallCount.Stop();
        _tray?.Dispose();
        try
        {
            // Waits at most 2000 ms for dictation cleanup; errors are ignored so the rest of exit
            // still runs.
            _dictation?.DisposeAsync().AsTask().Wait(2000);
        }
        catch { }
        foreach (var signal in s_signals ?? [])
            signal.Dispose();

        if (_restart)            // after an update: start again
        {
            _restart = false;
            // The session bus is disposed before the new instance is started.
            try { Bus.Session.Dispose(); } catch { }
            try
            {
                // The executable is relaunched with --background; its process handle is disposed
                // at once and any failure is swallowed.
                var info = new ProcessStartInfo(AppInfo.ExecutablePath, "--background")
                {
                    UseShellExecute = false,
                };
                Process.Start(info)?.Dispose();
            }
            catch { }
        }
    }

    static public void Quit()
    {
        if (IsQuitting) return;
        IsQuitting = true;

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // ToList takes a copy because closing a window changes the Windows collection.
            foreach (var window in lifetime.Windows.ToList())
                window.Close();
            lifetime.Shutdown();
        }
    }

    public void HandleCommand(string command)
    {
        if (command.StartsWith("settings", StringComparison.Ordinal))
        {
            // "settings OpenAI" gives command[9..] = "OpenAI", skipping the space. Plain
            // "settings" (length 8) gives null, which opens the default section.
            string? section = command.Length > 9 ? command[9..] : null;
            SettingsWindow.ShowSingle(section);
            return;
        }
        switch (command)
        {
            case "quit":
                Quit();
                break;
            case "dictate":
                _dictation?.ToggleFromMenu(false);
                break;
            case "translate":
                _dictation?.ToggleFromMenu(true);
                break;
            case "review":
                ReviewWindow.ShowSingle();
                break;
            case "background":
                break;                       // starts quietly
            default:                         // "show", a second launch, or attention: Settings
                SettingsWindow.ShowSingle();
                break;
        }
    }

    /// <summary>Quits and has the app start again on exit, as after an update.</summary>
    static public void Restart()
    {
        // Sets the instance flag that OnExit reads after the lifetime has shut down.
        if (Current is { } app)
            app._restart = true;
        Quit();
    }

    static public void Log(Exception error)
    {
        // Appends the exception with a timestamp to errors.txt; every failure is swallowed so
        // logging never throws.
        try
        {
            Directory.CreateDirectory(AppInfo.LocalDataFolder);
            File.AppendAllText(
                Path.Combine(AppInfo.LocalDataFolder, "errors.txt"),
                $"{DateTime.Now:u}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
