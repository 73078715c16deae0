namespace ObreZa.Platform;

public sealed record BoundShortcut(string Id, string Description)
{
    /// <summary>
    /// Parsed from Description on every read, so nothing is cached.
    /// </summary>
    public ObreZa.Core.Shortcuts.Shortcut Trigger => ObreZa.Core.Shortcuts.Shortcut.FromDescription(Description);
}
