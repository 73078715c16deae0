using Avalonia.Threading;
using ObreZa.Audio;
using ObreZa.Core;
using ObreZa.Core.Shortcuts;
using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;
using ObreZa.Views;

namespace ObreZa.Dictation;

/// <summary>
/// Runs one dictation session at a time, started and stopped by the global shortcuts, the tray
/// menu and commands. The shortcuts come from the desktop's portal, else from X11 grabs.
/// </summary>
internal sealed class DictationController(Action openKeySettings) : IAsyncDisposable
{
    /// <summary>A WAV file read instead of the microphone.</summary>
    public static string? AudioFile { get; set; }

    /// <summary>Touched on the UI thread and on the IBus thread (Escape), always under its lock.</summary>
    readonly ShortcutTracker _tracker = new();
    IBusInput? _ibus;
    X11Shortcuts? _grabs;
    DictationSession? _session;
    X11Typing? _typing;
    WordsWindow? _words;

    public bool IsDictating => _session is not null;
    public bool IsTranslating => _session?.TranslateTo is not null;
    public event Action? StateChanged;

    public ShortcutWay Shortcuts { get; private set; }
    public PortalShortcuts? Portal { get; private set; }
    public event Action? ShortcutsChanged;

    /// <summary>The engine IBus had before ours, kept should this run end during a dictation.</summary>
    static string EngineFile => Path.Combine(AppInfo.LocalDataFolder, "ibus-engine");

