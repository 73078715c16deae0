namespace ObreZa.Audio;

/// <summary>A microphone the recorder can use.</summary>
public sealed record MicrophoneInfo(string Name, string Description);
