using System.Reflection;
using System.Runtime.InteropServices;

namespace ObreZa.Platform;

/// <summary>
/// Text shaping goes through libHarfBuzzSharp. The copy shipped beside the program is the one
/// its managed wrapper was built against, so it is loaded by path before any other on the
/// library path can be picked up.
/// </summary>
public static class HarfBuzz
{
    public static void LoadOwnCopy()
    {
        string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        string? own = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "libHarfBuzzSharp.so"),
            Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-" + arch, "native", "libHarfBuzzSharp.so"),
        }.FirstOrDefault(File.Exists);
        // Without a shipped copy the runtime's own search stands.
        if (own is null) return;
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(HarfBuzzSharp.Blob).Assembly, (name, _, _) =>
                name.Contains("HarfBuzzSharp", StringComparison.Ordinal) && NativeLibrary.TryLoad(own, out nint handle) ? handle : 0);
        }
        catch (InvalidOperationException) { }   // a resolver is already set
    }
}
