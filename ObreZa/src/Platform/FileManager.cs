/*
 * Reveals a file or opens a folder through FileManager1 D-Bus calls, and falls back to xdg-open
 * when a call fails. The methods are async void, so callers cannot await them. Failures end in the
 * fallback or in a message on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// <c>org.freedesktop.FileManager1.ShowItems</c> — the spec'd way to reveal a file.
/// </summary>
public static class FileManager
{
    public static async void ShowItem(string path)
    {
        try
        {
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1", "ShowItems", "ass",
                (ref MessageWriter w) =>
                {
                    w.WriteArray(new[] { new Uri(path).AbsoluteUri });
                    w.WriteString(""); // startup id
                });
        }
        catch
        {
            // Not every desktop ships FileManager1 — fall back to the folder.
            Open(Path.GetDirectoryName(path) ?? path);
        }
    }

    public static async void OpenFolder(string folder)
    {
        try
        {
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1", "ShowFolders", "ass",
                (ref MessageWriter w) =>
                {
                    w.WriteArray(new[] { new Uri(folder).AbsoluteUri });
                    w.WriteString("");
                });
        }
        catch
        {
            Open(folder);
        }
    }

    /// <summary>Last resort: the XDG open protocol.</summary>
    public static void Open(string pathOrUri)
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-open");
            psi.ArgumentList.Add(pathOrUri);
            psi.UseShellExecute = false;
            // The process is not waited on. Dispose releases only this handle to it.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"xdg-open failed: {ex.Message}");
        }
    }
}
