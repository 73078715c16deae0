using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObreZa.Core.Shortcuts;

/// <summary>
/// A global keyboard shortcut: modifiers plus one key, e.g. <c>Ctrl+Super+Space</c>.
///
/// Canonical form is an ordered, <c>+</c>-separated chord (<c>Ctrl</c>, <c>Alt</c>, <c>Shift</c>,
/// <c>Super</c>, then the key). <see cref="PortalTrigger"/> produces the XDG trigger grammar
/// (<c>CTRL+LOGO+space</c>), <see cref="Display"/> a readable label, and
/// <see cref="FromDescription"/> reads an accelerator-style description
/// (<c>&lt;Control&gt;&lt;Super&gt;space</c>) as well as the chord form.
///
/// Pure: no process or display access, so parsing is fully testable.
/// </summary>
public sealed record Shortcut(ShortcutModifiers Modifiers, string Key)
{
	public const string DefaultDictate = "Ctrl+Super+Space";
	public const string DefaultTranslate = "Ctrl+Shift+Super+Space";

	/// <summary>xdg-desktop-portal GlobalShortcuts shortcut ids.</summary>
	public const string DictateId = "dictate";
	public const string TranslateId = "translate";

	/// <summary>
	/// Looks up the label for a modifier or Space (keys like <c>Key_Ctrl</c>); <c>null</c> or empty
	/// keeps the plain name.
	/// </summary>
	public static Func<string, string?>? KeyNames { get; set; }

