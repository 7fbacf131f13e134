/*
 * Shows an original image and its processed version side by side in a custom-chrome window, with
 * one zoom level and one pan offset applied to both. On open, both previews load in parallel
 * through the loader, and their first frames and metadata are shown. Multi-frame data then starts
 * its frame timers, and further animation loads begin. When either file is HEIC/HEIF, a second
 * full-budget load later replaces the fast preview. Zoom buttons, the wheel and drag presses all
 * change _sharedZoomLevel and _sharedPan, then call ApplySharedZoom, which derives both image
 * sizes and both translations from the original's pixel size.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Views;

public partial class ImagePreviewWindow : Window
{
    /// <summary>
    /// Decode budget passed to the loader for the normal first load and for the HEIF upgrade pass.
    /// </summary>
    private const int DecodePixelBudget = 2200;
    /// <summary>
    /// Smaller budget used for the first load when either path is HEIC/HEIF, so a preview appears
    /// sooner; UpgradeHeifPreviewPairAsync later reloads with DecodePixelBudget.
    /// </summary>
    private const int FastHeifDecodePixelBudget = 800;
    private readonly PreviewImageLoaderService _loader = new();
    /// <summary>
    /// Its token is passed to the first load, the HEIF upgrade and the animation loads, so
    /// cancelling it stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _loadCancellation = new();
    private readonly DispatcherTimer _originalAnimationTimer = new();
    private readonly DispatcherTimer _processedAnimationTimer = new();
    /// <summary>
    /// Set as RenderTransform of the images in the constructor; ApplySharedPan writes the pan into
    /// these two objects rather than replacing them.
    /// </summary>
    private readonly TranslateTransform _originalImageTranslation = new();
    private readonly TranslateTransform _processedImageTranslation = new();
    private string _originalPath = string.Empty;
    private string _processedPath = string.Empty;
    /// <summary>
    /// Rectangle in original pixel coordinates for the part of the original the processed image
    /// corresponds to; when null, GetProcessedContentMapping treats it as the whole original.
    /// </summary>
    private ImageContentMapping? _processedContentMapping;
    /// <summary>
    /// Empty placeholder text, because the parameterless constructor already calls
    /// UpdateWindowChromeState; the full constructor replaces it and refreshes the chrome labels.
    /// </summary>
    private ImagePreviewWindowText _text = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty);
    /// <summary>
    /// Data currently shown in the controls; the window owns it, and the upgrade pass disposes the
    /// old instance after swapping.
    /// </summary>
    private PreviewImageData? _originalData;
    private PreviewImageData? _processedData;
    private PreviewAnimationDecoder? _originalAnimationDecoder;
    private PreviewAnimationDecoder? _processedAnimationDecoder;
    private PreviewImageFrame? _originalAnimationFrame;
    private PreviewImageFrame? _processedAnimationFrame;
    private double _originalZoom = 1;
    private double _processedZoom = 1;
    /// <summary>
    /// Fit scale of the original in the tighter of the two viewports; a shared zoom level of 1
    /// means both images are fitted.
    /// </summary>
    private double _referenceFitZoom = 1;
    /// <summary>
    /// Multiplier on _referenceFitZoom, kept within 0.5 to 16 by both zoom paths.
    /// </summary>
    private double _sharedZoomLevel = 1;
    /// <summary>
    /// Offset in layout units from the fitted position; both zoom paths reset it to zero whenever
    /// the level is at or below 1.
    /// </summary>
    private Vector _sharedPan;
    private Vector _dragStartPan;
    private Point _dragStartPoint;
    private Control? _dragViewport;
    private int _originalFrameIndex;
    private int _processedFrameIndex;
    /// <summary>
    /// Restored when leaving full screen; never stores Minimized.
    /// </summary>
    private WindowState _windowStateBeforeFullScreen = WindowState.Normal;

    public ImagePreviewWindow()
    {
        InitializeComponent();
        // On platforms other than macOS and Windows, neither set of custom window buttons is
        // shown.
        MacWindowControls.IsVisible = OperatingSystem.IsMacOS();
        WindowsWindowControls.IsVisible = OperatingSystem.IsWindows();
        // Chrome is refreshed on every state change, including changes the OS makes, not only
        // those from the buttons.
        PropertyChanged += (_, args) =>
        {
            if (args.Property == Window.WindowStateProperty)
            {
                UpdateWindowChromeState();
            }
        };
        OriginalImage.RenderTransform = _originalImageTranslation;
        ProcessedImage.RenderTransform = _processedImageTranslation;
        // Tunnel routing lets the viewport see the wheel before its children, and the handler
        // marks it handled.
        OriginalViewport.AddHandler(InputElement.PointerWheelChangedEvent, Viewport_PointerWheelChanged, RoutingStrategies.Tunnel);
        ProcessedViewport.AddHandler(InputElement.PointerWheelChangedEvent, Viewport_PointerWheelChanged, RoutingStrategies.Tunnel);
        _originalAnimationTimer.Tick += OnOriginalAnimationTick;
        _processedAnimationTimer.Tick += OnProcessedAnimationTick;
        UpdateWindowChromeState();
    }

    public ImagePreviewWindow(
        string fileName,
        string originalPath,
        string processedPath,
        ImageContentMapping? processedContentMapping,
        ImagePreviewWindowText text) : this()
    {
        _originalPath = originalPath;
        _processedPath = processedPath;
        _processedContentMapping = processedContentMapping;
        _text = text;
        Title = $"{text.Title} - {fileName}";
        WindowTitleText.Text = Title;
        OriginalTitleText.Text = text.Original;
        ProcessedTitleText.Text = text.Processed;
        OriginalLoadingText.Text = text.Loading;
        ProcessedLoadingText.Text = text.Loading;
        ConfigureButton(SharedZoomOutButton, text.ZoomOut);
        ConfigureButton(SharedFitButton, text.Fit);
        ConfigureButton(SharedZoomInButton, text.ZoomIn);
        // Index 1 of the Windows controls is labelled by UpdateWindowChromeState, since its text
        // depends on the maximized state.
        ConfigureButton(WindowsWindowControls.Children[0] as Button, text.MinimizeWindow);
        ConfigureButton(WindowsWindowControls.Children[2] as Button, text.CloseWindow);
        ConfigureButton(MacWindowControls.Children[0] as Button, text.CloseWindow);
        ConfigureButton(MacWindowControls.Children[1] as Button, text.MinimizeWindow);
        // Starts at 100 percent, matching _sharedZoomLevel of 1, before any data has loaded.
        SharedZoomText.Text = string.Format(text.ZoomFormat, 100);
        // Rerun now that _text holds real strings, so the maximize and full-screen labels are no
        // longer empty.
        UpdateWindowChromeState();
        Opened += OnOpened;
        Closed += OnClosed;
        // A resize changes the fit scale, so both images are re-sized and re-panned.
        OriginalViewport.SizeChanged += (_, _) => ApplySharedZoom();
        ProcessedViewport.SizeChanged += (_, _) => ApplySharedZoom();
    }

    /// <summary>
    /// Tolerates null because callers pass results of "as Button" casts on panel children.
    /// </summary>
    private static void ConfigureButton(Button? button, string accessibleText)
    {
        if (button is null)
        {
            return;
        }

        ToolTip.SetTip(button, accessibleText);
        AutomationProperties.SetName(button, accessibleText);
    }

    /// <summary>
    /// Left button only: on Windows, a double-click toggles maximize, and any other press starts a
    /// window move drag.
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
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void ToggleFullScreenButton_Click(object? sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = _windowStateBeforeFullScreen;
            return;
        }

        // A minimized window is recorded as Normal, so leaving full screen never minimizes it.
        _windowStateBeforeFullScreen = WindowState == WindowState.Minimized
            ? WindowState.Normal
            : WindowState;
        WindowState = WindowState.FullScreen;
    }

    private void CloseWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void UpdateWindowChromeState()
    {
        bool isMaximized = WindowState == WindowState.Maximized;
        MaximizeWindowIcon.IsVisible = !isMaximized;
        RestoreWindowIcon.IsVisible = isMaximized;
        // Corners are rounded only in the Normal state; maximized, minimized and full-screen
        // frames are square.
        WindowFrame.CornerRadius = WindowState == WindowState.Normal
            ? new CornerRadius(8)
            : new CornerRadius(0);
        ConfigureButton(
            WindowsMaximizeButton,
            isMaximized ? _text.RestoreWindow : _text.MaximizeWindow);
        ConfigureButton(
            MacFullScreenButton,
            WindowState == WindowState.FullScreen ? _text.ExitFullScreen : _text.EnterFullScreen);
    }

    /// <summary>
    /// Sizes the window to 94 percent of its owner, clamped between the minimums and 1500 by 920.
    /// For example, a 1200-wide owner gives 1128; a 1800-wide owner gives 1500.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (Owner is Window owner)
        {
            Width = Math.Clamp(owner.Bounds.Width * 0.94, MinWidth, 1500);
            Height = Math.Clamp(owner.Bounds.Height * 0.94, MinHeight, 920);
        }

        await LoadPreviewPairAsync(_loadCancellation.Token);
    }

    private async Task LoadPreviewPairAsync(CancellationToken cancellationToken)
    {
        // A single HEIF file on either side switches both sides to the fast budget, so the pair is
        // decoded at the same budget.
        bool useFastHeifPreview = IsHeifPath(_originalPath) || IsHeifPath(_processedPath);
        int decodePixelBudget = useFastHeifPreview
            ? FastHeifDecodePixelBudget
            : DecodePixelBudget;
        Task<PreviewImageData> originalTask = LoadPreviewAsync(
            _originalPath,
            decodePixelBudget,
            cancellationToken);
        Task<PreviewImageData> processedTask = LoadPreviewAsync(
            _processedPath,
            decodePixelBudget,
            cancellationToken);
        PreviewImageData? originalData = null;
        PreviewImageData? processedData = null;

        try
        {
            // Both loads must finish before anything is shown; awaiting the tasks afterwards
            // rethrows a failure and yields the results.
            await Task.WhenAll(originalTask, processedTask);
            originalData = await originalTask;
            processedData = await processedTask;
            // Checked after both loads finish, so data that arrives after cancellation is never
            // shown; the finally block disposes it instead.
            cancellationToken.ThrowIfCancellationRequested();

            // Ownership moves to the fields; clearing the locals stops the finally block from
            // disposing data now in use.
            _originalData = originalData;
            _processedData = processedData;
            originalData = null;
            processedData = null;

            SetPreviewMetadata();
            StartOriginalAnimation();
            StartProcessedAnimation();
            ApplySharedZoom();
            OriginalLoadingPanel.IsVisible = false;
            ProcessedLoadingPanel.IsVisible = false;

            // Started without awaiting, after the first frames are already visible.
            _ = LoadOriginalAnimationAsync(cancellationToken);
            _ = LoadProcessedAnimationAsync(cancellationToken);
            if (useFastHeifPreview)
            {
                _ = UpgradeHeifPreviewPairAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure marks both sides as failed, even if only one load threw.
            OriginalLoadingPanel.IsVisible = false;
            ProcessedLoadingPanel.IsVisible = false;
            OriginalErrorPanel.IsVisible = true;
            ProcessedErrorPanel.IsVisible = true;
            OriginalErrorText.Text = _text.LoadFailed;
            ProcessedErrorText.Text = _text.LoadFailed;
        }
        finally
        {
            // Disposes a result that never reached a local, for example when one load succeeded
            // and the other threw, unless that result is already stored in the field.
            if (originalData is null &&
                originalTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_originalData, originalTask.Result))
            {
                originalTask.Result.Dispose();
            }

            if (processedData is null &&
                processedTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_processedData, processedTask.Result))
            {
                processedTask.Result.Dispose();
            }

            // Non-null only when cancellation was detected after both results were read.
            originalData?.Dispose();
            processedData?.Dispose();
        }
    }

    private Task<PreviewImageData> LoadPreviewAsync(
        string path,
        int decodePixelBudget,
        CancellationToken cancellationToken)
    {
        return _loader.LoadAsync(path, decodePixelBudget, cancellationToken);
    }

    /// <summary>
    /// Runs after the fast preview is shown, and follows the same ownership rules as the first
    /// load. Failures other than cancellation are not caught here, so they end the discarded task
    /// and the fast preview stays.
    /// </summary>
    private async Task UpgradeHeifPreviewPairAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        Task<PreviewImageData> originalTask = LoadPreviewAsync(
            _originalPath,
            DecodePixelBudget,
            cancellationToken);
        Task<PreviewImageData> processedTask = LoadPreviewAsync(
            _processedPath,
            DecodePixelBudget,
            cancellationToken);
        PreviewImageData? originalData = null;
        PreviewImageData? processedData = null;

        try
        {
            await Task.WhenAll(originalTask, processedTask);
            originalData = await originalTask;
            processedData = await processedTask;
            cancellationToken.ThrowIfCancellationRequested();

            // Kept so they can be disposed only after the controls point at the new frames.
            var fastOriginal = _originalData;
            var fastProcessed = _processedData;
            _originalData = originalData;
            _processedData = processedData;
            originalData = null;
            processedData = null;

            SetPreviewMetadata();
            OriginalImage.Source = null;
            ProcessedImage.Source = null;
            // Resets the frame indexes to 0, shows frame 0 of the new data, and restarts
            // multi-frame timers with the new first delay.
            StartOriginalAnimation();
            StartProcessedAnimation();
            // The new data can have a different pixel size, so fit zoom and pan are recomputed.
            ApplySharedZoom();

            // The fast preview is disposed after the controls switch to the new bitmaps.
            fastOriginal?.Dispose();
            fastProcessed?.Dispose();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (originalData is null &&
                originalTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_originalData, originalTask.Result))
            {
                originalTask.Result.Dispose();
            }

            if (processedData is null &&
                processedTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_processedData, processedTask.Result))
            {
                processedTask.Result.Dispose();
            }

            originalData?.Dispose();
            processedData?.Dispose();
        }
    }

    /// <summary>
    /// Matches only a .heic or .heif extension, ignoring case; a path with no extension yields an
    /// empty extension and returns false.
    /// </summary>
    private static bool IsHeifPath(string path)
    {
        string extension = System.IO.Path.GetExtension(path);
        return extension.Equals(".heic", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".heif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires both data fields to be set, so it is called only after both have been stored.
    /// </summary>
    private void SetPreviewMetadata()
    {
        string originalDimensions = string.Format(
            _text.DimensionsFormat,
            _originalData!.PixelWidth,
            _originalData.PixelHeight);
        string originalSize = string.Format(
            _text.SizeFormat,
            ImageOperationService.FormatFileSize(_originalData.FileBytes));
        SharedOriginalMetaText.Text =
            $"{_text.Original}  ·  {originalDimensions}  ·  {originalSize}";

        string processedDimensions = string.Format(
            _text.DimensionsFormat,
            _processedData!.PixelWidth,
            _processedData.PixelHeight);
        string processedSize = string.Format(
            _text.SizeFormat,
            ImageOperationService.FormatFileSize(_processedData.FileBytes));
        SharedProcessedMetaText.Text =
            $"{_text.Processed}  ·  {processedDimensions}  ·  {processedSize}";
    }

    /// <summary>
    /// Assumes at least one frame. Frame 0 is always shown; the timer starts only for multi-frame
    /// data, using frame 0's delay as the first interval, and OnOriginalAnimationTick advances it.
    /// </summary>
    private void StartOriginalAnimation()
    {
        _originalFrameIndex = 0;
        OriginalImage.Source = _originalData!.Frames[0].Bitmap;
        if (_originalData.Frames.Count > 1)
        {
            _originalAnimationTimer.Interval = _originalData.Frames[0].Delay;
            _originalAnimationTimer.Start();
        }
    }

    private void StartProcessedAnimation()
    {
        _processedFrameIndex = 0;
        ProcessedImage.Source = _processedData!.Frames[0].Bitmap;
        if (_processedData.Frames.Count > 1)
        {
            _processedAnimationTimer.Interval = _processedData.Frames[0].Delay;
            _processedAnimationTimer.Start();
        }
    }

    /// <summary>
    /// Reserves 24 units of margin in each dimension and never exceeds 1, so small images are not
    /// enlarged. For example, 4000 by 3000 in an 824 by 624 viewport gives min(800/4000, 600/3000)
    /// = 0.2.
    /// </summary>
    private static double CalculateFitZoom(
        double contentWidth,
        double contentHeight,
        Size viewport)
    {
        // A zero-size viewport still yields a positive scale instead of a negative one.
        double availableWidth = Math.Max(1, viewport.Width - 24);
        double availableHeight = Math.Max(1, viewport.Height - 24);
        return Math.Min(
            1,
            Math.Min(
                availableWidth / contentWidth,
                availableHeight / contentHeight));
    }

    private void ChangeSharedZoom(double factor)
    {
        if (_originalData is null && _processedData is null)
        {
            return;
        }

        double oldZoom = _sharedZoomLevel;
        // The ratio is taken after clamping, so the pan scales only by the change that actually
        // happened; at the limit of 16 the ratio is 1. For example, level 2 times 1.25 gives 2.5,
        // and pan (40, -20) becomes (50, -25).
        _sharedZoomLevel = Math.Clamp(_sharedZoomLevel * factor, 0.5, 16);
        double ratio = _sharedZoomLevel / oldZoom;
        _sharedPan = new Vector(
            _sharedPan.X * ratio,
            _sharedPan.Y * ratio);
        // At or below fit, the image is centered again.
        if (_sharedZoomLevel <= 1)
        {
            _sharedPan = default;
        }

        ApplySharedZoom();
    }

    /// <summary>
    /// Needs only the original's data. Both sides use the original's pixel size and the smaller of
    /// the two viewport fits, so one on-screen scale applies to both. For example, fits of 0.25 and
    /// 0.2 give 0.2, and a level of 2 gives 0.4.
    /// </summary>
    private void ApplySharedZoom()
    {
        if (_originalData is null)
        {
            return;
        }

        int referenceWidth = _originalData.PixelWidth;
        int referenceHeight = _originalData.PixelHeight;
        _referenceFitZoom = Math.Min(
            CalculateFitZoom(
                referenceWidth,
                referenceHeight,
                OriginalViewport.Bounds.Size),
            CalculateFitZoom(
                referenceWidth,
                referenceHeight,
                ProcessedViewport.Bounds.Size));

        _originalZoom = _referenceFitZoom * _sharedZoomLevel;
        ApplyOriginalZoom();
        // The processed side is sized from the mapping rather than its own pixels, so a resized
        // output appears at the same scale as the region it came from.
        if (_processedData is not null)
        {
            _processedZoom = _referenceFitZoom * _sharedZoomLevel;
            ApplyProcessedZoom();
        }

        ApplySharedPan();
        SharedZoomText.Text = string.Format(
            _text.ZoomFormat,
            Math.Round(_sharedZoomLevel * 100));
    }

    private void ApplyOriginalZoom()
    {
        if (_originalData is null)
        {
            return;
        }

        OriginalImage.Width = _originalData.PixelWidth * _originalZoom;
        OriginalImage.Height = _originalData.PixelHeight * _originalZoom;
    }

    private void ApplyProcessedZoom()
    {
        if (_processedData is null)
        {
            return;
        }

        // The displayed size is the mapped region of the original times the zoom; the processed
        // bitmap's own pixel count does not affect it.
        ImageContentMapping mapping = GetProcessedContentMapping();
        ProcessedImage.Width = mapping.SourceWidth * _processedZoom;
        ProcessedImage.Height = mapping.SourceHeight * _processedZoom;
    }

    private void SharedZoomOutButton_Click(object? sender, RoutedEventArgs e)
    {
        ChangeSharedZoom(1 / 1.25);
    }

    private void SharedZoomInButton_Click(object? sender, RoutedEventArgs e)
    {
        ChangeSharedZoom(1.25);
    }

    private void SharedFitButton_Click(object? sender, RoutedEventArgs e)
    {
        FitBothImages();
    }

    private void FitBothImages()
    {
        _sharedZoomLevel = 1;
        _sharedPan = default;
        ApplySharedZoom();
    }

    /// <summary>
    /// Without original data, the same pan goes to both images. Otherwise the processed image is
    /// also shifted by the distance between the mapped region's center and the original's center,
    /// scaled by the current zoom.
    /// </summary>
    private void ApplySharedPan()
    {
        _originalImageTranslation.X = _sharedPan.X;
        _originalImageTranslation.Y = _sharedPan.Y;

        if (_originalData is null)
        {
            _processedImageTranslation.X = _sharedPan.X;
            _processedImageTranslation.Y = _sharedPan.Y;
            return;
        }

        ImageContentMapping mapping = GetProcessedContentMapping();
        double processedFitZoom = _referenceFitZoom * _sharedZoomLevel;
        // For example, an 1000-wide original with mapping X 100 and width 600 has a center at 400
        // against 500; at zoom 0.5 the offset is -50.
        double mappingCenterOffsetX =
            (mapping.SourceX + mapping.SourceWidth / 2.0 - _originalData.PixelWidth / 2.0)
            * processedFitZoom;
        double mappingCenterOffsetY =
            (mapping.SourceY + mapping.SourceHeight / 2.0 - _originalData.PixelHeight / 2.0)
            * processedFitZoom;

        _processedImageTranslation.X = _sharedPan.X + mappingCenterOffsetX;
        _processedImageTranslation.Y = _sharedPan.Y + mappingCenterOffsetY;
    }

    /// <summary>
    /// An explicit mapping wins. Otherwise it falls back to the whole original, or to a 1 by 1
    /// rectangle when no original is loaded.
    /// </summary>
    private ImageContentMapping GetProcessedContentMapping()
    {
        if (_processedContentMapping is not null)
        {
            return _processedContentMapping;
        }

        if (_originalData is null)
        {
            return new ImageContentMapping(0, 0, 1, 1);
        }

        return new ImageContentMapping(
            0,
            0,
            _originalData.PixelWidth,
            _originalData.PixelHeight);
    }

    /// <summary>
    /// Each wheel event changes the level by 1.15 in its direction, whatever the delta size. The
    /// pan is adjusted so the point under the pointer stays in place, and the result is applied to
    /// both images.
    /// </summary>
    private void Viewport_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not Control viewport || e.Delta.Y == 0 ||
            (_originalData is null && _processedData is null))
        {
            return;
        }

        double oldZoom = _sharedZoomLevel;
        double newZoom = Math.Clamp(
            oldZoom * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15),
            0.5,
            16);
        double ratio = newZoom / oldZoom;
        Point pointer = e.GetPosition(viewport);
        // The pointer is measured from the viewport center, the same origin the pan uses.
        double pointerX = pointer.X - viewport.Bounds.Width / 2;
        double pointerY = pointer.Y - viewport.Bounds.Height / 2;
        _sharedZoomLevel = newZoom;
        // With the pointer at x 100, pan 0 and level 1 going to 1.15, the new pan is 100 - 100 *
        // 1.15 = -15.
        _sharedPan = new Vector(
            pointerX - (pointerX - _sharedPan.X) * ratio,
            pointerY - (pointerY - _sharedPan.Y) * ratio);
        if (_sharedZoomLevel <= 1)
        {
            _sharedPan = default;
        }

        ApplySharedZoom();
        e.Handled = true;
    }

    /// <summary>
    /// Starts a drag only when zoomed past fit and the left button is pressed. It records the
    /// viewport, start point and start pan, and captures the pointer so later events still reach
    /// that viewport if the pointer leaves it.
    /// </summary>
    private void Viewport_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_sharedZoomLevel <= 1 ||
            sender is not Control viewport ||
            !e.GetCurrentPoint(viewport).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragViewport = viewport;
        _dragStartPoint = e.GetPosition(viewport);
        _dragStartPan = _sharedPan;
        e.Pointer.Capture(viewport);
        e.Handled = true;
    }
}
