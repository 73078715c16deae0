namespace ObreZa.Core;

/// <summary>
/// Tells speech from quiet in 24 kHz mono 16-bit PCM: a pause is half a second of quiet after
/// speech. Quiet is measured against the room's own noise floor.
/// </summary>
public sealed class VoiceActivity
{
	const int FrameSamples = 480;                    // 20 ms
	const int PauseFrames = 25;                      // 0.5 s
	readonly List<byte> _carry = [];                 // bytes of a frame not yet whole
	double _floor = 0.003;                           // RMS of the quiet, 0 to 1
	bool _spoken;
	int _quietFrames;

	/// <summary>The last chunk's loudness, 0 to 1 (-60 dBFS to full scale).</summary>
	public double Level { get; private set; }

	/// <summary>Takes a chunk; true when it ends a pause after speech (once per pause).</summary>
	public bool Feed(byte[] chunk)
	{
		_carry.AddRange(chunk);
		var pause = false;
		double loudest = 0;
		var whole = _carry.Count / (FrameSamples * 2) * FrameSamples * 2;
		for (var at = 0; at < whole; at += FrameSamples * 2)
		{
			double sum = 0;
			for (var i = at; i < at + FrameSamples * 2; i += 2)
			{
				double sample = (short)(_carry[i] | _carry[i + 1] << 8) / 32768.0;
				sum += sample * sample;
			}
			var rms = Math.Sqrt(sum / FrameSamples);
			loudest = Math.Max(loudest, rms);
			// The floor follows quiet at once and noise only slowly.
			_floor = rms < _floor ? rms : _floor + (rms - _floor) * 0.002;
			if (rms > Math.Max(0.01, _floor * 4)) { _spoken = true; _quietFrames = 0; }
			else if (_spoken && ++_quietFrames >= PauseFrames) { _spoken = false; pause = true; }
		}
		_carry.RemoveRange(0, whole);
		if (whole > 0) Level = Math.Clamp(1 + 20 * Math.Log10(Math.Max(loudest, 1e-6)) / 60, 0, 1);
		return pause;
	}
}
