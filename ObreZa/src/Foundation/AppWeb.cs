using ObreZa.Core.Reviews;

namespace ObreZa.Foundation;

/// <summary>The app's pages on the maker's site, under the site's prefix for the language.</summary>
public static class AppWeb
{
    public static string Home(string? language = null) => Page(language, AppInstallCount.Product);

    public static string WhatsNew(string? language = null) => Page(language, AppInstallCount.Product + "/whats-new");

    public static string Support(string? language = null) => Page(language, AppInstallCount.Product + "/support");

    public static string Privacy(string? language = null) => Page(language, AppInstallCount.Product + "/privacy");

    public static string Coffee(string? language = null) =>
        InstallationId.CoffeeAddress(language ?? AppInstallCount.Language).AbsoluteUri;

    // No language means the one the app is shown in.
    static string Page(string? language, string path) => new Uri(InstallCounter.Site,
        (InstallationId.SiteLanguage(language ?? AppInstallCount.Language) is { } locale ? locale + "/" : "") + path).AbsoluteUri;
}