	/// <summary>Parses canonical form; modifier aliases such as <c>Control</c> or <c>Win</c> are accepted too.</summary>
	public static Shortcut? Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		var mods = ShortcutModifiers.None;
		string? key = null;
		foreach (var part in text.Split('+'))
		{
			var p = part.Trim();
			// An empty part, as in "Ctrl++Space" or a trailing '+', rejects the whole text.
			if (p.Length == 0) return null;
			// A repeated modifier just ORs in again, but a second key makes the parse fail.
			if (ModifierOf(p) is { } m) mods |= m;
			else if (key == null && KeyOf(p) is { } k) key = k;
			else return null;
		}
		if (key == null) return null;
		// A key with no modifier is accepted only for F1–F24, so a plain letter or Space is never
		// a shortcut here.
		if (mods == ShortcutModifiers.None && !IsFunctionKey(key)) return null;
		return new Shortcut(mods, key);
	}

	/// <summary>
	/// Still null when the fallback does not parse either.
	/// </summary>
	public static Shortcut? ParseOr(string? text, string fallback) => Parse(text) ?? Parse(fallback);

	/// <summary>Canonical text form, suitable for config files.</summary>
	public override string ToString() => string.Join("+", Parts());

	/// <summary>Human label: names each modifier and uppercases single keys.</summary>
	public string Display =>
		string.Join(" + ", Parts().Select(Name));

	/// <summary>XDG external-trigger grammar: <c>CTRL+LOGO+space</c>.</summary>
	public string PortalTrigger
	{
		get
		{
			var parts = new List<string>();
			if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) parts.Add("CTRL");
			if (Modifiers.HasFlag(ShortcutModifiers.Alt)) parts.Add("ALT");
			if (Modifiers.HasFlag(ShortcutModifiers.Shift)) parts.Add("SHIFT");
			if (Modifiers.HasFlag(ShortcutModifiers.Super)) parts.Add("LOGO");
			parts.Add(Key);
			return string.Join("+", parts);
		}
	}

	/// <summary>X11 keysym of the main key, for the grab backends.</summary>
	public uint Keysym => KeysymOf(Key);

	public static uint KeysymOf(string key) => key switch
	{
		"space" => 0x20,
		"Insert" => 0xFF63,
		"Pause" => 0xFF13,
		"Scroll_Lock" => 0xFF14,
		_ when key.Length == 1 => key[0], // letters and digits: the ASCII code is the keysym
		_ => IsFunctionKey(key) ? (uint) (0xFFBE + int.Parse(key[1..], CultureInfo.InvariantCulture) - 1) : 0,
	};

	/// <summary>Reads an accelerator-style shortcut description, e.g. <c>&lt;Control&gt;&lt;Super&gt;space</c>.</summary>
	public static Shortcut? FromDescription(string? description)
	{
		if (string.IsNullOrWhiteSpace(description)) return null;
		var text = description.Trim();
		// Text ahead of the first modifier is dropped.
		var chord = text.IndexOf('<');
		// "Dictate <Control>space" becomes "<Control>space". This applies only without a '+', so
		// chord text is never cut.
		if (chord > 0 && !text.Contains('+')) text = text[chord..];
		var mods = ShortcutModifiers.None;
		// Without angle brackets, the text is a chord or portal trigger and gets Parse's rules,
		// including the modifier requirement.
		if (!text.Contains('<')) return Parse(text.Replace("LOGO", "Super", StringComparison.OrdinalIgnoreCase));
		var i = 0;
		while (i < text.Length && text[i] == '<')
		{
			var end = text.IndexOf('>', i);
			if (end < 0) return null;
			// An unknown name inside brackets is ignored rather than failing the parse.
			mods |= ModifierOf(text[(i + 1)..end]) ?? ShortcutModifiers.None;
			i = end + 1;
		}
		// Unlike Parse, this path accepts a bare key with no modifier.
		var key = KeyOf(text[i..].Trim());
		return key == null ? null : new Shortcut(mods, key);
	}

	private IEnumerable<string> Parts()
	{
		if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) yield return "Ctrl";
		if (Modifiers.HasFlag(ShortcutModifiers.Alt)) yield return "Alt";
		if (Modifiers.HasFlag(ShortcutModifiers.Shift)) yield return "Shift";
		if (Modifiers.HasFlag(ShortcutModifiers.Super)) yield return "Super";
		// Written form differs from stored form ("space" → "Space"); KeyOf lowercases, so both
		// parse back.
		yield return Key switch
		{
			"space" => "Space",
			"Scroll_Lock" => "ScrollLock",
			_ when Key.Length == 1 => Key.ToUpperInvariant(),
			_ => Key,
		};
	}

	/// <summary>
	/// Only modifiers and Space are looked up for a label. Letters and F keys keep their text.
	/// </summary>
	private static string Name(string part) =>
		part is "Ctrl" or "Alt" or "Shift" or "Super" or "Space"
			&& KeyNames?.Invoke("Key_" + part) is { Length: > 0 } name
				? name : part;

	private static ShortcutModifiers? ModifierOf(string part) => part.ToLowerInvariant() switch
	{
		"ctrl" or "control" or "primary" => ShortcutModifiers.Ctrl,
		"mod1" or "alt" => ShortcutModifiers.Alt,
		"shift" => ShortcutModifiers.Shift,
		"logo" or "meta" or "mod4" or "win" or "super" => ShortcutModifiers.Super,
		_ => null,
	};

	private static string? KeyOf(string part)
	{
		var low = part.ToLowerInvariant();
		return low switch
		{
			"space" => "space",
			"insert" => "Insert",
			"pause" => "Pause",
			"scrolllock" or "scroll_lock" => "Scroll_Lock",
			_ when low.Length == 1 && char.IsAsciiLetterOrDigit(low[0]) => low,
			_ when low.Length is >= 2 and <= 3 && low[0] == 'f' && int.TryParse(low[1..], out var n) && n is >= 1 and <= 24
				=> "F" + n.ToString(CultureInfo.InvariantCulture),
			_ => null,
		};
	}

	private static bool IsFunctionKey(string key) =>
		key.Length is >= 2 and <= 3 && key[0] == 'F' && int.TryParse(key[1..], out var n) && n is >= 1 and <= 24;
}
