using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ObreZa.Tests.TestApp))]

namespace ObreZa.Tests;

/// <summary>The program's own App on Avalonia's headless platform, for [AvaloniaFact] tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::ObreZa.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
