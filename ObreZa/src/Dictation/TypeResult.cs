namespace ObreZa.Dictation;

/// <summary>What became of one piece of text sent to the focused field.</summary>
public enum TypeResult
{
    Typed,
    /// <summary>No field to type into.</summary>
    NoField,
    /// <summary>A password field, which is never typed into.</summary>
    Secret,
    /// <summary>The focus moved to another window or field.</summary>
    WindowChanged,
}
