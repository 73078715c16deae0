using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using ObreZa.Core;

namespace ObreZa.Dictation;

/// <summary>
/// Streams dictation (live text) or a translation (live source preview,
/// then translate the finished text once and type that). On stop, the
/// session's own recording is transcribed whole; the live text is the
/// fallback when that brings back nothing.
/// </summary>
internal sealed class DictationSession
{
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(10);
    /// <summary>
    /// At 24 kHz, 16-bit mono, one second is 48,000 bytes, so a tenth is 4,800 bytes. No commit
    /// smaller than this is sent, and a recording under it skips the whole-file pass.
    /// </summary>
    const int MinCommitBytes = 24_000 * 2 / 10;   // 0.1 s
    static readonly TimeSpan LiveWait = TimeSpan.FromSeconds(10);

    readonly IAudioSource _source;
    readonly ITextOutput _output;
    readonly Uri _apiBase;
    readonly string _key;
    readonly TargetLanguage? _translateTo;
    readonly string _spokenLanguage;
    readonly TimeSpan? _finalTimeout;
    RealtimeTranscriber? _realtime;
    readonly object _lock = new();
    readonly MemoryStream _pcm = new();              // the whole recording
    readonly VoiceActivity _activity = new();
    readonly TranscriptAssembler _assembler = new();
    readonly TranscriptJoiner _joiner = new();       // text typed so far
    readonly TranscriptJoiner _spoken = new();       // finished source lines
    readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// A null item means "commit here"; anything else is audio to append. The channel is unbounded
    /// so OnChunk never waits while holding _lock. SendLoop is the only reader.
    /// </summary>
    readonly Channel<byte[]?> _outgoing = Channel.CreateUnbounded<byte[]?>(
        new UnboundedChannelOptions { SingleReader = true });
    readonly BlockingCollection<string> _typing = new();
    /// <summary>
    /// This is completed from inside _lock by CheckAllDone, so awaiting code must not continue on
    /// that thread.
    /// </summary>
    readonly TaskCompletionSource _allCommitted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly ManualResetEventSlim _begun = new();
    OpenAIProblem? _realtimeProblem;
    TypeResult _typingResult = TypeResult.Typed;
    long _sinceCommit;
    int _commitsSent, _commitsSeen;
    bool _stopping;
    volatile bool _cancelled;
    object? _target;
    Thread? _typer;
    Task? _sender;
    /// <summary>
    /// Both flags go from 0 to 1 once, through Interlocked.Exchange.
    /// </summary>
    int _finished;
    int _outputEnded;

    /// <summary>
    /// The whole session. <paramref name="translateTo"/> turns it into a
    /// translation: live text shows the source language, typing waits for
    /// the whole finished text. <paramref name="spokenLanguage"/> is an
    /// ISO 639-1 code the transcription is told, or "auto".
    /// </summary>
    public DictationSession(IAudioSource source, ITextOutput output,
                            Uri apiBase, string key,
                            TargetLanguage? translateTo = null,
                            string spokenLanguage = "auto",
                            TimeSpan? finalTimeout = null)
    {
        _source = source;
        _output = output;
        _apiBase = apiBase;
        _key = key;
        _translateTo = translateTo;
        _spokenLanguage = spokenLanguage;
        _finalTimeout = finalTimeout;
    }

    /// <summary>Microphone level, 0 to 1, for the indicator.</summary>
    public event Action<double>? Level;

    /// <summary>What has been said so far, for a live preview.</summary>
    public event Action<string>? Live;

    /// <summary>The translation of what was said, before it is typed.</summary>
    public event Action<string>? Translated;

    /// <summary>The language a translation delivers in, or null for dictation.</summary>
    public TargetLanguage? TranslateTo => _translateTo;

    /// <summary>The session has stopped listening and is finishing up.</summary>
    public event Action? Finishing;

    public event Action<SessionResult>? Finished;

    /// <summary>The target the output reported when the session began.</summary>
    public object? Target => _target;

