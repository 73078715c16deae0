namespace ObreZa.Platform;

/// <summary>
/// Caret defaults to null; every other field must be supplied.
/// </summary>
internal sealed record IBusField(string EnginePath, int Generation, uint Purpose, uint Hints, string? Client, (int X,int Y,int Width,int Height)? Caret = null)
{
    /// <summary>Secret-input purposes.</summary>
    public bool IsSecret => Purpose is IBusInput.PurposePassword or IBusInput.PurposePin;
}
