namespace ObreZa.Core.Typing;

/// <summary>The keycode to keysym bindings to apply, then the steps to press with them in place.</summary>
public sealed record KeyBatch(IReadOnlyDictionary<byte, uint> Changes, IReadOnlyList<KeyStep> Steps);

/// <summary>One key press: the keycode, and whether its level 1 needs Shift.</summary>
public readonly record struct KeyStep(byte Key, bool Shift);