    public async Task StartAsync()
    {
        try { _ibus = await IBusInput.ConnectAsync(); }
        catch (Exception error) { App.Log(error); }
        if (_ibus is { } ibus)
        {
            ibus.Remember = engine =>
            {
                try
                {
                    Directory.CreateDirectory(AppInfo.LocalDataFolder);
                    if (engine is null) File.Delete(EngineFile);
                    else File.WriteAllText(EngineFile, engine);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { App.Log(error); }
            };
            ibus.Remembered = () => File.Exists(EngineFile) ? File.ReadAllText(EngineFile).Trim() : null;
            ibus.KeyFilter = OnKey;
            ibus.CaretMoved = () => Dispatcher.UIThread.Post(() => _words?.MoveTo(ibus.Field?.Caret));
            await ibus.RecoverAsync();
        }

        ApplySettings();
        if (await PortalShortcuts.AvailableAsync() && await PortalShortcuts.ConnectAsync() is { } portal)
        {
            Portal = portal;
            portal.Activated += id => Dispatcher.UIThread.Post(() => Feed(t => t.Pressed(id)));
            portal.Deactivated += id => Dispatcher.UIThread.Post(() => Feed(t => t.Released(id)));
            portal.Changed += _ => ShortcutsChanged?.Invoke();
            Shortcuts = ShortcutWay.Portal;
        }
        else if (Desktop.IsX11 && X11Shortcuts.Open() is { } grabs)
        {
            _grabs = grabs;
            grabs.Pressed += id => Dispatcher.UIThread.Post(() => Feed(t => t.Pressed(id)));
            grabs.Released += id => Dispatcher.UIThread.Post(() => Feed(t => t.Released(id)));
            Grab();
        }
        else Shortcuts = ShortcutWay.None;
        ShortcutsChanged?.Invoke();
    }

    /// <summary>Mode and keys from the preferences; X11 grabs follow the keys.</summary>
    public void ApplySettings()
    {
        var preferences = Preferences.Shared;
        lock (_tracker)
        {
            _tracker.Mode = preferences.Mode;
            _tracker.Dictate = Shortcut.ParseOr(preferences.DictateKeys, Shortcut.DefaultDictate)!;
            _tracker.Translate = Shortcut.ParseOr(preferences.TranslateKeys, Shortcut.DefaultTranslate)!;
        }
        if (_grabs is null) return;
        var before = Shortcuts;
        Grab();
        if (Shortcuts != before) ShortcutsChanged?.Invoke();
    }

    void Grab() => Shortcuts = _grabs!.Grab(_tracker.Dictate, _tracker.Translate) ? ShortcutWay.X11 : ShortcutWay.X11Refused;

    /// <summary>Offers both shortcuts to the desktop; a refusal is not asked again at start.</summary>
    public async Task BindAsync()
    {
        if (Portal is not { } portal) return;
        await portal.BindAsync(_tracker.Dictate, _tracker.Translate, Strings.Settings_DictateKeys, Strings.Settings_TranslateKeys);
        Preferences.Shared.ShortcutsDeclined = !portal.BothBound;
    }

    /// <summary>Starts a session, or stops the one running.</summary>
    public void ToggleFromMenu(bool translate)
    {
        if (_session is { } session) session.Stop();
        else Begin(translate);
    }

    /// <summary>One step of the tracker, on the UI thread, and what its signal asks for.</summary>
    internal void Feed(Func<ShortcutTracker, ShortcutSignal> step)
    {
        ShortcutSignal signal;
        lock (_tracker) signal = step(_tracker);
        Act(signal);
    }

    void Act(ShortcutSignal signal)
    {
        switch (signal)
        {
            case ShortcutSignal.Start or ShortcutSignal.StartTranslate:
                Begin(signal == ShortcutSignal.StartTranslate);
                break;
            case ShortcutSignal.Toggle or ShortcutSignal.ToggleTranslate:
                ToggleFromMenu(signal == ShortcutSignal.ToggleTranslate);
                break;
            case ShortcutSignal.Stop:
                _session?.Stop();
                break;
            case ShortcutSignal.Escape or ShortcutSignal.Abort:
                _session?.Cancel();
                break;
        }
    }

    /// <summary>Keys reach our IBus engine while a session has it: Escape cancels, and in Hold
    /// mode another key aborts. Answered on the IBus thread: true takes the key.</summary>
    bool OnKey(uint keyval, uint keycode, uint state)
    {
        (ShortcutSignal Signal, bool Swallow) key;
        lock (_tracker) key = _tracker.Key(keyval, (state & IBusInput.ReleaseMask) == 0);
        if (key.Signal != ShortcutSignal.None) Dispatcher.UIThread.Post(() => Act(key.Signal));
        return key.Swallow;
    }

    void Begin(bool translate)
    {
        if (_session is not null) return;
        if (KeyStore.Key is not { } key)
        {
            openKeySettings();
            return;
        }
        // One XTest connection for every session: a cancelled session's typing thread may still be
        // restoring the keyboard on it after Finished.
        ITextOutput? output = _ibus is { Disconnected.IsCompleted: false } ibus ? new IBusOutput(ibus)
            : Desktop.IsX11 && (_typing ??= X11Typing.Open()) is { } typing ? new X11Output(typing)
            : null;
        if (output is null)
        {
            Warn(Strings.Dictation_NoTyping_linux);
            return;
        }
        IAudioSource source;
        try { source = AudioFile is { } file ? WavFileSource.FromFile(file) : new Microphone(Preferences.Shared.Microphone); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Warn(error.Message);
            return;
        }

        var session = new DictationSession(source, output, OpenAI.ApiBase, key,
            translate ? Translation.Target(Preferences.Shared.TranslateTo) : null,
            Preferences.Shared.SpokenLanguage);
        if (Preferences.Shared.ShowWords)
        {
            var words = _words = new WordsWindow();
            session.Live += text => Dispatcher.UIThread.Post(() => words.Words = text);
            session.Translated += text => Dispatcher.UIThread.Post(() => words.Words = text);
            session.Level += level => Dispatcher.UIThread.Post(() => words.Level = level);
            words.Show();
            words.MoveTo(_ibus?.Field?.Caret);
        }
        // Stopped: Escape still dismisses what is not typed yet.
        session.Finishing += () => { lock (_tracker) { _tracker.Recording = false; _tracker.EscapeDismisses = true; } };
        session.Finished += result => Dispatcher.UIThread.Post(() => End(session, source, result));
        _session = session;
        lock (_tracker) _tracker.Recording = true;
        session.Start();
        StateChanged?.Invoke();
    }

    void End(DictationSession session, IAudioSource source, SessionResult result)
    {
        if (_session != session) return;
        _session = null;
        lock (_tracker) { _tracker.Recording = false; _tracker.EscapeDismisses = false; }
        _words?.Close();
        _words = null;
        StateChanged?.Invoke();
        if (result.Outcome == Outcome.Failed && result.Problem is { } problem) Warn(problem.Message);
        else if (source is Microphone { Failure: { } failure }) Warn(failure);
    }

    static void Warn(string text) => MessageDialog.Show(text, "Voice", MessageBoxButton.OK, MessageBoxImage.Warning);

    public async ValueTask DisposeAsync()
    {
        // Awaited without the UI thread, which waits for this at exit.
        _session?.Cancel();
        _grabs?.Dispose();
        _typing?.Dispose();
        if (Portal is { } portal) await portal.DisposeAsync().ConfigureAwait(false);
        if (_ibus is { } ibus) await ibus.DisposeAsync().ConfigureAwait(false);
    }
}
