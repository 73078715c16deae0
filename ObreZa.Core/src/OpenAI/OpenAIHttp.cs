using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObreZa.Core;

/// <summary>The whole-file pass after a session stops.</summary>
public static class FinalPass
{
	/// <summary>How long the whole-file transcription may take before the live text is used.</summary>
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);
}

/// <summary>The OpenAI API's plain HTTP requests.</summary>
public static class OpenAIHttp
{
	internal const string TranscribeModel = "gpt-4o-transcribe";
	static readonly HttpClient s_http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

	/// <summary>
	/// The text of a WAV file (POST audio/transcriptions). <paramref name="language"/> is the
	/// spoken language's code, or "auto" to let the model tell.
	/// </summary>
	public static async Task<string> TranscribeAsync(Uri apiBase, string key, byte[] wav, string language, CancellationToken ct)
	{
		using var form = new MultipartFormDataContent();
		var file = new ByteArrayContent(wav);
		file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
		form.Add(file, "file", "speech.wav");
		form.Add(new StringContent(TranscribeModel), "model");
		// The API takes ISO 639-1: "zh-Hant" is sent as "zh".
		if (language != "auto") form.Add(new StringContent(language.Split('-')[0]), "language");
		using var answer = await SendAsync(new HttpRequestMessage(HttpMethod.Post, new Uri(apiBase, "audio/transcriptions")) { Content = form },
			key, ct).ConfigureAwait(false);
		return answer.RootElement.GetProperty("text").GetString() ?? "";
	}

	/// <summary>Null when the key lists the models (GET models), else why not.</summary>
	public static async Task<OpenAIProblem?> TestKeyAsync(Uri apiBase, string key)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
		try
		{
			using var _ = await SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(apiBase, "models")), key, timeout.Token)
				.ConfigureAwait(false);
			return null;
		}
		catch (OpenAIException ex) { return ex.Problem; }
		catch (OperationCanceledException) { return new OpenAIProblem(ProblemKind.NoNetwork, "no answer in 20 s"); }
	}

	/// <summary>Sends with the key; the JSON answer, or an <see cref="OpenAIException"/> saying why none came.</summary>
	internal static async Task<JsonDocument> SendAsync(HttpRequestMessage request, string key, CancellationToken ct)
	{
		using var _ = request;
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
		HttpResponseMessage response;
		try { response = await s_http.SendAsync(request, ct).ConfigureAwait(false); }
		catch (HttpRequestException ex) { throw new OpenAIException(new OpenAIProblem(ProblemKind.NoNetwork, ex.Message)); }
		using (response)
		{
			var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			JsonDocument? json = null;
			try { json = JsonDocument.Parse(body); } catch (JsonException) { }
			if (response.IsSuccessStatusCode && json is not null) return json;
			using (json)
			{
				// OpenAI's errors read {"error": {"message", "type", "code"}}.
				string? code = null, message = null;
				if (json?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("error", out var error)
					&& error.ValueKind == JsonValueKind.Object)
				{
					code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
					message = error.TryGetProperty("message", out var m) ? m.GetString() : null;
				}
				var status = response.StatusCode;
				throw new OpenAIException(new OpenAIProblem(
					response.IsSuccessStatusCode ? ProblemKind.Unexpected : OpenAIProblem.KindOf(status, code),
					message ?? (response.IsSuccessStatusCode ? "The answer was not JSON." : $"HTTP {(int)status} {response.ReasonPhrase}")));
			}
		}
	}
}
