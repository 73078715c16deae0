namespace ObreZa.Core.Shortcuts;

/// <summary>What a tracked press or key means to the recognition session.</summary>
public enum ShortcutSignal
{
	None,

	/// <summary>Push-to-talk: start on the press, stop on the release.</summary>
	Start,
	Stop,

	/// <summary>Toggle mode: each press toggles the session.</summary>
	Toggle,

	/// <summary>The same for the translation shortcut.</summary>
	StartTranslate,
	ToggleTranslate,

	/// <summary>Escape dismissed the session with no text typed.</summary>
	Escape,

	/// <summary>Another key was pressed while a push-to-talk shortcut was held.</summary>
	Abort,
}

/// <summary>
/// The sans-I/O core of global shortcut handling.
///
/// A backend reports shortcut presses/releases and other key events; this tracker interprets them:
/// <list type="bullet">
///   <item><description><em>push-to-talk</em> — a press starts and remembers the shortcut held; its
///     release while recording stops.</description></item>
///   <item><description><em>toggle</em> — every fresh press toggles.</description></item>
///   <item><description><em>translation</em> — the translation shortcut yields the translate variant
///     of either signal.</description></item>
///   <item><description><em>escape</em> — dismisses while recording or while
///     <see cref="EscapeDismisses"/> is set; the press and its release are both swallowed.</description></item>
///   <item><description><em>abort</em> — in push-to-talk, pressing a key other than a modifier or a
///     shortcut key while recording aborts.</description></item>
/// </list>
/// Only the set of shortcut ids currently down is kept here; modifier bookkeeping lives in the backends.
/// </summary>
public sealed class ShortcutTracker
{
	private readonly HashSet<string> _down = [];
	private string? _holder;
	private bool _swallowEscapeUp;
	private bool _recording;

	/// <summary>The configured shortcuts; the defaults until the config says otherwise.</summary>
	public Shortcut Dictate { get; set; } = Shortcut.Parse(Shortcut.DefaultDictate)!;
	public Shortcut Translate { get; set; } = Shortcut.Parse(Shortcut.DefaultTranslate)!;
	public HotkeyMode Mode { get; set; }

	public const uint EscapeKeysym = 0xFF1B;

	/// <summary>True while a session is recording; clearing it forgets the held shortcut.</summary>
	public bool Recording
	{
		get => _recording;
		// Clearing forgets the holder, so a later release of that shortcut emits no Stop.
		set { _recording = value; if (!value) _holder = null; }
	}

	/// <summary>Whether escape still dismisses the current session when it is not recording.</summary>
	public bool EscapeDismisses { get; set; }

	/// <summary>
	/// A global grab fired; <paramref name="id"/> is
	/// <see cref="Shortcut.DictateId"/> or <see cref="Shortcut.TranslateId"/>.
	/// Repeats while the shortcut stays down are ignored.
	/// </summary>
	public ShortcutSignal Pressed(string id)
	{
		var translate = id == Shortcut.TranslateId;
		// A failed Add means the id is already down (auto-repeat). It stays down until Released.
		if (!_down.Add(id)) return ShortcutSignal.None;
		if (Mode == HotkeyMode.Hold)
		{
			// A press while already recording, e.g. translate during a dictate hold, is ignored
			// and does not become the holder.
			if (Recording) return ShortcutSignal.None;
			_holder = id; // only this shortcut's release completes the hold
			return translate ? ShortcutSignal.StartTranslate : ShortcutSignal.Start;
		}
		return translate ? ShortcutSignal.ToggleTranslate : ShortcutSignal.Toggle;
	}

	/// <summary>A shortcut released; in Hold mode the held shortcut's release stops the recording.</summary>
	public ShortcutSignal Released(string id)
	{
		// Always cleared, even in Toggle mode, so the next press counts as fresh.
		_down.Remove(id);
		if (Mode == HotkeyMode.Hold && Recording && _holder == id)
		{
			_holder = null;
			return ShortcutSignal.Stop;
		}
		return ShortcutSignal.None;
	}

	/// <summary>
	/// A keyboard event other than a shortcut. Returns the signal and whether the event should be
	/// swallowed: an escape that dismisses is swallowed, and so is its release.
	/// </summary>
	public (ShortcutSignal Signal, bool Swallow) Key(uint keysym, bool press)
	{
		if (keysym == EscapeKeysym)
		{
			// A release is swallowed only when its press was. The flag is reset on every release.
			if (!press) { var swallow = _swallowEscapeUp; _swallowEscapeUp = false; return (ShortcutSignal.None, swallow); }
			// Escape dismisses while recording, or while the session may still be dismissed.
			if (Recording || EscapeDismisses)
			{
				_swallowEscapeUp = true;
				_holder = null; // the grab's release must not complete the session again
				return (ShortcutSignal.Escape, true);
			}
			return (ShortcutSignal.None, false);
		}
		// Abort applies only in Hold mode while the held shortcut is recording, and only on
		// presses.
		if (!press || !Recording || Mode != HotkeyMode.Hold || _holder == null) return (ShortcutSignal.None, false);
		// The main keys of both shortcuts count as chord progress, e.g. pressing Space while
		// Ctrl+Super are held.
		if (IsModifier(keysym) || SameKey(keysym, Dictate.Keysym) || SameKey(keysym, Translate.Keysym))
			return (ShortcutSignal.None, false); // chord progress, not yet a decision
		_holder = null; // the shortcut's own release is already handled by the abort
		return (ShortcutSignal.Abort, false);
	}

	private static bool SameKey(uint a, uint b) =>
		a == b || a < 0x80 && b < 0x80 && char.ToLowerInvariant((char)a) == char.ToLowerInvariant((char)b);

	public static bool IsModifier(uint keysym) =>
		keysym is >= 0xFFE1 and <= 0xFFEE or 0xFE03 or 0xFE11 or 0xFF7E or 0xFF7F;
}
