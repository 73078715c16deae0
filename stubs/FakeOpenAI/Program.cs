// Stands in for the OpenAI API (https://api.openai.com/v1/) on 127.0.0.1, for tests and demo runs:
// GET /v1/models, POST /v1/audio/transcriptions, POST /v1/chat/completions and the Realtime API's
// transcription WebSocket /v1/realtime. It hears the tone alphabet of Tones.cs, and its
// "translation" tags the text with the target language ("[el] hello world").
//   dotnet FakeOpenAI.dll --urls http://127.0.0.1:PORT --key KEY [--key KEY2...]
//   dotnet FakeOpenAI.dll --make-wav "some words" file.wav
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var keys = args.Select((a, i) => (a, i)).Where(p => p.a == "--key" && p.i + 1 < args.Length).Select(p => args[p.i + 1]).ToHashSet();
var make = Array.IndexOf(args, "--make-wav");
if (make >= 0)
{
	if (make + 2 >= args.Length) { Console.Error.WriteLine("usage: --make-wav \"some words\" file.wav"); return 2; }
	File.WriteAllBytes(args[make + 2], Tones.Wav(Tones.Encode(args[make + 1])));
	return 0;
}

var builder = WebApplication.CreateBuilder(args);
if (!args.Contains("--urls")) builder.WebHost.UseUrls("http://127.0.0.1:8931");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// OpenAI's own error shape.
IResult Error(int status, string message, string type, string? code) =>
	Results.Json(new { error = new { message, type, param = (string?)null, code } }, statusCode: status);

// Every request carries an accepted key, as OpenAI's do.
app.Use(async (context, next) =>
{
	var given = context.Request.Headers.Authorization.ToString();
	var key = given.StartsWith("Bearer ", StringComparison.Ordinal) ? given[7..] : "";
	if (keys.Contains(key)) { await next(context); return; }
	var shown = key.Length > 8 ? key[..3] + "*****" + key[^4..] : key;
	await Error(401, $"Incorrect API key provided: {shown}. You can find your API key at https://platform.openai.com/account/api-keys.",
		"invalid_request_error", "invalid_api_key").ExecuteAsync(context);
});

long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
// Lists only these two models, with this process's start time as their creation time; OpenAI lists
// every model the key can use, each with its own creation time.
app.MapGet("/v1/models", () => Results.Json(new
{
	@object = "list",
	data = new[] { "gpt-4o-transcribe", "gpt-4o-mini" }.Select(id => new { id, @object = "model", created, owned_by = "system" }),
}));

app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
{
	if (!request.HasFormContentType) return Error(400, "Expected a multipart/form-data body.", "invalid_request_error", null);
	var form = await request.ReadFormAsync();
	if (string.IsNullOrEmpty(form["model"])) return Error(400, "you must provide a model parameter", "invalid_request_error", null);
	if (form.Files.GetFile("file") is not { } file) return Error(400, "you must provide a file parameter", "invalid_request_error", null);
	using var bytes = new MemoryStream();
	await file.CopyToAsync(bytes);
	// Only 16-bit mono PCM WAV is read, and the text is spelled back from the tone alphabet of
	// Tones.cs; OpenAI also takes formats such as mp3 and recognises real speech.
	if (Tones.ReadWav(bytes.ToArray()) is not { } wav)
		return Error(400, "Invalid file format. This stand-in reads 16-bit mono PCM WAV.", "invalid_request_error", "invalid_value");
	return Results.Json(new { text = Tones.Decode(wav.Pcm, wav.Rate) });
});

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
	var body = await JsonNode.ParseAsync(request.Body);
	var messages = body?["messages"]?.AsArray().Select(m => (Role: (string?)m?["role"], Content: (string?)m?["content"])).ToList();
	if (messages is not { Count: > 0 }) return Error(400, "Missing required parameter: 'messages'.", "invalid_request_error", "missing_required_parameter");
	// The target is read from the instructions' "language code xx".
	var instructions = string.Join("\n", messages.Where(m => m.Role is "system" or "developer").Select(m => m.Content));
	var target = Regex.Match(instructions, @"language code ([A-Za-z]{2,3}(?:-[A-Za-z]+)?)") is { Success: true } match ? match.Groups[1].Value : "?";
	var text = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
	// The answer is the last user message with the target code put in front, and it has no usage
	// field; OpenAI's answer is written by the model and reports token counts in usage.
	return Results.Json(new
	{
		id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
		@object = "chat.completion",
		created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
		model = (string?)body?["model"],
		choices = new[] { new { index = 0, message = new { role = "assistant", content = $"[{target}] {text}" }, finish_reason = "stop" } },
	});
});

