using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PicSmaller.Services;
using PicSmaller.ViewModels;
using PicSmaller.Views;

namespace PicSmaller;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settingsService = new AppSettingsService();
            var settings = settingsService.LoadOrCreate();
            var workspace = new TemporaryImageWorkspace(settings.TemporaryBasePath);
            workspace.Initialize();
            var viewModel = new MainWindowViewModel(workspace, settingsService, settings);
            var mainWindow = new MainWindow { DataContext = viewModel };
            // Once the window shows, a licence whose activation was interrupted is restored.
            mainWindow.Opened += (_, _) => _ = viewModel.TryRestorePendingLicenseAsync(CancellationToken.None);
            // The window disposes its view model when it has closed, so the last settings and the
            // thumbnails are handled while it is still closing.
            mainWindow.Closing += (_, _) =>
            {
                viewModel.FlushOperationSettings();
                viewModel.CleanupThumbnails();
            };
            // The process ends when Exit returns, so it waits for the session's background delete.
            desktop.Exit += (_, _) =>
            {
                workspace.CleanupSession();
                TemporaryImageWorkspace.WaitForBackgroundCleanupAsync(workspace.RootPath).GetAwaiter().GetResult();
            };
            desktop.MainWindow = mainWindow;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
