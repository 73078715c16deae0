/*
 * Runs the updater against an in-memory site: each test swaps the static Updater.Http for a client
 * whose handler answers from a lambda, builds an Updater, then checks what it downloads, offers or
 * reports. Version comparison and the archive install are tested directly on static members. One
 * headless Avalonia test checks the tray menu that the updater's Changed event rebuilds. Because
 * Http is static, every call to Using replaces the client for all later updater requests.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BelsaRel.SettingsKit;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Shell;
using TrayIcon = ObreZa.Shell.TrayIcon;

namespace ObreZa.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Answers every request synchronously from the given lambda, so no network is touched; a
    /// lambda that throws makes SendAsync throw instead of returning a task.
    /// </summary>
    sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(answer(request));
    }

    static Updater Using(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        Updater.Http = new HttpClient(new Site(answer));
        // The Guid makes the second option different on every call, so no two updaters share it;
        // the download test deletes the archive's folder when it is done.
        return new Updater(new UpdaterOptions("test-product", $"obreza-test-{Guid.NewGuid():N}", () => true, () => false, () => { }));
    }

    /// <summary>
    /// The feed gives a relative url, so the download is requested from the same site at
    /// /downloads/new.tar.gz, which the download test serves.
    /// </summary>
    static HttpResponseMessage Feed(string version) =>
        new(HttpStatusCode.OK) { Content = new StringContent($$"""{"version":"{{version}}","url":"/downloads/new.tar.gz","notes":""}""") };

    [Fact]
    public void VersionsCompareByNumberNotByText()
    {
        // Compared as text, "1.10.0" would sort before "1.9.0"; compared as numbers, minor 10
        // beats 9. An equal version is not newer, and neither is a lower one.
        Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));
        Assert.False(Updater.IsNewer("1.0.0", "1.0.0"));
        Assert.False(Updater.IsNewer("0.9.9", "1.0.0"));
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedAndOffered()
    {
        // Only the feed and the archive paths answer; any other request gets 404.
        var updater = Using(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/updates/test-product" => Feed("99.1.0"),
            "/downloads/new.tar.gz" => new(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) },
            _ => new(HttpStatusCode.NotFound),
        });
        await updater.CheckAsync();
        Assert.Equal(new Version(99, 1, 0), updater.ReadyVersion);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(updater.ReadyArchive!));
        Assert.Contains("99.1.0", updater.MenuTitle);
        Directory.Delete(Path.GetDirectoryName(updater.ReadyArchive)!, true);
    }

    [AvaloniaFact]
    public void TheTrayMenuOffersTheCheckFromTheStartWithAutomaticChecksOff()
    {
        // As App wires them: the tray is built first, then the updater starts and its changes rebuild the menu.
        using var tray = new TrayIcon();
        Updater.Start(new UpdaterOptions("test-product", "obreza-test", () => false, () => false, () => { }), true);
        Updater.Shared.Changed += tray.Rebuild;
        // RunJobs drains the UI dispatcher queue, so the rebuild triggered through Changed has run
        // before the menu is inspected.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(tray.Menu!.Items.OfType<NativeMenuItem>(), item => item.Header == Strings.Update_MenuCheck);
    }

    [AvaloniaFact]
    public async Task NothingIsOfferedWhenUpToDateOrTheSiteIsUnreachable()
    {
        // Only the feed may be asked for: a download here would answer 500 and fail the check.
        var upToDate = Using(request => request.RequestUri!.AbsolutePath.StartsWith("/api/updates/")
            ? Feed(AppInfo.Version) : new(HttpStatusCode.InternalServerError));
        // The feed reports the running AppInfo.Version, which is not newer, so nothing is made
        // ready.
        await upToDate.CheckAsync();
        Assert.Null(upToDate.ReadyVersion);

        var unreachable = Using(_ => throw new HttpRequestException("no route to host"));
        await unreachable.CheckAsync();      // reported in the status, not thrown
        var status = new TextBlock { Text = "Voice" };
        // AttachSettings writes the last failure into the text block; the expected text fills
        // Update_Failed with the block's earlier text and the exception's message.
        unreachable.AttachSettings(status, new SettingsButton("", null, SettingsButtonKind.Standard), new SettingsButton("", null, SettingsButtonKind.Standard));
        Assert.Equal(string.Format(Strings.Update_Failed, "Voice", "no route to host"), status.Text);
    }

    [Fact]
    public void InstallSwapsInTheNewBuildAndAFailureKeepsTheOldOne()
    {
        string root = Directory.CreateTempSubdirectory("obreza-update-").FullName;
        try
        {
            string app = Path.Combine(root, "app"), build = Path.Combine(root, "build"), archive = Path.Combine(root, "new.tar.gz");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "old.txt"), "old");
            Directory.CreateDirectory(Path.Combine(build, "lib"));
            File.WriteAllText(Path.Combine(build, "lib", "new.txt"), "new");
            // The GZip stream is disposed before Install runs, so the compressed footer is written
            // and the archive is complete.
            using (var file = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
                TarFile.CreateFromDirectory(build, file, includeBaseDirectory: false);

            // The trailing slash checks that a target ending in a separator works. Afterwards
            // old.txt is gone, the new tree is in place, and root holds no leftover working
            // folders.
            Updater.Install(archive, app + "/");
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "lib", "new.txt")));
            Assert.False(File.Exists(Path.Combine(app, "old.txt")));
            Assert.Equal(["app", "build", "new.tar.gz"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());

            // Plain text makes extraction fail; Install must throw and leave the build already
            // installed untouched.
            File.WriteAllText(archive, "not an archive");
            Assert.ThrowsAny<Exception>(() => Updater.Install(archive, app));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "lib", "new.txt")));
        }
        finally { Directory.Delete(root, true); }
    }
}
