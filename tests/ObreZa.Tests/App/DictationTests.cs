/*
 * Drives the dictation controller and a single dictation session against a fake OpenAI server.
 * Controller points the preferences at a per-process temp folder and installs an in-memory key
 * store before creating the controller. Recording adds a silent WAV as the audio source and the
 * fake API base, so hold and toggle shortcuts can start sessions. Ends then polls until a session
 * has stopped.
 */
using Avalonia.Headless.XUnit;
using ObreZa.Audio;
using ObreZa.Core;
using ObreZa.Core.Shortcuts;
using ObreZa.Dictation;
using ObreZa.Foundation;
using ObreZa.Platform;

namespace ObreZa.Tests;

/// <summary>
/// Shares a collection with the other tests that change the settings folder, so they do not run in
/// parallel.
/// </summary>
[Collection("Settings folder")]
public class DictationTests(FakeOpenAIServer server) : IClassFixture<FakeOpenAIServer>, IDisposable
{
    /// <summary>
    /// Named by process id. Dispose deletes it after each test.
    /// </summary>
    static readonly string Folder = Path.Combine(Path.GetTempPath(), $"obreza-dictation-{Environment.ProcessId}");

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    static async Task<DictationController> Controller(string? key, Action openKeySettings)
    {
        // The folder, preferences and key store are all set up before the controller is
        // constructed.
        AppInfo.UseSettingsFolder(Folder);
        Preferences.Reload();
        KeyStore.Current = new MemoryKeyStore(key);
        await KeyStore.LoadAsync();
        return new DictationController(openKeySettings);
    }

    [Fact]
    public async Task AStartWithoutAKeyOpensTheKeySettings()
    {
        var opened = 0;
        var controller = await Controller(null, () => opened++);
        controller.ToggleFromMenu(false);
        controller.Feed(t => t.Pressed(Shortcut.TranslateId));   // Hold: StartTranslate
        controller.Feed(t => t.Released(Shortcut.TranslateId));
        // Two start attempts without a key: the menu toggle and the translate press. Each opens
        // the key settings once. The release adds nothing, and no dictation starts.
        Assert.Equal(2, opened);
        Assert.False(controller.IsDictating);
    }

    [Fact]
    public async Task ASessionTypesWhatWasSaid()
    {
        var output = new Output();
        // The WAV comes from the fake server's speech for "hello world", and the session uses the
        // fake key. Up to 30 s are allowed for Finished.
        var session = new DictationSession(new WavFileSource(Wav.Read(FakeOpenAIServer.Speech("hello world")), false),
            output, server.ApiBase, FakeOpenAIServer.Key);
        var finished = new TaskCompletionSource<SessionResult>();
        session.Finished += result => finished.TrySetResult(result);
        session.Start();
        var result = await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(Outcome.Typed, result.Outcome);
        Assert.Equal("hello world", output.Text);
    }

    sealed class Output : ITextOutput
    {
        public string Text = "";
        public string Name => "test";
        public object? Begin() => this;
        public TypeResult Type(object? target, string text) { Text += text; return TypeResult.Typed; }
        public void End() { }
        public bool ModifiersDown() => false;
    }

    // A session types through XTest here, so these run under an X display (xvfb-run). The file
    // is 30 s of silence, so only a signal ends a session quickly.
    async Task<DictationController> Recording()
    {
        Assert.SkipUnless(Desktop.IsX11, "needs an X display (xvfb-run)");
        var controller = await Controller(FakeOpenAIServer.Key, () => Assert.Fail("the key is there"));
        Directory.CreateDirectory(Folder);
        DictationController.AudioFile = Path.Combine(Folder, "silence.wav");
        // The audio file is all zero bytes, which the note above describes as silence.
        File.WriteAllBytes(DictationController.AudioFile, Wav.Write(new byte[30 * 48_000]));
        OpenAI.ApiBase = server.ApiBase;
        return controller;
    }

    static async Task Ends(DictationController controller)
    {
        // Polls every 50 ms until dictation stops, giving up after 12 000 ms, which is 240 polls.
        // The assert then fails if dictation is still running.
        for (var waited = 0; controller.IsDictating && waited < 12_000; waited += 50)
            await Task.Delay(50);
        Assert.False(controller.IsDictating);
    }

    [AvaloniaFact]
    public async Task InHoldModeTheReleaseStopsAndAnotherKeyAborts()
    {
        var controller = await Recording();
        controller.Feed(t => t.Pressed(Shortcut.DictateId));
        Assert.True(controller.IsDictating);
        Assert.False(controller.IsTranslating);
        controller.Feed(t => t.Released(Shortcut.DictateId));
        await Ends(controller);

        controller.Feed(t => t.Pressed(Shortcut.TranslateId));
        Assert.True(controller.IsTranslating);
        // A modifier that could begin a chord keeps dictation running. The non-modifier 'a' that
        // follows aborts it.
        controller.Feed(t => t.Key(0xFFE3, true).Signal);         // Ctrl: chord progress
        Assert.True(controller.IsDictating);
        controller.Feed(t => t.Key('a', true).Signal);
        await Ends(controller);
    }

    [AvaloniaFact]
    public async Task InToggleModeAPressStopsAndEscapeCancels()
    {
        var controller = await Recording();
        // The mode is switched inside the feed callback, before the press is handled.
        controller.Feed(t => { t.Mode = HotkeyMode.Toggle; return t.Pressed(Shortcut.DictateId); });
        controller.Feed(t => t.Released(Shortcut.DictateId));
        Assert.True(controller.IsDictating);
        controller.Feed(t => t.Pressed(Shortcut.DictateId));
        await Ends(controller);

        // Released first, so the next press counts as a new press that starts a new session.
        controller.Feed(t => t.Released(Shortcut.DictateId));
        controller.Feed(t => t.Pressed(Shortcut.DictateId));
        Assert.True(controller.IsDictating);
        controller.Feed(t => t.Key(ShortcutTracker.EscapeKeysym, true).Signal);
        await Ends(controller);
    }
}
