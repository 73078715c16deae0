namespace ObreZa.Dictation;

/// <summary>
/// Where a session's text goes: the field or window that was focused when
/// the shortcut was pressed.
/// </summary>
internal interface ITextOutput
{
    /// <summary>A name for the destination.</summary>
    string Name { get; }

    /// <summary>Called once, on the session's typing thread.</summary>
    object? Begin();

    /// <summary>
    /// Types one piece of text into the destination.
    /// <paramref name="target"/> is whatever <see cref="Begin"/> returned.
    /// </summary>
    TypeResult Type(object? target, string text);

    /// <summary>The session is over.</summary>
    void End();

    /// <summary>
    /// True while a modifier key is still held. Typing "aei" while
    /// ctrl+shift is down would send ctrl+shift+a, so the session waits.
    /// </summary>
    bool ModifiersDown();
}
