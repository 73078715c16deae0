using System.Diagnostics;

namespace ObreZa.Foundation;

/// <summary>Startup timing: with OBREZA_TRACE set, every mark goes to stderr with
/// milliseconds since process start — the user's own stopwatch for "how long does this take".</summary>
public static class AppTrace
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Read once. Setting the variable after first use has no effect; "0" or empty keeps tracing
    /// off.
    /// </summary>
    public static bool On { get; } =
        Environment.GetEnvironmentVariable("OBREZA_TRACE") is { Length: > 0 } value && value != "0";
    /// <summary>
    /// Milliseconds are right-aligned in 7 columns, e.g. "[voice     412 ms] window shown". Nothing
    /// is written while On is false.
    /// </summary>
    public static void Write(string text) { if (On) Console.Error.WriteLine($"[voice {Clock.ElapsedMilliseconds,7} ms] {text}"); }
}
