using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ObreZa.Core.Reviews;

/// <summary>Body of an install-count ping: install ID, product, platform, version and OS description.</summary>
public sealed record InstallCountRequest(
	[property: JsonPropertyName("install")] string Install,
	[property: JsonPropertyName("product")] string Product,
	[property: JsonPropertyName("platform")] string Platform,
	[property: JsonPropertyName("version")] string Version,
	[property: JsonPropertyName("os")] string Os)
{
	public static InstallCountRequest From(string install, string product, string platform, string version, string os) =>
		new(install.ToLowerInvariant(), product, platform, CleanVersion(version), CleanOs(os));

	/// <summary>Leading dotted-digit run ('26.04.1 LTS' is '26.04.1'), trimmed of dots, capped at 20; "0" when empty.</summary>
	public static string CleanVersion(string version)
	{
		// Stops at the first character that is neither digit nor dot. "v1.2" gives an empty run
		// and so "0".
		var clean = new string(version.Trim().TakeWhile(c => char.IsAsciiDigit(c) || c == '.').ToArray());
		clean = clean.Trim('.');
		// The cut may end on a dot, which is trimmed again, e.g. it leaves no "1.2." behind.
		if (clean.Length > 20) clean = clean[..20].TrimEnd('.');
		return clean.Length > 0 ? clean : "0";
	}

	/// <summary>
	/// Keeps [A-Za-z0-9+-_.,], collapsing whitespace runs to single spaces; leading . _ + - and spaces
	/// are trimmed, the result is capped at 40, and "Linux" stands in when nothing is left.
	/// </summary>
	public static string CleanOs(string os)
	{
		var clean = new StringBuilder();
		foreach (var c in os)
		{
			if (char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '_' or '.' or ',')
				clean.Append(c);
			else if (char.IsWhiteSpace(c) && clean.Length > 0 && clean[^1] != ' ')
				clean.Append(' ');
		}
		var trimmed = clean.ToString().TrimStart('.', '_', '+', '-', ' ');
		// The cap comes before TrimEnd, so a cut at a space leaves no trailing space.
		if (trimmed.Length > 40) trimmed = trimmed[..40];
		trimmed = trimmed.TrimEnd();
		return trimmed.Length > 0 ? trimmed : "Linux";
	}

	public string ToJson() => JsonSerializer.Serialize(this);
}

/// <summary>
/// Posts the install-count JSON without cookies or redirects and with a 15-second timeout; returns the
/// HTTP status code.
/// </summary>
public sealed class HttpInstallCountTransport : IInstallCountTransport
{
	/// <summary>
	/// One static client for all pings; the connect and the whole request are each limited to 15
	/// seconds.
	/// </summary>
	private static readonly HttpClient Client = new(new SocketsHttpHandler
	{
		UseCookies = false,
		AllowAutoRedirect = false,
		ConnectTimeout = TimeSpan.FromSeconds(15),
	}) { Timeout = TimeSpan.FromSeconds(15) };

	public async Task<int> PostJsonAsync(Uri address, string json, System.Threading.CancellationToken cancel)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, address)
		{
			Content = new StringContent(json, Encoding.UTF8, "application/json"),
		};
		// Asks caches along the way not to store or reuse the ping.
		request.Headers.CacheControl = new() { NoStore = true, NoCache = true };
		using var response = await Client.SendAsync(request, cancel);
		// An error status is returned as a number rather than thrown. Network failures, timeouts
		// and cancellation still throw.
		return (int)response.StatusCode;
	}
}
