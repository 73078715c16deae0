using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using Avalonia.Threading;
using BelsaRel.SettingsKit;
using ObreZa.Core.Reviews;
using ObreZa.Foundation;
using ObreZa.Resources;

namespace ObreZa.Shell;

/// <summary>What the updater asks the site about (<paramref name="Product"/>), the name its
/// downloads go under, whether automatic checks are wanted, whether a restart must wait, and how
/// to restart.</summary>
public sealed record UpdaterOptions(string Product, string Package, Func<bool> Enabled, Func<bool> Busy, Action Restart);

/// <summary>
/// Asks the maker's site whether a newer version is out and downloads its archive; "Update now"
/// puts it in place of the program's folder and restarts. A site that can't be reached is shown
/// in the status, never thrown.
/// </summary>
public sealed class Updater
{
    public static Updater? Shared { get; private set; }

    /// <summary>The network; tests hand in their own.</summary>
    internal static HttpClient Http { get; set; } = new() { Timeout = TimeSpan.FromMinutes(10) };

    readonly UpdaterOptions _options;
    bool _checking;
    (string Format, string Value)? _status;   // {0} the row's own text, {1} the value

    internal Version? ReadyVersion { get; private set; }
    internal string? ReadyArchive { get; private set; }

    /// <summary>Raised on the UI thread whenever the status or the menu title may have changed.</summary>
    public event Action? Changed;

    internal Updater(UpdaterOptions options) => _options = options;

    /// <summary>Starts the one updater; with <paramref name="automatic"/> it checks now and every
    /// six hours, whenever the setting allows and <c>BELSAREL_NO_UPDATE_CHECK</c> is not set.</summary>
    [MemberNotNull(nameof(Shared))]
    public static void Start(UpdaterOptions options, bool automatic)
    {
        var updater = Shared = new Updater(options);
        updater.Raise();      // the tray menu takes the updater's item, whatever the setting
        if (!automatic) return;
        void Check() { if (updater.ChecksAutomatically) _ = updater.CheckAsync(); }
        DispatcherTimer.Run(() => { Check(); return true; }, TimeSpan.FromHours(6));
        Check();
    }

    bool ChecksAutomatically
    {
        get
        {
            // As for the install count: any non-empty value other than "0" turns it off.
            var off = Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK");
            return (off is not { Length: > 0 } || off == "0") && _options.Enabled();
        }
    }

    public string MenuTitle =>
        ReadyVersion is { } version ? string.Format(Strings.Update_MenuReady, version) : Strings.Update_MenuCheck;

    /// <summary>The tray item: installs a downloaded version, else checks and opens Settings,
    /// where the answer shows.</summary>
    public void CheckFromMenu()
    {
        if (ReadyArchive != null) { Apply(); return; }
        Views.SettingsWindow.ShowSingle(Views.SettingsSection.General);
        _ = CheckAsync();
    }

    internal static bool IsNewer(string offered, string current) => Version.Parse(offered) > Version.Parse(current);

    internal async Task CheckAsync()
    {
        if (_checking) return;
        _checking = true;
        Show(Strings.Update_Checking, "");
        try
        {
            var feedAddress = new Uri(InstallCounter.Site, "api/updates/" + _options.Product);
            var feed = await Http.GetFromJsonAsync<Feed>(feedAddress) ?? throw new InvalidDataException();
            if (!IsNewer(feed.Version, AppInfo.Version)) { _status = (Strings.Update_UpToDate, ""); return; }
            var version = Version.Parse(feed.Version);
            if (version != ReadyVersion)      // a version already downloaded is not fetched again
            {
                Show(Strings.Update_Downloading, feed.Version);
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), _options.Package + "-update"));
                var archive = Path.Combine(folder.FullName, $"{_options.Package}-{version}.tar.gz");
                using (var answer = await Http.GetAsync(new Uri(feedAddress, feed.Url), HttpCompletionOption.ResponseHeadersRead))
                {
                    answer.EnsureSuccessStatusCode();
                    await using var file = File.Create(archive);
                    await answer.Content.CopyToAsync(file);
                }
                (ReadyVersion, ReadyArchive) = (version, archive);
            }
            _status = (Strings.Update_Available, version.ToString());
        }
        catch (Exception e) { _status = (Strings.Update_Failed, e.Message); }
        finally { _checking = false; Raise(); }
    }

    void Apply()
    {
        if (ReadyArchive is not { } archive) return;
        // Never in the middle of a dictation: tried again until it is over.
        if (_options.Busy()) { DispatcherTimer.RunOnce(Apply, TimeSpan.FromSeconds(5)); return; }
        try { Install(archive, AppContext.BaseDirectory); }
        catch (Exception e) { Show(Strings.Update_InstallFailed, e.Message); return; }
        ReadyArchive = null;
        _options.Restart();
    }

    /// <summary>Unpacks <paramref name="archive"/> beside <paramref name="folder"/>, then swaps the
    /// two by renaming, so a failure at any step leaves the old program whole.</summary>
    internal static void Install(string archive, string folder)
    {
        folder = Path.TrimEndingDirectorySeparator(folder);
        string next = folder + ".new", old = folder + ".old";
        foreach (var left in new[] { next, old })
            if (Directory.Exists(left)) Directory.Delete(left, true);
        Directory.CreateDirectory(next);
        using (var unzipped = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress))
            TarFile.ExtractToDirectory(unzipped, next, overwriteFiles: true);
        Directory.Move(folder, old);
        try { Directory.Move(next, folder); }
        catch { Directory.Move(old, folder); throw; }
        try { Directory.Delete(old, true); } catch { }   // the running process keeps its open files
    }

    /// <summary>The Settings row: <paramref name="label"/> shows the status, <paramref name="check"/>
    /// checks, <paramref name="apply"/> shows only when a version is ready and installs it.</summary>
    public void AttachSettings(TextBlock label, SettingsButton check, SettingsButton apply)
    {
        var own = label.Text ?? "";
        check.Click += (_, _) => _ = CheckAsync();
        apply.Click += (_, _) => Apply();
        void Refresh()
        {
            label.Text = _status is { } s ? string.Format(s.Format, own, s.Value) : own;
            check.IsEnabled = !_checking;
            apply.IsVisible = ReadyArchive != null;
        }
        label.AttachedToVisualTree += (_, _) => { Changed += Refresh; Refresh(); };
        label.DetachedFromVisualTree += (_, _) => Changed -= Refresh;
        Refresh();
    }

    void Show(string format, string value)
    {
        _status = (format, value);
        Raise();
    }

    void Raise() => Dispatcher.UIThread.Post(() => Changed?.Invoke());

    sealed record Feed(string Version, string Url);
}
