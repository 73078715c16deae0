using System.Runtime.InteropServices;

namespace ObreZa.Platform;

public static partial class NixOS
{
    /// <summary>libc's execve: replaces this process; returns -1 only when it fails.</summary>
    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int execve(string path, string?[] argv, string?[] envp);
}
