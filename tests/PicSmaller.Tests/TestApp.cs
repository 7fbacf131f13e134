using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PicSmaller.Tests.TestApp))]

namespace PicSmaller.Tests;

/// <summary>
/// Runs the program's own App on Avalonia's headless platform, so [AvaloniaFact] tests have a UI
/// thread for the view model's dispatcher work.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
