/*
 * Reads the os-release key=value file from /etc and then from /usr/lib, and returns the first
 * usable name of the running system. If neither file gives one, it returns "Linux".
 */
namespace ObreZa.Core.Reviews;

public static class OsRelease
{
	/// <summary>
	/// PRETTY_NAME of os-release (/etc, else /usr/lib), else NAME and VERSION_ID, else "Linux".
	/// </summary>
	public static string Describe()
	{
		foreach (var file in new[] { "/etc/os-release", "/usr/lib/os-release" })
		{
			string[] lines;
			try { lines = File.ReadAllLines(file); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
			var values = new Dictionary<string, string>();
			foreach (var line in lines)
			{
				var eq = line.IndexOf('=');
				// A line with no key before '=' and any comment line is skipped. When a key
				// repeats, the later line wins. Trim removes every quote character at either end,
				// so "'x'" gives x.
				if (eq <= 0 || line.StartsWith('#')) continue;
				values[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"', '\'');
			}
			if (values.GetValueOrDefault("PRETTY_NAME") is { Length: > 0 } pretty) return pretty;
			// With neither NAME nor VERSION_ID this is " ".Trim(), which is empty, so the loop
			// moves on to the next file.
			var named = $"{values.GetValueOrDefault("NAME")} {values.GetValueOrDefault("VERSION_ID")}".Trim();
			if (named.Length > 0) return named;
		}
		return "Linux";
	}
}
