using System.Text;
using System.Text.RegularExpressions;

namespace ObreZa.Core;

/// <summary>Pieces of transcript joined into one text, a space between them where the script uses one.</summary>
public sealed partial class TranscriptJoiner
{
	readonly StringBuilder _text = new();

	/// <summary>Everything added so far.</summary>
	public string Text => _text.ToString();

	/// <summary>Adds a piece; gives back what to type for it (with its leading space), or "" for a blank piece.</summary>
	public string Add(string piece)
	{
		piece = Normalize(piece);
		if (piece.Length == 0) return "";
		if (_text.Length > 0 && !Unspaced(_text[^1]) && !Unspaced(piece[0]) && !",.;:!?)]}»”’…".Contains(piece[0]))
			piece = " " + piece;
		_text.Append(piece);
		return piece;
	}

	/// <summary>Runs of white space as one space, none at the ends.</summary>
	public static string Normalize(string text) => Spaces().Replace(text, " ").Trim();

	// Chinese and Japanese text, and its punctuation, runs on without spaces.
	static bool Unspaced(char c) => c is >= '\u3000' and <= '\u30FF' or >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';

	[GeneratedRegex(@"\s+")]
	private static partial Regex Spaces();
}
