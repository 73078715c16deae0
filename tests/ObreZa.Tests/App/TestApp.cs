using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ObreZa.Tests.TestApp))]
// One at a time: the tests share the program's statics, one X server and Avalonia's UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObreZa.Tests;

/// <summary>The program's own App on Avalonia's headless platform, for [AvaloniaFact] tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::ObreZa.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
