/*
 * Delivers text by committing it through an IBus input method: Begin activates the engine and
 * returns what it reports, Type commits only while that same field, matched by engine path and
 * generation, is still current, and End deactivates the engine.
 */
using ObreZa.Platform;

namespace ObreZa.Dictation;

/// <summary>Types into the IBus input method the program is connected to.</summary>
internal sealed class IBusOutput : ITextOutput
{
    static readonly TimeSpan FocusWait = TimeSpan.FromMilliseconds(400);
    readonly IBusInput _ibus;
    public IBusOutput(IBusInput ibus) => _ibus = ibus;

    public string Name => "IBus engine";
    /// <summary>
    /// The async activation is run on the thread pool and waited on, since Begin must return
    /// synchronously.
    /// </summary>
    public object? Begin() => Task.Run(() => _ibus.ActivateAsync(FocusWait)).GetAwaiter().GetResult();
    public bool ModifiersDown() => false;
    public TypeResult Type(object? target, string text)
    {
        if (target is not IBusField t) return TypeResult.NoField;
        if (t.IsSecret) return TypeResult.Secret;
        var field = _ibus.Field;
        // A different engine path or generation means focus moved since Begin.
        if (field is null || field.EnginePath != t.EnginePath || field.Generation != t.Generation)
            return TypeResult.WindowChanged;
        return _ibus.Commit(t, text) ? TypeResult.Typed : TypeResult.WindowChanged;
    }
    public void End() => Task.Run(_ibus.DeactivateAsync).GetAwaiter().GetResult();
}
