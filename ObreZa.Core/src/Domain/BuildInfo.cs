using System.Reflection;
using System.Runtime.InteropServices;

namespace ObreZa.Core.Domain;

/// <summary>What this build knows of itself, for <c>--version</c>.</summary>
public sealed class BuildInfo
{
	public static BuildInfo Current { get; } = new(Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly);

	/// <summary>E.g. "1.0.0 (commit 1a2b3c4, .NET 10.0.1, linux-x64)"; the commit only where the build stamped one.</summary>
	public string SummaryText { get; }

	BuildInfo(Assembly entry)
	{
		var informational = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
		var version = informational?.Split('+')[0] ?? entry.GetName().Version?.ToString(3) ?? "0.0.0";
		var commit = informational?.Split('+') is [_, var c, ..] && c.Length > 0 ? $"commit {c[..Math.Min(7, c.Length)]}, " : "";
		SummaryText = $"{version} ({commit}.NET {Environment.Version}, {RuntimeInformation.RuntimeIdentifier})";
	}
}
