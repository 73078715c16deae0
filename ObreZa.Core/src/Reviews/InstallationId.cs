using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ObreZa.Core.Reviews;

/// <summary>
/// Stable per-machine installation IDs, derived from the machine-id file and a product tag so they
/// survive reinstalls of the app.
/// </summary>
public static partial class InstallationId
{
	public static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

	/// <summary>
	/// UUIDv4-shaped hash of the machine-id and product tag. <c>null</c> for a missing machine-id.
	/// </summary>
	public static string? FromMachineId(string product, string? machineId)
	{
		// A null or blank machine-id yields null. Lowercasing keeps case differences from changing
		// the ID.
		var id = (machineId ?? "").Trim().ToLowerInvariant();
		if (id.Length == 0) return null;
		// The product tag is in the hash input, so two products on one machine get unrelated IDs.
		// 16 bytes give 32 hex digits.
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"belsarel.com installation\n{product}\n{id}"))[..16];
		// Sets version nibble 4 and variant bits 10, which IsValid's regex requires.
		bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
		bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
		var hex = Convert.ToHexStringLower(bytes);
		// 32 hex digits split 8-4-4-4-12.
		return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
	}

	/// <summary>First machine-id file with readable, non-empty content; <c>null</c> without one.</summary>
	public static string? ReadMachineId(IEnumerable<string>? files = null)
	{
		foreach (var file in files ?? MachineIdFiles)
		{
			try
			{
				// Missing or unreadable files fall through to the next file; other exceptions
				// propagate.
				if (!File.Exists(file)) continue;
				var id = File.ReadAllText(file).Trim();
				if (id.Length > 0) return id;
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
		return null;
	}

	/// <summary>
	/// The app's ID as lowercase text; without a machine-id the per-app <paramref name="fallback"/>
	/// applies.
	/// </summary>
	public static string For(string product, Func<string> fallback, IEnumerable<string>? machineIdFiles = null) =>
		FromMachineId(product, ReadMachineId(machineIdFiles)) ?? fallback().ToLowerInvariant();

	/// <summary>True for a dashed lowercase UUIDv4.</summary>
	public static bool IsValid(string? id) => id != null && Form().IsMatch(id);

	[GeneratedRegex(@"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")]
	private static partial Regex Form();

	/// <summary>
	/// The review page of <paramref name="page"/>, under the site's locale prefix where there is one;
	/// unknown languages get the English page.
	/// </summary>
	public static Uri ReviewAddress(string page, string language, string install)
	{
		var locale = SiteLanguage(language);
		// The install ID is in the fragment, so browsers do not send it to the server with the
		// request.
		return new Uri($"https://belsarel.com/{(locale != null ? locale + "/" : "")}{page}/review#install={install}");
	}

	public static Uri IdeaAddress(string app, string language, string install)
	{
		var locale = SiteLanguage(language);
		return new Uri($"https://belsarel.com/{(locale != null ? locale + "/" : "")}ideas/new?app={app}#install={install}");
	}

	/// <summary>The website's support section, under the locale prefix where there is one.</summary>
	public static Uri CoffeeAddress(string language)
	{
		var locale = SiteLanguage(language);
		return new Uri("https://belsarel.com/" + (locale != null ? locale + "/" : "") + "#coffee");
	}

	/// <summary>
	/// The website's locale path prefix for a posix or BCP 47 language name; <c>null</c> for English
	/// and every unrecognised language.
	/// </summary>
	public static string? SiteLanguage(string? language)
	{
		// Posix names are normalised first: "pt_BR" becomes "pt-br" and "de_AT" falls to "de".
		var code = (language ?? "").Trim().Replace('_', '-').ToLowerInvariant();
		return code switch
		{
			"de" or "fr" or "es" or "it" or "ja" or "ko" or "el" or "pt-br" or "zh-hans" or "zh-hant" => code,
			_ when code.StartsWith("de-", StringComparison.Ordinal) => "de",
			_ when code.StartsWith("fr-", StringComparison.Ordinal) => "fr",
			_ when code.StartsWith("es-", StringComparison.Ordinal) => "es",
			_ when code.StartsWith("it-", StringComparison.Ordinal) => "it",
			_ when code.StartsWith("ja-", StringComparison.Ordinal) => "ja",
			_ when code.StartsWith("ko-", StringComparison.Ordinal) => "ko",
			_ when code.StartsWith("el-", StringComparison.Ordinal) => "el",
			"pt" or "pt-pt" => "pt-br",
			"zh-cn" or "zh-sg" or "zh-hans-cn" => "zh-hans",
			"zh-tw" or "zh-hk" or "zh-mo" or "zh-hant-tw" => "zh-hant",
			_ => null,
		};
	}
}