    /// <summary>Fires on the typing thread once per delivered piece.</summary>
    public event Action<string, TypeResult>? Typed;

    /// <summary>Waits up to <paramref name="timeout"/> for the output
    /// to report the target that was focused at the shortcut.</summary>
    public bool WaitForTarget(TimeSpan timeout) => _begun.Wait(timeout);

    public void Start()
    {
        // The typing thread starts first so Begin captures the focused target as early as
        // possible; WaitForTarget waits on it.
        _typer = new Thread(TypeLoop) { IsBackground = true, Name = "Voice typing" };
        _typer.Start();
        // A source that ends on its own stops the session the same way the user does.
        _source.Start(OnChunk, _ => Stop());
        _sender = Task.Run(SendLoop);
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Only the first Stop, or a Stop after Cancel, goes on.
            if (_stopping) return;
            _stopping = true;
        }
        _source.Stop();
        Finishing?.Invoke();
        lock (_lock)
        {
            // A tail of at least 0.1 s since the last commit is committed; a shorter one is only
            // in the recording.
            if (_sinceCommit >= MinCommitBytes) QueueCommit();
        }
        // Completing the writer ends SendLoop once the queued items are drained.
        _outgoing.Writer.TryComplete();
        _ = Task.Run(FinishAsync);
    }

    public void Cancel()
    {
        _cancelled = true;
        // From here OnChunk drops audio and Stop returns at once.
        lock (_lock) { _stopping = true; }
        _cancel.Cancel();
        _source.Stop();
        _outgoing.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            // If Cancel came during connect, _realtime may still be null; SendLoop disposes the
            // connection in that case.
            if (_realtime is { } realtime) await realtime.DisposeAsync().ConfigureAwait(false);
            _typing.CompleteAdding();
            // The 5 s bound keeps a stuck output from holding up the cancel result.
            _typer?.Join(TimeSpan.FromSeconds(5));
            End(new SessionResult(Outcome.Cancelled, ""));
        });
    }

    void OnChunk(byte[] chunk)
    {
        lock (_lock)
        {
            if (_stopping) return;
            _pcm.Write(chunk);
            _sinceCommit += chunk.Length;
            // Feed reports a pause; a commit is only queued there if at least 0.1 s has built up
            // since the last one.
            bool pause = _activity.Feed(chunk);
            _outgoing.Writer.TryWrite(chunk);
            if (pause && _sinceCommit >= MinCommitBytes) QueueCommit();
            // The limit is 600 s × 48,000 = 28,800,000 bytes. Stop runs on another task, outside
            // this lock and the audio callback; repeats return early.
            if (_pcm.Length >= (long)MaxLength.TotalSeconds * 24_000 * 2)
                _ = Task.Run(Stop);
        }
        Level?.Invoke(_activity.Level);
    }

    void QueueCommit()
    {
        // Caller holds _lock. _commitsSent is the number of answers CheckAllDone waits for.
        _sinceCommit = 0;
        _commitsSent++;
        _outgoing.Writer.TryWrite(null);
    }

    async Task SendLoop()
    {
        var realtime = new RealtimeTranscriber();
        realtime.Received += OnEvent;
        realtime.Ended += problem => { if (problem is not null) Fail(problem); };
        try
        {
            await realtime.ConnectAsync(_apiBase, _key).ConfigureAwait(false);
            // This is only published after connecting, so a failed connect leaves _realtime null
            // for FinishAsync and Cancel.
            _realtime = realtime;
            if (_cancelled) await realtime.DisposeAsync().ConfigureAwait(false);   // cancelled while connecting
        }
        catch (OpenAIException ex) { Fail(ex.Problem); await realtime.DisposeAsync().ConfigureAwait(false); return; }

        await foreach (var chunk in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // After a failure or cancellation, the rest is never sent.
            if (_realtimeProblem is not null || _cancelled) break;
            try
            {
                // A failed send records the problem, and the next item ends the loop.
                if (chunk is null) await realtime.CommitAsync().ConfigureAwait(false);
                else await realtime.AppendAsync(chunk).ConfigureAwait(false);
            } catch (Exception ex) when (ex is not OutOfMemoryException)
            { Fail(new OpenAIProblem(ProblemKind.Unexpected, Message: ex.GetBaseException().Message)); }
        }
    }

    void OnEvent(RealtimeEvent e)
    {
        string live;
        lock (_lock)
        {
            // These counts are only compared while holding _lock.
            if (e is CommittedEvent) _commitsSeen++;
            if (e is ErrorEvent err)
            {
                // A commit the realtime server refuses as empty or too small
                // still counts as answered, so the waiting state isn't stranded.
                if (err.Code is { } code &&
                    (code.Contains("empty", StringComparison.Ordinal) ||
                     code.Contains("too_small", StringComparison.Ordinal))) _commitsSeen++;
                else { Fail(OpenAIProblem.FromEvent(err.Code, err.Message)); return; }
            }
            // Lines the assembler has finished move into _spoken; unfinished text stays in
            // _assembler.Live.
            foreach (var piece in _assembler.Take(e)) _spoken.Add(piece);
            live = Joined(_spoken.Text, _assembler.Live);
            CheckAllDone();
        }
        Live?.Invoke(live);
    }

    static string Joined(string first, string second)
    {
        if (first.Length == 0) return second;
        if (second.Length == 0) return first;
        var joiner = new TranscriptJoiner();
        joiner.Add(first);
        joiner.Add(second);
        return joiner.Text;
    }

    // With no commits still owed and no lines still settling, the live text
    // holds the whole utterance.
    void CheckAllDone()
    {
        // This completes only after Stop, once every queued commit has been answered and nothing
        // is still settling.
        if (_stopping && _commitsSeen >= _commitsSent && _assembler.Pending == 0)
            _allCommitted.TrySetResult();
    }

    void Fail(OpenAIProblem problem)
    {
        // The first problem is kept.
        lock (_lock) { _realtimeProblem ??= problem; }
        // A failure also releases FinishAsync's wait on the live text.
        _allCommitted.TrySetResult();
    }

    // The whole recording, sent as one ordinary file. Returns the text
    // when one arrives, or the problem when it doesn't.
    async Task<(string Text, OpenAIProblem? Problem)> TranscribeWholeAsync(byte[] pcm)
    {
        using var timeout = new CancellationTokenSource(_finalTimeout ?? FinalPass.Timeout);
        // The whole-file request gives up on either the timeout or Cancel.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, _cancel.Token);
        try
        {
            var text = await OpenAIHttp.TranscribeAsync(_apiBase, _key, Wav.Write(pcm),
                                                        _spokenLanguage, both.Token).ConfigureAwait(false);
            return (text, null);
        }
        catch (OpenAIException ex)
        {
            return (null, ex.Problem);
        }
        catch (OperationCanceledException) when (!_cancelled)   // the timeout gave up
        {
            return (null, new OpenAIProblem(ProblemKind.Unexpected,
                Message: $"no answer in {(_finalTimeout ?? FinalPass.Timeout).TotalSeconds:0} s"));
        }
        catch (OperationCanceledException) { return (null, null); }
    }

    async Task FinishAsync()
    {
        byte[] recording;
        string final;
        lock (_lock)
        {
            // All commits may already be answered before Stop set _stopping, and no later event
            // would check again.
            CheckAllDone();
            recording = _pcm.ToArray();
        }
        final = "";
        OpenAIProblem? finalProblem = null;
        // The whole-file transcription is preferred; the live text is the
        // fallback when it brings back nothing.
        if (recording.Length >= MinCommitBytes)
            (final, finalProblem) = await TranscribeWholeAsync(recording).ConfigureAwait(false);
        if (_cancelled) return;
        var fromLive = false;
        OpenAIProblem? problem = null;
        var spoken = TranscriptJoiner.Normalize(final ?? "");
        if (spoken.Length == 0)
        {
            // The live text gets at most 10 s to settle.
            await Task.WhenAny(_allCommitted.Task, Task.Delay(LiveWait)).ConfigureAwait(false);
            lock (_lock) spoken = TranscriptJoiner.Normalize(Joined(_spoken.Text, _assembler.Live));
            fromLive = spoken.Length > 0;
            // When both passes failed and nothing was heard, the whole-file
            // pass's problem is the one reported.
            if (!fromLive && finalProblem is not null && _realtimeProblem is not null)
                problem = finalProblem;
        }
        // SendLoop gets up to 2 s to flush before the connection is disposed.
        if (_sender is { } sender) await Task.WhenAny(sender, Task.Delay(2000)).ConfigureAwait(false);
        if (_realtime is { } realtime) await realtime.DisposeAsync().ConfigureAwait(false);
        if (_cancelled) return;

        // When the translation can't be had, nothing is typed and the
        // source text is reported with the problem.
        var delivered = spoken;
        if (_translateTo is { } target && spoken.Length > 0)
        {
            try
            {
                delivered = await Translation.TranslateAsync(_apiBase, _key, spoken,
                                                             target, _cancel.Token)
                                                .ConfigureAwait(false);
                Translated?.Invoke(TranscriptJoiner.Normalize(delivered));
            }
            catch (OpenAIException ex) { problem ??= ex.Problem; delivered = null; }
            catch (OperationCanceledException) { return; }
        }
        if (delivered is { Length: > 0 } && !_cancelled) Enqueue(delivered);
        _typing.CompleteAdding();
        // The wait is up to 60 s so a long text can finish typing before the result is reported.
        _typer?.Join(TimeSpan.FromSeconds(60));
        // TypeLoop's finally also calls this; the flag keeps End to one call.
        EndOutput();
        string whole;
        // _joiner holds every piece that was taken from the queue, including any skipped after a
        // typing failure.
        lock (_lock) whole = delivered is null ? spoken : _joiner.Text;
        // Any problem or any untyped piece makes the session Failed.
        var outcome = problem is null && _typingResult == TypeResult.Typed
            ? Outcome.Typed : Outcome.Failed;
        End(new SessionResult(outcome, whole, problem, _typingResult, fromLive));
    }

    void EndOutput()
    {
        if (Interlocked.Exchange(ref _outputEnded, 1) != 0) return;
        try { _output.End(); } catch (Exception) { }
    }

    // One finish, no matter whether cancellation or completion got there first.
    void End(SessionResult result)
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0) return;
        // By now adding may already be complete; completing again is harmless.
        _typing.CompleteAdding();
        _source.Dispose();
        Finished?.Invoke(result);
    }

    void Enqueue(string text)
    {
        // Adding after CompleteAdding throws InvalidOperationException.
        try { _typing.Add(text); }
        catch (InvalidOperationException) { }    // delivery is closing
    }

    void TypeLoop()
    {
        // Begin runs once, on the typing thread; whatever it returns is the
        // target of every piece typed.
        try { _target = _output.Begin(); } catch (Exception) { _target = null; }
        // This is set even when Begin threw, so WaitForTarget doesn't sit out its timeout.
        _begun.Set();
        try
        {
            TypePieces();
        }
        finally { EndOutput(); }
    }

    void TypePieces()
    {
        foreach (var piece in _typing.GetConsumingEnumerable())
        {
            // The loop skips rather than breaking, so it drains the queue and ends when adding
            // completes.
            if (_cancelled) continue;
            string text;
            lock (_lock) text = _joiner.Add(piece);
            // After the first failure nothing more is typed, so that first result is the one kept.
            if (text.Length == 0 || _typingResult != TypeResult.Typed) continue;
            var held = Stopwatch.StartNew();
            // Polls every 30 ms for up to 30 s, then types anyway.
            while (_output.ModifiersDown() && !_cancelled && held.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(30);
            if (_cancelled) continue;
            var result = _output.Type(_target, text);
            Typed?.Invoke(text, result);
            if (result != TypeResult.Typed) _typingResult = result;
        }
    }
}
