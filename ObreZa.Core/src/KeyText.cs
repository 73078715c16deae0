namespace ObreZa.Core;

public static class KeyText
{
	/// <summary>
	/// An API key to show: its first three and last four characters, the middle hidden
	/// ("sk-…wxyz"). A key too short to keep the middle secret is hidden whole.
	/// </summary>
	public static string Mask(string key) =>
		key.Length < 12 ? "…" : key[..3] + "…" + key[^4..];
}
