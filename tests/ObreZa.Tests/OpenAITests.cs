/*
 * Runs the OpenAI client code against one shared FakeOpenAI server from the class fixture:
 * whole-file transcription, key checks, realtime streaming and translation go over HTTP to it,
 * using WAVs made by FakeOpenAIServer.Speech. The remaining tests are pure checks of the helpers
 * that turn streamed events into text: problem messages, transcript assembly and joining, pause
 * detection and API base parsing.
 */
using ObreZa.Core;

namespace ObreZa.Tests;

/// <summary>
/// IClassFixture builds one server for every test in this class and disposes it after the last one.
/// </summary>
public class OpenAITests(FakeOpenAIServer server) : IClassFixture<FakeOpenAIServer>
{
    const string Key = FakeOpenAIServer.Key;
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task TranscribesAWholeFile()
    {
        var wav = FakeOpenAIServer.Speech("hello world");
        Assert.Equal("hello world", await OpenAIHttp.TranscribeAsync(server.ApiBase, Key, wav, "auto", Ct));
    }

    [Fact]
    public async Task TestsTheKeyAndNamesTheProblem()
    {
        // A null result means the key was accepted; otherwise a problem describes the failure.
        Assert.Null(await OpenAIHttp.TestKeyAsync(server.ApiBase, Key));
        Assert.Null(await RealtimeTranscriber.CheckAsync(server.ApiBase, Key));
        Assert.Equal(ProblemKind.BadKey, (await OpenAIHttp.TestKeyAsync(server.ApiBase, "sk-wrong"))?.Kind);
        Assert.Equal(ProblemKind.BadKey, (await RealtimeTranscriber.CheckAsync(server.ApiBase, "sk-wrong"))?.Kind);
        // Nothing listens on loopback port 1, so the connection fails and is reported as NoNetwork
        // rather than thrown.
        Assert.Equal(ProblemKind.NoNetwork, (await OpenAIHttp.TestKeyAsync(new Uri("http://127.0.0.1:1/v1/"), Key))?.Kind);
    }

    [Fact]
    public void ShowsTheLocalTextForKnownKindsAndTheMessageForOthers()
    {
        // Texts is static, so the original lookup is saved and restored in finally, and other
        // tests see the normal lookup.
        var texts = OpenAIProblem.Texts;
        OpenAIProblem.Texts = key => key == "OpenAIProblem_NoCredit" ? "Add credit." : null;
        try
        {
            // The code insufficient_quota looks up OpenAIProblem_NoCredit, and the text found
            // replaces the server's message.
            Assert.Equal("Add credit.", OpenAIProblem.FromEvent("insufficient_quota", "You exceeded your quota").Message);
            Assert.Equal("boom", OpenAIProblem.FromEvent("server_hiccup", "boom").Message);
            Assert.Equal("Rate limit", OpenAIProblem.FromEvent("rate_limit_exceeded", "Rate limit").Message);   // no text: as given
        }
        finally { OpenAIProblem.Texts = texts; }
    }

    [Fact]
    public async Task StreamsCommitsAndHearsThemInOrder()
    {
        var assembler = new TranscriptAssembler();
        var pieces = new List<string>();
        var errors = new List<ErrorEvent>();
        var done = new TaskCompletionSource();
        var ended = new TaskCompletionSource<OpenAIProblem?>();
        await using (var realtime = new RealtimeTranscriber())
        {
            realtime.Received += e =>
            {
                // Errors are still passed through the assembler. done completes once both phrases
                // have come out.
                if (e is ErrorEvent error) errors.Add(error);
                pieces.AddRange(assembler.Take(e));
                if (pieces.Count == 2) done.TrySetResult();
            };
            realtime.Ended += problem => ended.TrySetResult(problem);
            await realtime.ConnectAsync(server.ApiBase, Key);
            // Committing an empty buffer makes the server send an ErrorEvent with code
            // input_audio_buffer_commit_empty; it arrives through Received and does not end the
            // session.
            await realtime.CommitAsync();   // nothing to commit
            foreach (var words in new[] { "hello world", "again" })
            {
                var pcm = Wav.Read(FakeOpenAIServer.Speech(words));
                // 4801 bytes is odd, so some 16-bit samples straddle two appends, yet each phrase
                // must still come out whole.
                foreach (var chunk in pcm.Chunk(4801)) await realtime.AppendAsync(chunk);
                await realtime.CommitAsync();
            }
            // Leaving the await using block disposes the transcriber, which ends the session;
            // Ended must then report no problem.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10), Ct);
        }
        Assert.Equal(["hello world", "again"], pieces);
        Assert.Equal("input_audio_buffer_commit_empty", Assert.Single(errors).Code);
        Assert.Null(await ended.Task.WaitAsync(TimeSpan.FromSeconds(5), Ct));
    }

