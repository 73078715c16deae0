namespace ObreZa.Core;

public static class FontFallbacks
{
	/// <summary>
	/// CJK font families, the faces for <paramref name="languageName"/> first: Japanese for "ja",
	/// Korean for "ko", Traditional Chinese for "zh-Hant", "zh-TW", "zh-HK" and "zh-MO",
	/// Simplified Chinese for other Chinese and for every other language.
	/// </summary>
	public static IReadOnlyList<string> Cjk(string languageName)
	{
		var name = languageName.Replace('_', '-').ToLowerInvariant();
		string[] order = name switch
		{
			_ when name == "ja" || name.StartsWith("ja-", StringComparison.Ordinal) => ["JP", "SC", "TC", "KR"],
			_ when name == "ko" || name.StartsWith("ko-", StringComparison.Ordinal) => ["KR", "SC", "TC", "JP"],
			_ when name.StartsWith("zh-hant", StringComparison.Ordinal) || name is "zh-tw" or "zh-hk" or "zh-mo" => ["TC", "SC", "JP", "KR"],
			_ => ["SC", "TC", "JP", "KR"],
		};
		// Noto and Source Han are the same faces under two names, as distributions ship them.
		return [.. order.Select(o => "Noto Sans CJK " + o), .. order.Select(o => "Source Han Sans " + o)];
	}
}
