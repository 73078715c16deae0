namespace ObreZa.Platform
{
    /// <summary>
    /// On NixOS, native libraries are listed in NIX_LD_LIBRARY_PATH, which the dynamic loader
    /// does not read for dlopen. The process re-executes itself once with that list appended
    /// to LD_LIBRARY_PATH.
    /// </summary>
    public static partial class NixOS
    {
        /// <summary>
        /// Set in the re-executed environment. Its presence stops a second re-exec.
        /// </summary>
        const string Marker = "AESHOTSYNC_NIXLD_REEXEC";

        /// <summary>
        /// Re-executes the app with NIX_LD_LIBRARY_PATH appended to LD_LIBRARY_PATH, unless this
        /// is not NixOS, the re-exec already happened, the list is already on the path, or the
        /// app runs under the dotnet host.
        /// </summary>
        public static void EnsureLibraryPath(string[] args)
        {
            if (!File.Exists("/etc/NIXOS") || Environment.GetEnvironmentVariable(Marker) is not null) return;
            var extra = Environment.GetEnvironmentVariable("NIX_LD_LIBRARY_PATH");
            if (extra is not { Length: > 0 }) return;

            var before = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "";
            if (before.Split(':').Contains(extra)) return;

            var path = Environment.ProcessPath;
            // Under the dotnet host, ProcessPath is the host, and re-executing it with these args
            // would not start the app.
            if (path is null || Path.GetFileNameWithoutExtension(path) == "dotnet") return;

            var map = Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
            // LD_LIBRARY_PATH "/a" with NIX_LD_LIBRARY_PATH "/b" gives "/a:/b".
            map["LD_LIBRARY_PATH"] = before.Length == 0 ? extra : before + ":" + extra;
            map[Marker] = "1";
            // environ and argv both end with a null entry.
            var envp = map.Select(e => e.Key + "=" + e.Value).Append(null).ToArray();

            // With two args, argv holds the path, both args, and a final null slot: four entries.
            var argv = new string[args.Length + 2];
            argv[0] = path;
            args.CopyTo(argv, 1);

            // On success execve does not return. On failure it returns, and startup continues in
            // this process with the old path.
            execve(path, argv, envp);
        }
    }
}
