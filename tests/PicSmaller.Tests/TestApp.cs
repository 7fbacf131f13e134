using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PicSmaller.Tests.TestApp))]

namespace PicSmaller.Tests;

/// <summary>
/// Runs [AvaloniaFact] tests on a headless UI thread with the program's own application.
/// </summary>
public sealed class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PicSmaller.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