    [Fact]
    public async Task TranslatesIntoTheTarget()
    {
        // The server prefixes the target code, which shows which target was sent.
        Assert.Equal("[el] hello world", await Translation.TranslateAsync(server.ApiBase, Key, "hello world", Translation.Target("el")!, Ct));
        // Regional codes fall back: de-AT to de, zh-TW to zh-Hant, and plain pt to pt-BR.
        Assert.Equal(["de", "zh-Hant", "pt-BR"], new[] { "de-AT", "zh-TW", "pt" }.Select(c => Translation.Target(c)?.Code));
        // The default skips null entries and the UI's own language, so from el-GR the list gives
        // de. With no candidates it is en, and when the only candidate shares the UI language
        // (en-GB for en-US) it is es.
        Assert.Equal("de", Translation.DefaultTargetFor("el-GR", [null, "el", "de-DE", "fr"]));
        Assert.Equal("en", Translation.DefaultTargetFor("el-GR", []));
        Assert.Equal("es", Translation.DefaultTargetFor("en-US", ["en-GB"]));
    }

    [Fact]
    public void GivesTranscriptsOutInCommitOrder()
    {
        var assembler = new TranscriptAssembler();
        // Commit order a then b fixes the output order, whatever order the completions arrive in.
        assembler.Take(new CommittedEvent("a"));
        assembler.Take(new CommittedEvent("b"));
        assembler.Take(new TranscriptionDeltaEvent("a", "Hel"));
        // b completes first but waits behind a; meanwhile Live joins a's partial "Hel" with b's
        // text, and both stay pending.
        Assert.Empty(assembler.Take(new TranscriptionCompletedEvent("b", "Second.")));
        Assert.Equal((2, "Hel Second."), (assembler.Pending, assembler.Live));
        Assert.Equal(["Hello.", "Second."], assembler.Take(new TranscriptionCompletedEvent("a", "Hello.")));
        Assert.Equal((0, ""), (assembler.Pending, assembler.Live));
    }

    [Fact]
    public void JoinsPiecesWithSpacesWhereTheScriptUsesThem()
    {
        var joiner = new TranscriptJoiner();
        // Outer whitespace is trimmed and inner runs collapse to one space. A later piece gets a
        // leading space unless it starts with punctuation, and blank input adds nothing.
        Assert.Equal("Hello", joiner.Add(" Hello "));
        Assert.Equal(" new world", joiner.Add("new \n world"));
        Assert.Equal(", yes.", joiner.Add(", yes."));
        Assert.Equal("", joiner.Add("  "));
        Assert.Equal("你好。", joiner.Add("你好。"));   // Chinese takes no spaces
        Assert.Equal("再见", joiner.Add("再见"));
        Assert.Equal("Hello new world, yes.你好。再见", joiner.Text);
    }

    [Fact]
    public void ReportsAPauseOnceAfterSpeech()
    {
        var activity = new VoiceActivity();
        // 2400 16-bit samples per 100 ms chunk is 24,000 samples a second; amplitude scales a sine
        // over the full 16-bit range.
        byte[] Chunk(double amplitude) => Enumerable.Range(0, 2400)
            .SelectMany(n => BitConverter.GetBytes((short)(amplitude * 32767 * Math.Sin(n * 0.2)))).ToArray();   // 100 ms
        Assert.DoesNotContain(true, Enumerable.Range(0, 10).Select(_ => activity.Feed(Chunk(0))).ToList());   // quiet before speech is no pause
        for (var i = 0; i < 3; i++) Assert.False(activity.Feed(Chunk(0.3)));
        Assert.True(activity.Level > 0.5);
        var pauses = Enumerable.Range(0, 10).Select(_ => activity.Feed(Chunk(0))).ToList();
        // Index 4 is the fifth quiet chunk, 500 ms after speech stopped. The pause is reported
        // only once, and the level falls to 0.
        Assert.Equal(4, pauses.IndexOf(true));   // at half a second of quiet
        Assert.Single(pauses, p => p);
        Assert.Equal(0, activity.Level);
    }

    [Fact]
    public void ParsesTheApiBase()
    {
        // A bare host gets /v1/ appended. Input is trimmed, and an address already ending in /v1
        // gains only the trailing slash. Null, blank, non-HTTP and unparsable text all give null.
        Assert.Equal("http://127.0.0.1:8931/v1/", OpenAI.ParseApiBase("http://127.0.0.1:8931")?.ToString());
        Assert.Equal("https://proxy.example/openai/v1/", OpenAI.ParseApiBase(" https://proxy.example/openai/v1 ")?.ToString());
        Assert.All(new[] { null, " ", "ftp://example.com/", "not an address" }, t => Assert.Null(OpenAI.ParseApiBase(t)));
    }
}
