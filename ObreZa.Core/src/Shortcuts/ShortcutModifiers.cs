namespace ObreZa.Core.Shortcuts;

/// <summary>The modifier keys of a <see cref="Shortcut"/>.</summary>
[Flags]
public enum ShortcutModifiers
{
	None = 0,
	Ctrl = 1,
	Alt = 2,
	Shift = 4,
	Super = 8,
}

/// <summary>Hold: dictates while the shortcut is held. Toggle: one press starts, the next stops.</summary>
public enum HotkeyMode
{
	Hold,
	Toggle,
}
