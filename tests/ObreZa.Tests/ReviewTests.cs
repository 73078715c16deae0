/*
 * Checks the install-count pieces: request cleaning, per-product installation ids, language
 * choice, and InstallCounter's once-a-day posting. The counter tests keep its saved day and on/off
 * switch in fields of this class. They post through MemoryTransport, which records each post and
 * answers with _answer, so a test can change the outcome between calls and then inspect _posts and
 * _day.
 */
using System.Globalization;
using ObreZa.Core.Reviews;

namespace ObreZa.Tests;

public class ReviewTests
{
    [Fact]
    public void TheRequestIsCleanedBeforeItIsSent()
    {
        // The id is lowercased, the version is cut to "26.04.1", and the OS name has its
        // whitespace collapsed and its parentheses dropped.
        var request = InstallCountRequest.From("ABC-1", "voice", "linux", "26.04.1 LTS", " Ubuntu \t26.04 LTS (Noble)");
        Assert.Equal(new InstallCountRequest("abc-1", "voice", "linux", "26.04.1", "Ubuntu 26.04 LTS Noble"), request);
        // A version that does not start with a digit becomes "0", and an OS name made only of
        // punctuation falls back to "Linux".
        Assert.Equal("0", InstallCountRequest.CleanVersion("v1.2"));
        Assert.Equal("Linux", InstallCountRequest.CleanOs("-- ! --"));
        Assert.Contains("\"install\":\"abc-1\"", request.ToJson());
    }

    [Fact]
    public void TheInstallationIdIsStableValidAndPerProduct()
    {
        // The machine id is trimmed and compared without case, and the product is mixed in, so ids
        // differ per product. A blank machine id gives null.
        var id = InstallationId.FromMachineId("voice", "0123ABC\n");
        Assert.True(InstallationId.IsValid(id));
        Assert.Equal(id, InstallationId.FromMachineId("voice", "0123abc"));
        Assert.NotEqual(id, InstallationId.FromMachineId("other", "0123abc"));
        Assert.Null(InstallationId.FromMachineId("voice", " "));
        // None of the listed files exists, so the fallback is used, lowercased.
        Assert.Equal("fallback", InstallationId.For("voice", () => "FALLBACK", ["/nonexistent/machine-id"]));
        Assert.Equal(["pt-br", "de", "zh-hant", null], new[] { "pt_BR", "de_AT", "zh-TW", "en" }.Select(InstallationId.SiteLanguage));
        Assert.Equal("de", ReviewLanguage.Code(new CultureInfo("de-AT"), ["en", "de"]));
        // pt-PT does not take pt-BR; with no other match it falls back to en.
        Assert.Equal("en", ReviewLanguage.Code(new CultureInfo("pt-PT"), ["en", "pt-BR"]));
    }

    // The counter, with its day and switch in fields and an in-memory transport.
    string? _day;
    /// <summary>
    /// xUnit creates a new instance for every test, so these start fresh each time: switch on, no
    /// saved day, and every post answering 200.
    /// </summary>
    bool _on = true;
    Func<CancellationToken, Task<int>> _answer = _ => Task.FromResult(200);
    readonly List<(Uri Address, string Json)> _posts = [];
    static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    sealed class MemoryTransport(ReviewTests test) : IInstallCountTransport
    {
        public Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
        {
            test._posts.Add((address, json));
            return test._answer(cancel);
        }
    }

    /// <summary>
    /// The counter reads the switch and the saved day through these delegates and writes the day
    /// back through the last one.
    /// </summary>
    InstallCounter Counter() => new(new MemoryTransport(this),
        () => InstallCountRequest.From("abc", "voice", "linux", "1.0", "Linux"), () => _on, () => _day, day => _day = day);

    [Fact]
    public void CountsOnceADay()
    {
        using (var counter = Counter())
        {
            counter.Start();
            // A count already made today means switching adds no second post.
            counter.SwitchChanged();
        }
        var (address, json) = Assert.Single(_posts);
        Assert.Equal(new Uri(InstallCounter.Site, "api/install-count"), address);
        Assert.Contains("\"install\":\"abc\"", json);
        Assert.Equal(Today, _day);
        // A new counter reads the saved day and posts nothing.
        using (var later = Counter()) later.Start();
        Assert.Single(_posts);
    }

    [Fact]
    public void CountsOnlyWhileOnAndAtOnceWhenSwitchedOn()
    {
        _on = false;
        using var counter = Counter();
        counter.Start();
        Assert.Empty(_posts);
        _on = true;
        counter.SwitchChanged();
        Assert.Single(_posts);
        Assert.Equal(Today, _day);
    }

    [Fact]
    public void AFailedCountSavesNoDayAndIsTriedAgain()
    {
        // A 500 answer and a thrown exception both fail without saving a day. The 204 on the third
        // try succeeds, which makes three posts in all.
        _answer = _ => Task.FromResult(500);
        using var counter = Counter();
        counter.Start();
        _answer = _ => throw new HttpRequestException("no network");
        counter.SwitchChanged();
        Assert.Null(_day);
        _answer = _ => Task.FromResult(204);
        counter.SwitchChanged();
        Assert.Equal(3, _posts.Count);
        Assert.Equal(Today, _day);
    }

    [Fact]
    public async Task DisposeCancelsTheCountInFlight()
    {
        Task<int>? inFlight = null;
        // The delay never ends on its own. OnlyOnRanToCompletion makes the continuation cancelled
        // when the delay is, so inFlight ends cancelled only if Dispose cancels the token handed
        // to the transport.
        _answer = cancel => inFlight = Task.Delay(Timeout.Infinite, cancel).ContinueWith(_ => 200, TaskContinuationOptions.OnlyOnRanToCompletion);
        var counter = Counter();
        counter.Start();
        counter.Dispose();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => inFlight!.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Null(_day);
    }
}
