using ObreZa.Core;

namespace ObreZa.Dictation;

/// <param name="FromLiveText">
/// True when the words were taken from the running transcription
/// because the whole-file pass brought back nothing.
/// </param>
internal sealed record SessionResult(Outcome Outcome, string Text,
    OpenAIProblem? Problem = null, TypeResult Typing = TypeResult.Typed,
    bool FromLiveText = false);
