namespace ObreZa.Core;

/// <summary>24 kHz mono 16-bit PCM audio, delivered in chunks.</summary>
public interface IAudioSource : IDisposable
{
	/// <summary>
	/// Starts delivering: <paramref name="chunk"/> for each piece of PCM, <paramref name="ended"/>
	/// once when the source ends by itself (null, or the reason it failed).
	/// </summary>
	void Start(Action<byte[]> chunk, Action<string?> ended);

	/// <summary>Stops delivering; no <c>ended</c> call follows.</summary>
	void Stop();
}
