namespace ObreZa.Core;

/// <summary>How a dictation session ended.</summary>
public enum Outcome
{
	Typed,
	Failed,
	Cancelled,
}
