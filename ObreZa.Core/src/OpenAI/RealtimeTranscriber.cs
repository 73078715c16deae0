using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ObreZa.Core;

/// <summary>What the realtime transcription socket reports.</summary>
public abstract record RealtimeEvent;

/// <summary>The audio sent so far became item <paramref name="ItemId"/>.</summary>
public sealed record CommittedEvent(string ItemId) : RealtimeEvent;

/// <summary>More of item <paramref name="ItemId"/>'s text.</summary>
public sealed record TranscriptionDeltaEvent(string ItemId, string Delta) : RealtimeEvent;

/// <summary>Item <paramref name="ItemId"/>'s whole text (empty when its transcription failed).</summary>
public sealed record TranscriptionCompletedEvent(string ItemId, string Transcript) : RealtimeEvent;

public sealed record ErrorEvent(string? Code, string? Message) : RealtimeEvent;

/// <summary>
/// A transcription session on the Realtime API's WebSocket: audio (24 kHz mono 16-bit PCM) goes
/// in, and is transcribed one commit at a time.
/// </summary>
public sealed class RealtimeTranscriber : IAsyncDisposable
{
	static readonly TimeSpan s_answerWait = TimeSpan.FromSeconds(15);
	readonly ClientWebSocket _socket = new();
	readonly SemaphoreSlim _sending = new(1, 1);
	readonly CancellationTokenSource _stop = new();
	Task? _reader;
	volatile int _disposed;

	public event Action<RealtimeEvent>? Received;

	/// <summary>The socket closed: null when this side closed it, else why.</summary>
	public event Action<OpenAIProblem?>? Ended;

	/// <summary>Null when the key can open a transcription session, else why not.</summary>
	public static async Task<OpenAIProblem?> CheckAsync(Uri apiBase, string key)
	{
		await using var check = new RealtimeTranscriber();
		try { await check.ConnectAsync(apiBase, key).ConfigureAwait(false); return null; }
		catch (OpenAIException ex) { return ex.Problem; }
	}

	/// <summary>Opens the socket and sets the session up; throws <see cref="OpenAIException"/> when either fails.</summary>
	public async Task ConnectAsync(Uri apiBase, string key)
	{
		var address = new UriBuilder(new Uri(apiBase, "realtime?intent=transcription"))
			{ Scheme = apiBase.Scheme == "https" ? "wss" : "ws" }.Uri;
		_socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
		_socket.Options.CollectHttpResponseDetails = true;
		using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
		wait.CancelAfter(s_answerWait);
		try
		{
			try { await _socket.ConnectAsync(address, wait.Token).ConfigureAwait(false); }
			catch (WebSocketException ex) when ((int)_socket.HttpStatusCode is not (0 or 101))
			{
				var status = _socket.HttpStatusCode;
				throw new OpenAIException(new OpenAIProblem(OpenAIProblem.KindOf(status, null), $"HTTP {(int)status}: {ex.Message}"));
			}
			await SendAsync(new
			{
				type = "session.update",
				session = new
				{
					type = "transcription",
					audio = new
					{
						input = new
						{
							format = new { type = "audio/pcm", rate = 24000 },
							transcription = new { model = OpenAIHttp.TranscribeModel },
							turn_detection = (object?)null,   // commits are ours
						},
					},
				},
			}).ConfigureAwait(false);
			// The session is ready once the server confirms the update.
			while (true)
			{
				using var message = await ReceiveAsync(wait.Token).ConfigureAwait(false)
					?? throw new OpenAIException(new OpenAIProblem(ProblemKind.Unexpected, "The realtime socket closed while setting up."));
				if (Text(message.RootElement, "type") is "session.updated" or "transcription_session.updated") break;
				if (Parse(message.RootElement) is ErrorEvent error) throw new OpenAIException(OpenAIProblem.FromEvent(error.Code, error.Message));
			}
		}
		catch (WebSocketException ex) { throw new OpenAIException(new OpenAIProblem(ProblemKind.NoNetwork, ex.Message)); }
		catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
		{ throw new OpenAIException(new OpenAIProblem(ProblemKind.NoNetwork, $"no answer in {s_answerWait.TotalSeconds:0} s")); }
		_reader = Task.Run(ReadLoop);
	}

	public Task AppendAsync(byte[] pcm) => SendAsync(new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(pcm) });

	/// <summary>Ends the current item; its transcription follows as events.</summary>
	public Task CommitAsync() => SendAsync(new { type = "input_audio_buffer.commit" });

	async Task SendAsync(object message)
	{
		var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
		await _sending.WaitAsync(_stop.Token).ConfigureAwait(false);
		try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token).ConfigureAwait(false); }
		finally { _sending.Release(); }
	}

	/// <summary>The next whole message, or null once the socket is closed.</summary>
	async Task<JsonDocument?> ReceiveAsync(CancellationToken ct)
	{
		var buffer = new byte[16 * 1024];
		using var whole = new MemoryStream();
		while (true)
		{
			var part = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
			if (part.MessageType == WebSocketMessageType.Close) return null;
			whole.Write(buffer, 0, part.Count);
			if (part.EndOfMessage) return JsonDocument.Parse(whole.ToArray());
		}
	}

	async Task ReadLoop()
	{
		OpenAIProblem? problem = null;
		try
		{
			while (await ReceiveAsync(_stop.Token).ConfigureAwait(false) is { } message)
				using (message)
					if (Parse(message.RootElement) is { } e) Received?.Invoke(e);
			if (_disposed == 0)
				problem = new OpenAIProblem(ProblemKind.Other, "OpenAI closed the connection: " + _socket.CloseStatusDescription);
		}
		catch (OperationCanceledException) when (_disposed != 0) { }
		catch (Exception ex) when (ex is WebSocketException or JsonException)
		{
			if (_disposed == 0)
				problem = new OpenAIProblem(ex is WebSocketException ? ProblemKind.NoNetwork : ProblemKind.Unexpected, ex.Message);
		}
		Ended?.Invoke(problem);
	}

	static string? Text(JsonElement e, string name) =>
		e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	static RealtimeEvent? Parse(JsonElement root)
	{
		var item = Text(root, "item_id") ?? "";
		return Text(root, "type") switch
		{
			"input_audio_buffer.committed" => new CommittedEvent(item),
			"conversation.item.input_audio_transcription.delta" => new TranscriptionDeltaEvent(item, Text(root, "delta") ?? ""),
			"conversation.item.input_audio_transcription.completed" => new TranscriptionCompletedEvent(item, Text(root, "transcript") ?? ""),
			// A failed item still ends, so the items after it are not held up.
			"conversation.item.input_audio_transcription.failed" => new TranscriptionCompletedEvent(item, ""),
			"error" when root.TryGetProperty("error", out var error) => new ErrorEvent(Text(error, "code"), Text(error, "message")),
			_ => null,
		};
	}

	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		if (_socket.State == WebSocketState.Open)
		{
			// Said goodbye after any send in flight; nothing is sent after it.
			using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			try
			{
				await _sending.WaitAsync(close.Token).ConfigureAwait(false);
				await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, close.Token).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
		}
		_stop.Cancel();
		if (_reader is { } reader) await reader.ConfigureAwait(false);
		_socket.Dispose();
	}
}
