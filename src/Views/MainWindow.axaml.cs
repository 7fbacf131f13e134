/*
 * Code-behind for the main window, which has custom window chrome. It builds the file and palette
 * list templates and shows the Windows or macOS caption buttons. It keeps the title-bar icons,
 * corner radius and tooltips in step with the window state, and loads a logo sized to the display
 * scaling. When the DataContext becomes a MainWindowViewModel, it hands that view model delegates
 * that open the model-download and activation dialogs, and it listens for text changes; both are
 * removed again when the DataContext changes. Button handlers open file, folder and save pickers
 * or dialogs, and they pass the chosen local paths on to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PicSmaller.Models;
using PicSmaller.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The state that leaving full screen returns to. It is never Minimized, because entering full
    /// screen from a minimized window stores Normal instead.
    /// </summary>
    private WindowState _windowStateBeforeFullScreen = WindowState.Normal;
    /// <summary>
    /// The view model whose delegates and PropertyChanged handler are currently hooked up. It is
    /// kept so they can be detached when the DataContext changes or is cleared.
    /// </summary>
    private MainWindowViewModel? _attachedViewModel;
    /// <summary>
    /// The window owns this bitmap: it is disposed when a different size replaces it and when the
    /// window closes.
    /// </summary>
    private Bitmap? _appLogoBitmap;
    /// <summary>
    /// Pixel size of the logo asset now loaded. It starts at 0, which matches no entry in
    /// AppLogoPixelSizes, so the first scaling update always loads an asset.
    /// </summary>
    private int _appLogoPixelSize;
    private int _modalOverlayDepth;

    /// <summary>
    /// Logo asset sizes on hand; the one nearest to 32 logical pixels times the render scaling is
    /// picked.
    /// </summary>
    private static readonly int[] AppLogoPixelSizes = [32, 48, 64, 96];

    public MainWindow()
    {
        InitializeComponent();
        FileList.ItemsPanel = CreateVerticalItemsPanel();
        // Rows and palette items are built in code rather than XAML; each FuncDataTemplate builds
        // a fresh control per item.
        FileList.ItemTemplate = new FuncDataTemplate<ImageFileItem>((item, scope) => BuildFileRow(item, scope));
        PixelArtPalettePresetList.ItemTemplate = new FuncDataTemplate<PixelArtPalettePresetOption>((_, _) => PaletteOptionTemplates.BuildPaletteOptionButton());
        PixelArtPaletteSwatchList.ItemsPanel = new FuncTemplate<Panel?>(PaletteOptionTemplates.BuildWrapPanel);
        PixelArtPaletteSwatchList.ItemTemplate = new FuncDataTemplate<PixelArtSwatch>((_, _) => PaletteOptionTemplates.BuildSwatch());
        // Each flag is set independently, so on an OS that is neither macOS nor Windows both
        // caption-button sets stay hidden.
        MacWindowControls.IsVisible = OperatingSystem.IsMacOS();
        WindowsWindowControls.IsVisible = OperatingSystem.IsWindows();
        // Any WindowState change, including one made by the OS, refreshes the maximize/restore
        // icon, corner radius and tooltips.
        PropertyChanged += (_, args) =>
        {
            if (args.Property == WindowStateProperty)
            {
                UpdateWindowChromeState();
            }
        };
        DataContextChanged += OnDataContextChanged;
        // The logo depends on RenderScaling, so it is chosen once the window is open and again
        // whenever the scaling changes, such as when the window moves to another monitor.
        Opened += (_, _) => UpdateAppLogoForRenderScaling();
        Opened += async (_, _) => await CheckForSoftwareUpdateAsync();
        ScalingChanged += (_, _) => UpdateAppLogoForRenderScaling();
        // On close, the logo bitmap is released, and so is the DataContext if it implements
        // IDisposable.
        Closed += (_, _) =>
        {
            _appLogoBitmap?.Dispose();
            (DataContext as IDisposable)?.Dispose();
        };
        // Run once here so the chrome matches the starting state before any WindowState change has
        // fired.
        UpdateWindowChromeState();

        DragDrop.SetAllowDrop(this, true);
        // Both routing strategies are registered, so the window's drag-and-drop handlers run in
        // the tunnel phase as well as the bubble phase. Keys are taken in the tunnel phase only,
        // so the window sees them before the focused child does.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void UpdateAppLogoForRenderScaling()
    {
        // Example: at scaling 1.5 the target is 48, and 48 is picked exactly. At 1.25 the target
        // is 40, which ties 32 and 48 at a distance of 8; MinBy keeps the first minimum, so 32
        // wins. At 2.5 the target is 80, and 64 beats 96 the same way.
        var targetPixelSize = 32 * RenderScaling;
        var renderSize = AppLogoPixelSizes.MinBy(size => Math.Abs(size - targetPixelSize));
        // A scaling change that maps to the same asset size reloads nothing.
        if (renderSize == _appLogoPixelSize)
        {
            return;
        }

        _appLogoPixelSize = renderSize;
        using var stream = AssetLoader.Open(new Uri($"avares://PicSmaller/Assets/AppLogo{renderSize}.png"));
        // The new bitmap is set as the image source before the old one is disposed, so the Image
        // never shows a disposed bitmap.
        var previous = _appLogoBitmap;
        _appLogoBitmap = new Bitmap(stream);
        AppLogoImage.Source = _appLogoBitmap;
        previous?.Dispose();
    }

    /// <summary>
    /// Only the left button acts. On Windows, a double-click toggles maximize and is marked
    /// handled, so no move-drag starts. On other systems, every left press starts a move-drag.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (OperatingSystem.IsWindows() && e.ClickCount == 2)
        {
            ToggleMaximizedState();
            e.Handled = true;
            return;
        }

        BeginMoveDrag(e);
    }

    /// <summary>
    /// The status bar is a second drag handle for moving the borderless window.
    /// </summary>
    private void StatusBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    private void MinimizeWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ToggleMaximizeWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        ToggleMaximizedState();
    }

    private void ToggleMaximizedState()
    {
        // Any state other than Maximized, including FullScreen and Minimized, switches to
        // Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void ToggleFullScreenButton_Click(object? sender, RoutedEventArgs e)
    {
        // Leaving full screen returns to the state recorded when full screen was entered, for
        // example Maximized.
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = _windowStateBeforeFullScreen;
            return;
        }

        _windowStateBeforeFullScreen = WindowState == WindowState.Minimized
            ? WindowState.Normal
            : WindowState;
        WindowState = WindowState.FullScreen;
    }

    private void CloseWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The icon pair shows Restore only while maximized. Corners are rounded to 8 only in the
    /// Normal state, so maximized and full-screen windows fill the screen edge to edge. Tooltip and
    /// accessibility names come from the view model's localized text, so they are set only when one
    /// is attached.
    /// </summary>
    private void UpdateWindowChromeState()
    {
        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeWindowIcon.IsVisible = !isMaximized;
        RestoreWindowIcon.IsVisible = isMaximized;
        WindowFrame.CornerRadius = WindowState == WindowState.Normal
            ? new CornerRadius(8)
            : new CornerRadius(0);

        if (DataContext is MainWindowViewModel viewModel)
        {
            var maximizeText = isMaximized
                ? viewModel.RestoreWindowText
                : viewModel.MaximizeWindowText;
            ToolTip.SetTip(WindowsMaximizeButton, maximizeText);
            AutomationProperties.SetName(WindowsMaximizeButton, maximizeText);

            var fullScreenText = WindowState == WindowState.FullScreen
                ? viewModel.ExitFullScreenWindowText
                : viewModel.EnterFullScreenWindowText;
            ToolTip.SetTip(MacFullScreenButton, fullScreenText);
            AutomationProperties.SetName(MacFullScreenButton, fullScreenText);
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach first, so the view model being replaced no longer opens dialogs on this window or
        // raises changes into it.
        if (_attachedViewModel is not null)
        {
            _attachedViewModel.ShowModelDownloadPromptAsync = null;
            _attachedViewModel.ShowActivationPromptAsync = null;
            _attachedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _attachedViewModel = null;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            _attachedViewModel = viewModel;
            // The lambdas capture this view model, so each dialog is created from the view model
            // that asked for it.
            viewModel.ShowModelDownloadPromptAsync = (feature, qualityMode) =>
                ShowModelDownloadDialogAsync(viewModel, feature, qualityMode);
            viewModel.ShowActivationPromptAsync = entitlement =>
                ShowActivationPromptAsync(viewModel, entitlement);
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ApplyFlowDirection(viewModel);
        }

        UpdateWindowChromeState();
    }

    /// <summary>
    /// The window flows right to left for a right-to-left language; the dialogs it opens take its
    /// direction.
    /// </summary>
    private void ApplyFlowDirection(MainWindowViewModel viewModel)
    {
        // If the current language code matches no option, or the matching option is not
        // right-to-left, the window flows left to right. This is evaluated when a view model is
        // attached and after the settings dialog closes.
        FlowDirection = viewModel.LanguageOptions.Any(language => language.Code == viewModel.CurrentLanguage && language.IsRightToLeft)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the four caption-button texts trigger a refresh, so switching language re-localizes
        // the tooltips and accessibility names.
        if (e.PropertyName is nameof(MainWindowViewModel.MaximizeWindowText)
            or nameof(MainWindowViewModel.RestoreWindowText)
            or nameof(MainWindowViewModel.EnterFullScreenWindowText)
            or nameof(MainWindowViewModel.ExitFullScreenWindowText))
        {
            UpdateWindowChromeState();
        }
    }

    private async void AddImagesButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenImagesPickerAsync();
    }

    private async void AddFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenImageFoldersPickerAsync();
    }

    private async void SettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        // Settings open only while file interaction is allowed; otherwise the click does nothing.
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanInteractWithFiles)
        {
            return;
        }

        var dialog = new SettingsDialog(
            viewModel.CreateSettingsDraft(),
            viewModel.LanguageOptions,
            new SettingsDialogText(
                viewModel.SettingsText,
                viewModel.SettingsLanguageText,
                viewModel.SettingsTemporaryFolderText,
                viewModel.ChooseTemporaryFolderText,
                viewModel.OpenTemporaryFolderText,
                viewModel.SelectTemporaryFolderTitleText,
                viewModel.SaveLastOperationSettingsText,
                viewModel.ContinuousProcessingText,
                viewModel.ContinuousProcessingDescriptionText,
                viewModel.SaveSettingsText,
                viewModel.CancelText,
                viewModel.CloseSettingsText,
                viewModel.TemporaryFolderInvalidText),
            draft => viewModel.TryApplySettings(draft, out var error) ? null : error,
            viewModel.NeedsLicenseActivation,
            () => new ActivationDialog(
                viewModel.CreateActivationDialogViewModel(LicenseEntitlement.ContinuousProcessing),
                viewModel.ActivateLicenseAsync));

        await ShowAppDialogAsync<bool>(dialog);
        // The dialog includes a language setting, so the flow direction is re-checked once it
        // closes.
        ApplyFlowDirection(viewModel);
    }

    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var dialog = new AboutDialog(viewModel.CreateAboutDialogViewModel());

        await ShowAppDialogAsync(dialog);
    }

    private async void LicenseStatusButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Without full access and with no recovery possible, the activation dialog opens directly
        // and no status request is made.
        if (!viewModel.HasFullLicenseAccess && !viewModel.CanAttemptLicenseRecovery)
        {
            await ShowActivationDialogAsync(viewModel);
            return;
        }

        // Recovery is attempted only when full access is missing; a licensed user goes straight to
        // the status request.
        var shouldAttemptRecovery = !viewModel.HasFullLicenseAccess;
        var dialog = new MembershipDialog(viewModel.CreateMembershipLoadingViewModel());
        using var cancellation = new CancellationTokenSource();
        var showActivationAfterDialog = false;
        // Closing the dialog cancels the outer token, which stops any request still running from
        // the Opened handler.
        dialog.Closed += (_, _) => cancellation.Cancel();
        dialog.Opened += async (_, _) =>
        {
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            // Each request is limited to 5 seconds, and it also stops if the dialog is closed,
            // through the linked token.
            requestCancellation.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                if (shouldAttemptRecovery)
                {
                    await viewModel.SynchronizeLicenseAsync(requestCancellation.Token);
                    if (!viewModel.HasFullLicenseAccess)
                    {
                        // Recovery did not grant access, so the dialog closes and the flag makes
                        // the activation dialog open after ShowAppDialogAsync returns.
                        showActivationAfterDialog = true;
                        dialog.Close();
                        return;
                    }
                }

                var response = await viewModel.GetLicenseStatusAsync(requestCancellation.Token);
                dialog.DataContext = viewModel.CreateMembershipDialogViewModel(response);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
            {
                dialog.DataContext = viewModel.CreateMembershipErrorViewModel();
            }
            catch (Exception exception)
                when (exception is HttpRequestException
                    or CryptographicException
                    or InvalidOperationException
                    or LicenseApiException)
            {
                // A request failure without full access leads to activation. With full access, the
                // dialog stays open and shows the error view.
                if (!viewModel.HasFullLicenseAccess)
                {
                    showActivationAfterDialog = true;
                    dialog.Close();
                    return;
                }

                dialog.DataContext = viewModel.CreateMembershipErrorViewModel();
            }
        };

        await ShowAppDialogAsync(dialog);
        if (showActivationAfterDialog)
        {
            await ShowActivationDialogAsync(viewModel);
        }
    }

    /// <summary>
    /// Adapts the activation dialog to the shape of the view model's ShowActivationPromptAsync
    /// delegate.
    /// </summary>
    private Task<bool> ShowActivationPromptAsync(MainWindowViewModel viewModel, LicenseEntitlement entitlement)
    {
        return ShowActivationDialogAsync(viewModel, entitlement);
    }

    /// <summary>
    /// The entitlement is null when the dialog is opened from the license status button, and set
    /// when a feature asks for it. The returned task gives the bool result from ShowAppDialogAsync.
    /// </summary>
    private Task<bool> ShowActivationDialogAsync(
        MainWindowViewModel viewModel,
        LicenseEntitlement? entitlement = null)
    {
        var dialog = new ActivationDialog(
            viewModel.CreateActivationDialogViewModel(entitlement),
            viewModel.ActivateLicenseAsync);
        return ShowAppDialogAsync<bool>(dialog);
    }

    private async void EmptyStateArea_Click(object? sender, RoutedEventArgs e)
    {
        await OpenImagesPickerAsync();
    }

    private async Task OpenImagesPickerAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanInteractWithFiles)
        {
            return;
        }

        // The picker filter lists these raster and vector image types. PDF is added only when the
        // view model allows adding PDFs for compression.
        var patterns = new List<string>
        {
            "*.jpg",
            "*.jpeg",
            "*.png",
            "*.gif",
            "*.webp",
            "*.avif",
            "*.tif",
            "*.tiff",
            "*.heic",
            "*.heif",
            "*.bmp",
            "*.svg",
            "*.jp2",
            "*.j2k",
            "*.jxl"
        };
        if (viewModel.CanAddPdfForCompression)
        {
            patterns.Add("*.pdf");
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    Patterns = patterns
                }
            ]
        });

        await AddStorageItemsAsync(files);
    }

    private async Task OpenImageFoldersPickerAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanInteractWithFiles)
        {
            return;
        }

        // Several folders can be picked at once; they go through the same AddStorageItemsAsync
        // path as picked files.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = true,
            Title = viewModel.AddFoldersText
        });

        await AddStorageItemsAsync(folders);
    }

    private async void ChooseWatermarkImageButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanChangeOptions)
        {
            return;
        }

        // A single image is picked; the filter uses the same image types as the add-images picker,
        // without PDF.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = viewModel.ChooseWatermarkImageText,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.avif", "*.tif", "*.tiff", "*.heic", "*.heif", "*.bmp", "*.svg", "*.jp2", "*.j2k", "*.jxl"]
                }
            ]
        });

        // A cancelled picker, or a file with no local path, gives null and keeps the chosen image.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.WatermarkImagePath = path;
        }
    }

    private async void ImportPixelArtPaletteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanChangeOptions)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = viewModel.PixelArtPaletteImportText,
            FileTypeFilter =
            [
                new FilePickerFileType(viewModel.PixelArtPaletteFileTypeText)
                {
                    Patterns = ["*.gpl", "*.hex", "*.pal", "*.act", "*.txt"]
                }
            ]
        });
        // The picked palette path is handed to the view model; a cancelled picker or a file with
        // no local path leaves the palette unchanged.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.ImportPixelArtPalette(path);
        }
    }

    private async void ExportPixelArtPaletteButton_Click(object? sender, RoutedEventArgs e)
    {
        // Export needs options to be changeable and the view model to report that a palette can be
        // exported.
        if (DataContext is not MainWindowViewModel viewModel
            || !viewModel.CanChangeOptions
            || !viewModel.CanExportPixelArtPalette)
        {
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = viewModel.PixelArtPaletteExportText,
            SuggestedFileName = $"{viewModel.ResolvePixelArtPaletteName()}.gpl",
            DefaultExtension = "gpl",
            FileTypeChoices =
            [
                new FilePickerFileType(viewModel.PixelArtPaletteFileTypeText)
                {
                    Patterns = ["*.gpl", "*.hex", "*.pal"]
                }
            ]
        });
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.ExportPixelArtPalette(path);
        }
    }

    private async void BatchOverwriteSaveButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.CanInteractWithFiles)
        {
            return;
        }

        // Without the overwrite entitlement, the method stops before any warning is shown.
        if (!await viewModel.EnsureEntitlementAsync(LicenseEntitlement.OverwriteOriginals))
        {
            return;
        }

        // Originals are overwritten only after the user confirms the warning.
        if (await ShowOverwriteSaveWarningAsync(viewModel))
        {
            await viewModel.BatchOverwriteSaveAsync();
        }
    }

    private async void OverwriteSaveButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel
            || sender is not Button { Tag: ImageFileItem { IsBusy: false, HasProcessedOutput: true } item })
        {
            return;
        }

        if (!await viewModel.EnsureEntitlementAsync(LicenseEntitlement.OverwriteOriginals))
        {
            return;
        }

        if (await ShowOverwriteSaveWarningAsync(viewModel))
        {
            await viewModel.OverwriteSaveAsync(item);
        }
    }

    private async void SaveFileAsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel
            || sender is not Button { Tag: ImageFileItem item }
            || !item.CanSaveProcessedOutput)
        {
            return;
        }

        // The extension comes from the processed file and the base name from the original. For
        // example, an item named photo.png with output x.webp suggests photo.webp, defaults to
        // webp and filters on *.webp.
        var fileExtension = Path.GetExtension(item.ProcessedLocalPath);
        var suggestedFileName = Path.GetFileNameWithoutExtension(item.Name) + fileExtension;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = viewModel.SaveAsDialogTitleText,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = fileExtension.TrimStart('.'),
            FileTypeChoices =
            [
                new FilePickerFileType(viewModel.SaveAsImageFileTypeText)
                {
                    Patterns = ["*" + fileExtension]
                }
            ]
        });

        // A cancelled save dialog gives null, and a target with no local path gives null or blank;
        // in either case nothing is saved.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await viewModel.SaveFileAsAsync(item, path);
        }
    }

}
