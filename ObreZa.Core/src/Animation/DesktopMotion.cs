using System.Globalization;

namespace ObreZa.Core.Animation;

/// <summary>Reads the desktop's "animations off" setting from its configuration text.</summary>
public static class DesktopMotion
{
	/// <summary>
	/// kdeglobals: <c>AnimationDurationFactor=0</c> under <c>[KDE]</c> means off (true), another
	/// number on (false); null without the text or the setting. The last entry wins, as in KDE.
	/// </summary>
	public static bool? OffInKdeGlobals(string? text)
	{
		if (text is null) return null;
		bool? off = null;
		var inKde = false;
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			if (line.StartsWith('[')) { inKde = line == "[KDE]"; continue; }
			var eq = line.IndexOf('=');
			if (!inKde || eq < 0 || line[..eq].Trim() != "AnimationDurationFactor") continue;
			if (double.TryParse(line[(eq + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor))
				off = factor == 0;
		}
		return off;
	}

	/// <summary>gsettings' enable-animations answer: "false" is off (true), "true" on (false), else null.</summary>
	public static bool? OffInGSettings(string output) => output.Trim() switch
	{
		"false" => true,
		"true" => false,
		_ => null,
	};
}
