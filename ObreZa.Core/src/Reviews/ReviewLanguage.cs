using System.Globalization;

namespace ObreZa.Core.Reviews;

public static class ReviewLanguage
{
	/// <summary>
	/// The nearest of <paramref name="codes"/> for <paramref name="culture"/>, walking up its parents
	/// ("de-AT" gives "de"); "en" when none matches. The code is returned as the list spells it.
	/// </summary>
	public static string Code(CultureInfo culture, IEnumerable<string> codes)
	{
		var list = codes.ToList();
		for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
			foreach (var code in list)
				if (string.Equals(code, c.Name, StringComparison.OrdinalIgnoreCase))
					return code;
		return "en";
	}
}
