/*
 * Feeds a PCM byte array to a chunk callback from a background thread, then calls ended with null
 * unless Stop came first.
 */
using ObreZa.Core;

namespace ObreZa.Audio;

/// <summary>A recorded 24 kHz mono 16-bit file as the session's source.</summary>
internal sealed class WavFileSource : IAudioSource
{
    readonly byte[] _pcm;
    readonly bool _realTime;
    volatile bool _stopped;
    public WavFileSource(byte[] pcm, bool realTime = true) { _pcm = pcm; _realTime = realTime; }
    public static WavFileSource FromFile(string path, bool realTime = true)
        => new(Wav.Read(File.ReadAllBytes(path)), realTime);

    public void Start(Action<byte[]> chunk, Action<string?> ended)
    {
        new Thread(() =>
        {
            // Each 4800-byte chunk is 0.1 s at 24 kHz, 2 bytes per sample, so the 100 ms sleep
            // keeps real-time pace; the last chunk may be shorter.
            for (int i = 0; i < _pcm.Length && !_stopped; i += 4800)
            {
                chunk(_pcm.AsSpan(i, Math.Min(4800, _pcm.Length - i)).ToArray());
                if (_realTime) Thread.Sleep(100);
            }
            if (!_stopped) ended(null);
        }) { IsBackground = true, Name = "Voice audio file" }.Start();
    }
    public void Stop() => _stopped = true;
    public void Dispose() => Stop();
}
