/*
 * Drives the real windows and dialogs on Avalonia's headless platform. Tests open a MainWindow
 * over its view model, feed it generated images, raise Click events on buttons found in the visual
 * tree, and then read back view-model state, control texts, owned windows and files. OpenWindow
 * points the workspace and settings at the per-test folder and forces English, and MakeImage
 * writes plasma images there. Work the view model starts runs asynchronously, so tests poll with
 * WaitUntilAsync, which also runs the UI dispatcher's queued jobs.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ImageMagick;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.Stubs;
using PicSmaller.ViewModels;
using PicSmaller.Views;

namespace PicSmaller.Tests;

public sealed class WindowTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-window-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [AvaloniaFact]
    public void Start_BuildsTheMainWindowWithItsViewModel()
    {
        // The lifetime watches every window; closing them must not shut the test session down.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Calling this by hand runs the app's own start-up, which creates the main window and sets
        // it on the lifetime.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Equal(viewModel.AppTitle, window.Title);
        Assert.True(viewModel.IsEmpty);
        // Start-up writes its settings in a PicSmaller folder under the data folder that TestApp
        // points XDG_DATA_HOME at.
        Assert.True(File.Exists(Path.Combine(TestApp.DataFolder, "PicSmaller", "settings.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Files_AreAddedRemovedAndCleared_InTheWindowList()
    {
        var (window, viewModel) = OpenWindow();
        var first = MakeImage("one.png", 40, 30);
        var second = MakeImage("two.jpg", 30, 20);
        var unsupported = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(unsupported, "text");

        // notes.txt is passed along with the images and is expected to be dropped, leaving two
        // entries.
        await viewModel.AddImageFilesAsync([first, second, unsupported]);
        // File details load in the background, so the checks wait until no entry is busy.
        await WaitUntilAsync(() => viewModel.Files.All(file => !file.IsBusy));

        Assert.Equal(["one.png", "two.jpg"], viewModel.Files.Select(file => file.Name));
        Assert.Equal("40 x 30", viewModel.Files[0].Dimensions);
        // Each entry is drawn as a Border with the fileRow class, so this count checks the view
        // and not only the list.
        Assert.Equal(2, window.GetVisualDescendants().OfType<Border>().Count(border => border.Classes.Contains("fileRow")));

        viewModel.RemoveFileCommand.Execute(viewModel.Files[0]);
        Assert.Equal(["two.jpg"], viewModel.Files.Select(file => file.Name));
        viewModel.ClearFilesCommand.Execute(null);
        Assert.True(viewModel.IsEmpty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Compress_RunsOnTwoFilesAndOneIsSavedAsANewFile()
    {
        var (window, viewModel) = OpenWindow();
        // Quality 40 against sources written at 98 makes each compressed output smaller than its
        // original.
        viewModel.JpegQuality = 40;
        var first = MakeImage("photo.jpg", 320, 240);
        var second = MakeImage("second.jpg", 200, 100);

        // Adding runs the active function, Compress, on the new files; the run button does it again.
        await viewModel.AddImageFilesAsync([first, second]);
        await viewModel.ExecuteOperationCommand.ExecuteAsync(null);

        Assert.All(viewModel.Files, file => Assert.True(file.CanSaveProcessedOutput));
        Assert.All(viewModel.Files, file => Assert.True(file.ProcessedBytes < file.OriginalBytes));
        var target = Path.Combine(_folder, "saved.jpg");
        // The processed output goes to a new path; the saved file keeps the source dimensions and
        // the processed size, while the original keeps its own byte count.
        await viewModel.SaveFileAsAsync(viewModel.Files[0], target);
        using var saved = new MagickImage(target);
        Assert.Equal((320u, 240u), (saved.Width, saved.Height));
        Assert.Equal(viewModel.Files[0].ProcessedBytes, new FileInfo(target).Length);
        Assert.Equal(File.ReadAllBytes(first).Length, viewModel.Files[0].OriginalBytes);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Preview_ShowsTheOriginalsAndTheProcessedFilesDimensionsAndSizes()
    {
        var (window, viewModel) = OpenWindow();
        await viewModel.AddImageFilesAsync([MakeImage("photo.jpg", 320, 240)]);
        var file = viewModel.Files[0];
        // The preview button only opens once processing has produced an output.
        await WaitUntilAsync(() => file.CanPreviewProcessedOutput);

        window.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("previewActionButton"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The preview opens as a window owned by the main window, so it is the only entry in
        // OwnedWindows.
        var preview = Assert.IsType<ImagePreviewWindow>(Assert.Single(window.OwnedWindows));
        var original = preview.FindControl<TextBlock>("SharedOriginalMetaText")!;
        var processed = preview.FindControl<TextBlock>("SharedProcessedMetaText")!;
        await WaitUntilAsync(() => !string.IsNullOrEmpty(processed.Text));
        Assert.NotEqual(file.OriginalSize, file.ProcessedSize);
        // The meta lines use two spaces around the middle dot and a multiplication sign between
        // width and height.
        Assert.Equal($"Original  ·  320 × 240  ·  {file.OriginalSize}", original.Text);
        Assert.Equal($"Processed  ·  320 × 240  ·  {file.ProcessedSize}", processed.Text);
        preview.Close();

        // A HEIF output shows a fast preview first; the full-size one replaces it and frees it.
        await viewModel.SetActiveFunctionCommand.ExecuteAsync("Convert");
        await viewModel.SetTargetFormatCommand.ExecuteAsync("HEIC");
        await viewModel.AddImageFilesAsync([MakeImage("second.jpg", 320, 240)]);
        await WaitUntilAsync(() => viewModel.Files[1].CanPreviewProcessedOutput);
        // Last picks the second row's preview button, the one for the HEIC file just added.
        window.GetVisualDescendants().OfType<Button>().Last(button => button.Classes.Contains("previewActionButton"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var heifImage = window.OwnedWindows.OfType<ImagePreviewWindow>().Single().FindControl<Image>("OriginalImage")!;
        // The first bitmap shown is the fast preview; the next wait runs until a different bitmap
        // replaces it, and the fast one's PixelSize must then throw because it was disposed.
        await WaitUntilAsync(() => heifImage.Source is Bitmap);
        var fast = (Bitmap)heifImage.Source!;
        await WaitUntilAsync(() => heifImage.Source is Bitmap full && full != fast);
        Assert.Throws<ObjectDisposedException>(() => fast.PixelSize);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LicenceButton_OpensActivation_WhichThisBuildRefuses()
    {
        var (window, viewModel) = OpenWindow();
        // The licence button is found by its tooltip, which is the view model's licence status
        // text.
        window.GetVisualDescendants().OfType<Button>()
            .Single(button => Equals(ToolTip.GetTip(button), viewModel.LicenseStatusToolTipText))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var dialog = Assert.IsType<ActivationDialog>(Assert.Single(window.OwnedWindows));
        // The dialog's text is compared with the English configuration-unavailable string read
        // from the en locale file.
        var unavailable = LocaleFilesTests.ReadLocale("en")["dialog.activation.error.configurationUnavailable"];
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == unavailable);
        // The button is disabled in this build; a press that reaches it all the same meets the
        // licence service's refusal.
        dialog.FindControl<TextBox>("LicenseCodeInput")!.Text = "ABCDE-12345-FGHIJ";
        // RaiseEvent delivers the click even though the button is disabled.
        dialog.FindControl<Button>("PrimaryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitUntilAsync(() => !Assert.IsType<ActivationDialogViewModel>(dialog.DataContext).IsBusy);

        // After the refusal the licence stays Trial and SaveAll stays unavailable.
        Assert.Equal(LicenseState.Trial, viewModel.LicenseState);
        Assert.False(viewModel.AllowsEntitlement(LicenseEntitlement.SaveAll));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task SaveAllAndOverwriteAll_AskForActivation_AndWriteNothing()
    {
        var (window, viewModel) = OpenWindow();
        var original = MakeImage("photo.jpg", 320, 240);
        var bytes = File.ReadAllBytes(original);
        await viewModel.AddImageFilesAsync([original]);
        await WaitUntilAsync(() => viewModel.CanSaveProcessedFiles);
        // A snapshot of the folder's entries after processing, compared at the end to show that no
        // save wrote anything.
        var entries = Directory.GetFileSystemEntries(_folder);

        // Each button opens the activation dialog for its right; closing it cancels the save.
        foreach (var (text, entitlement) in new[]
                 {
                     (viewModel.SaveAllAsText, LicenseEntitlement.SaveAll),
                     (viewModel.BatchOverwriteSaveText, LicenseEntitlement.OverwriteOriginals)
                 })
        {
            // Each button is found by the text block inside it, matched against the view model's
            // label.
            window.GetVisualDescendants().OfType<Button>()
                .Single(button => button.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == text))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var dialog = Assert.IsType<ActivationDialog>(Assert.Single(window.OwnedWindows));
            var message = Assert.IsType<ActivationDialogViewModel>(dialog.DataContext).Text.Message;
            // The dialog carries the restriction message for the entitlement that button needs.
            Assert.Equal(viewModel.GetLicenseRestrictedMessage(entitlement), message);
            dialog.Close();
            // Running the queued jobs lets the close finish, so the next pass finds a single owned
            // window again.
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Empty(window.OwnedWindows);
        Assert.Equal(entries, Directory.GetFileSystemEntries(_folder));
        Assert.Equal(bytes, File.ReadAllBytes(original));
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsDialog_SavesTheChosenLanguage_AndTheWindowTextsAndDirectionFollow()
    {
        var (window, viewModel) = OpenWindow();
        var settingsButton = window.GetVisualDescendants().OfType<Button>()
            .Single(button => Equals(ToolTip.GetTip(button), viewModel.SettingsText));
        // Opens settings, selects the language with the given code, saves and runs the dispatcher;
        // the dialog is returned so its flow direction can be read after it closes.
        SettingsDialog ChooseLanguage(string code)
        {
            settingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var dialog = Assert.IsType<SettingsDialog>(Assert.Single(window.OwnedWindows));
            var languages = dialog.FindControl<ComboBox>("LanguageComboBox")!;
            languages.SelectedItem = languages.Items.OfType<SupportedLanguage>().Single(language => language.Code == code);
            dialog.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            return dialog;
        }

        ChooseLanguage("fa");
        Assert.Empty(window.OwnedWindows);
        // A new service reading the same settings file gets fa, so the choice was saved.
        Assert.Equal("fa", new AppSettingsService(Path.Combine(_folder, "settings.json")).LoadOrCreate().Language);
        // menu.compress differs between Persian and English, so finding the Persian text shows the
        // window was relabelled.
        var persian = LocaleFilesTests.ReadLocale("fa")["menu.compress"];
        Assert.NotEqual(LocaleFilesTests.ReadLocale("en")["menu.compress"], persian);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == persian);
        // Persian flows right to left, in the window and in the dialogs it opens.
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        // The dialog opened while Persian was active is right to left; saving English turns the
        // window back to left to right.
        Assert.Equal(FlowDirection.RightToLeft, ChooseLanguage("en").FlowDirection);
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateDialog_DownloadsTheUpdateAndOffersInstallNow()
    {
        var (window, viewModel) = OpenWindow();
        using var updateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The service built below trusts only this key's public half, so the stub's manifest
        // passes its signature check.
        using var server = new StubUpdateServer(updateKey, SoftwareUpdateService.PlatformKey)
        {
            Version = "9.1.0",
            Installer = RandomNumberGenerator.GetBytes(8 * 1024 * 1024)
        };
        var service = new SoftwareUpdateService(
            server.BaseAddress,
            new Dictionary<string, string> { ["update-test"] = updateKey.ExportSubjectPublicKeyInfoPem() },
            downloadDirectory: Path.Combine(_folder, "updates"));
        var update = await service.CheckForUpdateAsync(TestContext.Current.CancellationToken);
        Assert.NotNull(update);

        // The dialog opens as the window's update check opens it, and Update now starts the download.
        var dialog = new SoftwareUpdateDialog(
            service,
            update,
            viewModel.CreateSoftwareUpdateDialogText(),
            service.GetDownloadedInstallerPath(update),
            service.GetSavedProgress(update));
        dialog.Show(window);
        var dialogViewModel = Assert.IsType<SoftwareUpdateDialogViewModel>(dialog.DataContext);
        dialog.FindControl<Button>("PrimaryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // No progress report that arrives late may put the dialog back into its downloading state.
        await WaitUntilAsync(() => dialogViewModel.IsInstallReady && dialogViewModel.IsPrimaryButtonEnabled);
        // Once ready, the primary button shows the Install now text from the window's dialog
        // texts, and the installer path is known.
        Assert.Equal(viewModel.CreateSoftwareUpdateDialogText().InstallNow, dialogViewModel.PrimaryButtonText);
        Assert.NotNull(service.GetDownloadedInstallerPath(update));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConfirmationDialog_ReturnsTrueOnlyForConfirm()
    {
        var owner = new Window();
        owner.Show();

        var confirmed = new ConfirmationDialog("Title", "Message", "Overwrite", "Cancel", ConfirmationDialogTone.Danger);
        // ShowDialog returns a task that completes with the result when the dialog closes, so the
        // click is raised before it is awaited.
        var confirmedResult = confirmed.ShowDialog<bool>(owner);
        confirmed.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await confirmedResult);

        var cancelled = new ConfirmationDialog("Title", "Message", "Save", "Cancel", ConfirmationDialogTone.Standard);
        var cancelledResult = cancelled.ShowDialog<bool>(owner);
        cancelled.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Cancel closes the dialog with false; the two dialogs also cover both tones.
        Assert.False(await cancelledResult);
        owner.Close();
    }

    private (MainWindow Window, MainWindowViewModel ViewModel) OpenWindow()
    {
        // The workspace and settings live in the per-test folder, so each test starts from fresh
        // settings.
        var workspace = new TemporaryImageWorkspace(Path.Combine(_folder, "workspace"));
        workspace.Initialize();
        var settingsService = new AppSettingsService(Path.Combine(_folder, "settings.json"));
        // Language is forced to en so the texts the tests compare come from the English locale.
        var viewModel = new MainWindowViewModel(workspace, settingsService, settingsService.LoadOrCreate() with { Language = "en" });
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (window, viewModel);
    }

    private string MakeImage(string name, int width, int height)
    {
        var path = Path.Combine(_folder, name);
        // ImageMagick's plasma pattern is noisy, and quality 98 keeps the written file large, so
        // re-encoding at lower quality shrinks it.
        using var image = new MagickImage("plasma:", (uint)width, (uint)height);
        image.Quality = 98;
        image.Write(path);
        return path;
    }

    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 400 times, 25 ms apart (about 10 seconds), running queued dispatcher jobs
        // after each delay because headless UI work only runs when pumped; if the condition is
        // still false, the final assert fails the test.
        for (var attempt = 0; attempt < 400 && !condition(); attempt++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(condition());
    }
}
