using System.Globalization;

namespace ObreZa.Core.Reviews;

/// <summary>
/// Counts this installation on the maker's site at most once a day, only while the switch allows
/// it. The day last counted ("yyyy-MM-dd", local time) is read and saved through the caller. A
/// count is best effort: failures are swallowed and tried again on the next check.
/// </summary>
public sealed class InstallCounter(
	IInstallCountTransport transport,
	Func<InstallCountRequest> request,
	Func<bool> enabled,
	Func<string?> readDay,
	Action<string> saveDay) : IDisposable
{
	/// <summary>The maker's site: BELSAREL_SITE, else the real one; always ending in '/'.</summary>
	public static Uri Site { get; } = ReadSite(Environment.GetEnvironmentVariable("BELSAREL_SITE"));

	static Uri ReadSite(string? text)
	{
		text = text?.Trim();
		if (string.IsNullOrEmpty(text)) text = "https://belsarel.com/";
		if (!text.EndsWith('/')) text += "/";
		return Uri.TryCreate(text, UriKind.Absolute, out var site) ? site : new Uri("https://belsarel.com/");
	}

	readonly CancellationTokenSource _cancel = new();
	Timer? _timer;
	int _busy;
	string? _counted;

	/// <summary>Counts now if due, then checks again every hour (a new day, or a failed count).</summary>
	public void Start()
	{
		_ = CountAsync();
		_timer = new Timer(_ => _ = CountAsync(), null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
	}

	/// <summary>The switch changed: switched on and not yet counted today, it counts at once.</summary>
	public void SwitchChanged() => _ = CountAsync();

	async Task CountAsync()
	{
		// One count at a time: a check while one is in flight does nothing.
		if (Interlocked.Exchange(ref _busy, 1) == 1) return;
		try
		{
			var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			// _counted covers a saved day that has not reached readDay yet.
			if (_cancel.IsCancellationRequested || !enabled() || _counted == today || readDay() == today) return;
			var status = await transport.PostJsonAsync(new Uri(Site, "api/install-count"), request().ToJson(), _cancel.Token);
			if (status is < 200 or >= 300 || _cancel.IsCancellationRequested) return;
			_counted = today;
			saveDay(today);
		}
		catch { } // no network, a timeout, Dispose: counted another time
		finally { Volatile.Write(ref _busy, 0); }
	}

	public void Dispose()
	{
		_timer?.Dispose();
		_cancel.Cancel();
	}
}
