/*
 * Pairs an id with a shortcut description that is parsed on demand.
 */
using ObreZa.Core.Shortcuts;

namespace ObreZa.Platform;

public sealed record BoundShortcut(string Id, string Description)
{
    /// <summary>
    /// Parsed again on every read, since nothing caches the result.
    /// </summary>
    public Shortcut? Trigger => Shortcut.FromDescription(Description);
}
