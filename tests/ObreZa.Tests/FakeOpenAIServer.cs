/*
 * Runs the FakeOpenAI program as a child process for tests. The constructor starts it on a free
 * loopback port, reads the chosen address from its console output and exposes it as ApiBase;
 * Dispose kills it. Speech runs a second, short-lived instance to render words into a WAV file.
 * Both go through Start, which locates the built FakeOpenAI.dll relative to the test output
 * folder.
 */
using System.Diagnostics;

namespace ObreZa.Tests;

/// <summary>The OpenAI stand-in (stubs/FakeOpenAI) on a free loopback port, accepting <see cref="Key"/>.</summary>
public sealed class FakeOpenAIServer : IDisposable
{
    public const string Key = "test-key";
    readonly Process _process;

    public FakeOpenAIServer()
    {
        // Port 0 lets the system pick any free port, so the real address is only known from the
        // server's output.
        _process = Start("--urls", "http://127.0.0.1:0", "--key", Key);
        // RunContinuationsAsynchronously keeps continuations off the thread that reads the process
        // output.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Kestrel names the port it took: "Now listening on: http://127.0.0.1:41234".
        _process.OutputDataReceived += (_, e) =>
        {
            // The list pattern matches only when the line splits into exactly two parts, taking
            // the address after the marker.
            if (e.Data?.Split("Now listening on: ") is [_, var address]) listening.TrySetResult(address.Trim());
        };
        _process.BeginOutputReadLine();
        // Blocks for up to 30 seconds; on timeout the process is killed first so it is not left
        // running.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            Dispose();
            throw new TimeoutException("The OpenAI stand-in did not start.");
        }
        ApiBase = new Uri(listening.Task.Result + "/v1/");
    }

    public Uri ApiBase { get; }

    /// <summary>A WAV file saying <paramref name="words"/> in the stand-in's tone alphabet.</summary>
    public static byte[] Speech(string words)
    {
        // The WAV is written to a temporary file that is deleted in finally, even when reading it
        // fails.
        var file = Path.GetTempFileName();
        try
        {
            using (var maker = Start("--make-wav", words, file)) maker.WaitForExit();
            return File.ReadAllBytes(file);
        }
        finally { File.Delete(file); }
    }

    static Process Start(params string[] arguments)
    {
        // Built beside this project: tests/ObreZa.Tests/bin/<Configuration>/net10.0/ and stubs/FakeOpenAI/bin/...
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // Five levels up from bin/<Configuration>/net10.0 is the repository root; the output
        // folder's parent and own names carry the same configuration and framework into the stubs
        // path.
        var dll = Path.GetFullPath(Path.Combine(output.FullName, "../../../../../stubs/FakeOpenAI/bin",
            output.Parent!.Name, output.Name, "FakeOpenAI.dll"));
        // Uses the host named in DOTNET_HOST_PATH when it is set, otherwise dotnet from the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, ArgumentList = { dll } };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    public void Dispose()
    {
        // Kills the process, then waits for it to exit before its handle is released.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
