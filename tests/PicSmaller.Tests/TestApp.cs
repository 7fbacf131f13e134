using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PicSmaller.Tests.TestApp))]

namespace PicSmaller.Tests;

/// <summary>
/// Runs the program's own App on Avalonia's headless platform; the settings of a start that uses
/// the user's data folder go to a test folder.
/// </summary>
public static class TestApp
{
    public static string DataFolder { get; } = Directory.CreateTempSubdirectory("picsmaller-app-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