app.Map("/v1/realtime", async (HttpContext context) =>
{
	// Only transcription sessions are served here, whereas OpenAI's /v1/realtime also opens
	// conversation sessions.
	if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["intent"] != "transcription")
	{
		await Error(400, "This stand-in serves transcription sessions: /v1/realtime?intent=transcription over a WebSocket.",
			"invalid_request_error", null).ExecuteAsync(context);
		return;
	}
	using var socket = await context.WebSockets.AcceptWebSocketAsync();
	// A client that drops the connection ends its session.
	try { await Realtime(socket, context.RequestAborted); }
	catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
});

app.Run();
return 0;

// One transcription session: audio appended to a buffer; each commit is decoded into one item.
static async Task Realtime(WebSocket socket, CancellationToken ct)
{
	var events = 0;
	var items = 0;
	string? previous = null;
	var audio = new MemoryStream();
	JsonObject session = new() { ["type"] = "transcription", ["id"] = "sess_" + Guid.NewGuid().ToString("N")[..20] };
	Task Send(JsonObject e)
	{
		e["event_id"] = "event_" + ++events;
		return socket.SendAsync(Encoding.UTF8.GetBytes(e.ToJsonString()), WebSocketMessageType.Text, true, ct);
	}
	Task Fail(string code, string message) => Send(new()
	{
		["type"] = "error",
		["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message, ["param"] = null },
	});

	await Send(new() { ["type"] = "session.created", ["session"] = session.DeepClone() });
	var buffer = new byte[64 * 1024];
	var message = new MemoryStream();
	while (socket.State == WebSocketState.Open)
	{
		var part = await socket.ReceiveAsync(buffer, ct);
		if (part.MessageType == WebSocketMessageType.Close)
		{
			await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
			break;
		}
		message.Write(buffer, 0, part.Count);
		if (!part.EndOfMessage) continue;
		JsonNode? e;
		try { e = JsonNode.Parse(message.ToArray()); } catch (JsonException) { e = null; }
		message.SetLength(0);
		switch ((string?)e?["type"])
		{
			case "session.update":
				if ((string?)e!["session"]?["type"] != "transcription")
				{
					await Fail("invalid_value", "This stand-in serves transcription sessions only (session.type \"transcription\").");
					break;
				}
				foreach (var (name, value) in e["session"]!.AsObject()) session[name] = value?.DeepClone();
				await Send(new() { ["type"] = "session.updated", ["session"] = session.DeepClone() });
				break;
			case "input_audio_buffer.append":
				try { audio.Write(Convert.FromBase64String((string?)e!["audio"] ?? "")); }
				catch (FormatException) { await Fail("invalid_value", "Invalid 'audio'. Expected base64-encoded audio bytes."); }
				break;
			case "input_audio_buffer.commit":
				// OpenAI refuses commits of less than 100 ms.
				var ms = audio.Length / 2 * 1000.0 / Tones.Rate;
				if (ms < 100)
				{
					await Fail("input_audio_buffer_commit_empty",
						$"Error committing input audio buffer: buffer too small. Expected at least 100ms of audio, but buffer only has {ms:0.00}ms of audio.");
					break;
				}
				var item = "item_" + ++items;
				await Send(new() { ["type"] = "input_audio_buffer.committed", ["item_id"] = item, ["previous_item_id"] = previous });
				previous = item;
				// A commit is decoded whole, only once it arrives, and sent as one delta per word;
				// OpenAI's deltas need not fall on word boundaries.
				var text = Tones.Decode(audio.ToArray());
				audio.SetLength(0);
				// One delta a word, then the whole.
				var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				for (var i = 0; i < words.Length; i++)
					await Send(new() { ["type"] = "conversation.item.input_audio_transcription.delta", ["item_id"] = item, ["content_index"] = 0, ["delta"] = (i > 0 ? " " : "") + words[i] });
				await Send(new() { ["type"] = "conversation.item.input_audio_transcription.completed", ["item_id"] = item, ["content_index"] = 0, ["transcript"] = text });
				break;
			default:
				await Fail("invalid_value", $"Invalid value: '{(string?)e?["type"]}'. This stand-in knows session.update, input_audio_buffer.append and input_audio_buffer.commit.");
				break;
		}
	}
}
