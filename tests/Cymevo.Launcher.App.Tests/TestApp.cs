using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Cymevo.Launcher.App.Tests.TestApp))]
// Loc.Culture is shared by the whole process, so the tests that switch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cymevo.Launcher.App.Tests;

/// <summary>The app itself, with its theme and strings, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
