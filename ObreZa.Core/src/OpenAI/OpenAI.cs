using System.Net;

namespace ObreZa.Core;

/// <summary>Where the OpenAI API is reached.</summary>
public static class OpenAI
{
	/// <summary>The API's base address, ending in a slash; requests are made relative to it.</summary>
	public static Uri ApiBase { get; set; } = new("https://api.openai.com/v1/");

	/// <summary>
	/// An http(s) address as a base, or null for blank or other text. A bare host
	/// ("http://127.0.0.1:8931") means the API's <c>/v1/</c> on it.
	/// </summary>
	public static Uri? ParseApiBase(string? text)
	{
		if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
			|| uri.Scheme is not ("http" or "https")) return null;
		var path = uri.AbsolutePath == "/" ? "/v1/" : uri.AbsolutePath.TrimEnd('/') + "/";
		return new UriBuilder(uri) { Path = path, Query = "", Fragment = "" }.Uri;
	}
}

public enum ProblemKind { Unexpected, Other, BadKey, NoCredit, RateLimit, NoAccess, ServerError, NoNetwork }

/// <summary>What went wrong with OpenAI, and the text to show for it.</summary>
public sealed class OpenAIProblem
{
	/// <summary>The localized text for a key such as <c>OpenAIProblem_BadKey</c>, or null.</summary>
	public static Func<string, string?> Texts { get; set; } = _ => null;

	readonly string? _raw;

	public OpenAIProblem(ProblemKind kind, string? Message = null)
	{
		Kind = kind;
		_raw = Message;
	}

	public ProblemKind Kind { get; }

	/// <summary>The localized text of a known kind, else the message as given.</summary>
	public string Message =>
		(Kind is ProblemKind.Unexpected or ProblemKind.Other ? null : Texts("OpenAIProblem_" + Kind))
		?? _raw ?? Kind.ToString();

	/// <summary>A realtime <c>error</c> event's code and message as a problem.</summary>
	public static OpenAIProblem FromEvent(string? code, string? message) => new(KindOf(null, code), message);

	internal static ProblemKind KindOf(HttpStatusCode? status, string? code) => code switch
	{
		"invalid_api_key" => ProblemKind.BadKey,
		"insufficient_quota" => ProblemKind.NoCredit,
		"rate_limit_exceeded" => ProblemKind.RateLimit,
		"model_not_found" or "unsupported_country_region_territory" => ProblemKind.NoAccess,
		_ => status switch
		{
			HttpStatusCode.Unauthorized => ProblemKind.BadKey,
			HttpStatusCode.TooManyRequests => ProblemKind.RateLimit,
			HttpStatusCode.Forbidden or HttpStatusCode.NotFound => ProblemKind.NoAccess,
			>= HttpStatusCode.InternalServerError => ProblemKind.ServerError,
			_ => ProblemKind.Other,
		},
	};
}

public sealed class OpenAIException(OpenAIProblem problem) : Exception(problem.Message)
{
	public OpenAIProblem Problem { get; } = problem;
}
