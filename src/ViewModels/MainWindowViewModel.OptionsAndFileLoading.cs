/*
 * Holds the main window's image-processing options and the pipeline that brings files into the
 * list. The constructor connects the per-operation services to one shared temporary workspace and
 * model asset service. It also picks a default watermark font, applies the saved language and can
 * restore the last operation settings. AddImageFilesAsync finds unique paths off the UI thread,
 * trims them to the license file limit, and adds placeholder items in batches while thumbnails
 * start. It then reads metadata under a concurrency gate and passes the new items to
 * ExecuteFilesAsync. Each item keeps localization keys rather than final text, so its status and
 * operation strings can be rebuilt when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PicSmaller;
using PicSmaller.Models;
using PicSmaller.Services;
using SkiaSharp;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Optional services are created with defaults when null. The order matters: the language is
    /// set before any text is translated, and saved settings are restored after the defaults so
    /// they can replace them. The view model's own PropertyChanged handler is attached last, so the
    /// restore step's property changes do not reach it.
    /// </summary>
    public MainWindowViewModel(
        TemporaryImageWorkspace temporaryImageWorkspace,
        AppSettingsService appSettingsService,
        AppSettings appSettings,
        ModelAssetService? modelAssetService = null,
        ILicenseService? licenseService = null,
        LocalizationService? localizationService = null)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _appSettingsService = appSettingsService;
        _appSettings = appSettings;
        _localizationService = localizationService ?? new LocalizationService();
        _licenseService = licenseService ?? new LicenseService();
        // Unsubscribed in Dispose, so the license service does not keep calling into a disposed
        // view model.
        _licenseService.StateChanged += OnLicenseStateChanged;
        _modelAssetService = modelAssetService ?? new ModelAssetService(null, null, null);
        // _imageOperationService comes from a field initializer, which runs before the constructor
        // body, so it is already set here.
        _imagePathDiscoveryService = new ImagePathDiscoveryService(_imageOperationService);
        _imageCompressionService = new ImageCompressionService(_temporaryImageWorkspace);
        _imageResizeService = new ImageResizeService(_temporaryImageWorkspace);
        _imageConversionService = new ImageConversionService(_temporaryImageWorkspace);
        _imageWatermarkService = new ImageWatermarkService(_temporaryImageWorkspace);
        _imageWatermarkRemovalService = new ImageWatermarkRemovalService(_temporaryImageWorkspace, _modelAssetService);
        _imageBackgroundRemovalService = new ImageBackgroundRemovalService(_temporaryImageWorkspace, _modelAssetService);
        _imageUpscalingService = new ImageUpscalingService(_temporaryImageWorkspace, _modelAssetService);
        _imagePixelArtService = new ImagePixelArtService(_temporaryImageWorkspace);
        _imageThumbnailService = new ImageThumbnailService(_temporaryImageWorkspace);
        // Drops blank names, merges families that differ only by case, and sorts them in the
        // current culture ignoring case.
        SystemFontFamilies = SKFontManager.Default.FontFamilies
            .Where(font => !string.IsNullOrWhiteSpace(font))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(font => font, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Fallback chain: with families "Courier", "Helvetica Neue" and "Times", the result is
        // "Helvetica Neue". With no Arial or Helvetica match, the first sorted family is used.
        // With no families at all, the result is "sans-serif".
        _watermarkFontFamily = SystemFontFamilies.FirstOrDefault(font =>
            font.Contains("Arial", StringComparison.OrdinalIgnoreCase) ||
            font.Contains("Helvetica", StringComparison.OrdinalIgnoreCase)) ??
            SystemFontFamilies.FirstOrDefault() ??
            "sans-serif";
        _localizationService.SetLanguage(_appSettings.Language);
        // Stores the language the service reports after SetLanguage, not the raw setting value.
        _currentLanguage = _localizationService.CurrentLanguage;
        // Must follow SetLanguage so the default watermark text is translated into the chosen
        // language.
        _watermarkText = T("app.title");
        // Runs only when saving is enabled and a saved snapshot exists. Otherwise the field
        // defaults below stay in effect.
        if (_appSettings.SaveLastOperationSettings && _appSettings.LastOperationSettings is not null)
        {
            RestoreOperationSettings(_appSettings.LastOperationSettings);
        }

        _actionDescription = T("status.idle");
        InitializePixelArtPalettePresetOptions();
        RefreshPixelArtPaletteSwatches();

        // Collection and property handlers are attached only after all initial values are in
        // place.
        Files.CollectionChanged += OnFilesChanged;
        PropertyChanged += OnViewModelPropertyChanged;
    }

    public IReadOnlyList<string> CompressionPresets { get; } = new[] { "Web", "Social", "Email", "Archive", "Custom" };

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property without the underscore,
    /// such as ActiveFunction, which raises change notifications. The values below are the defaults
    /// used when nothing is restored.
    /// </summary>
    [ObservableProperty]
    private string _activeFunction = "Compress";

    [ObservableProperty]
    private double _jpegQuality = 85;

    [ObservableProperty]
    private double _pngQuality = 65;

    [ObservableProperty]
    private double _pngColors = 256;

    [ObservableProperty]
    private double _pngSpeed = 4;

    [ObservableProperty]
    private double _gifColors = 128;

    [ObservableProperty]
    private double _gifLossy = 20;

    [ObservableProperty]
    private double _gifOptimizeLevel = 2;

    [ObservableProperty]
    private double _webpQuality = 80;

    [ObservableProperty]
    private double _webpEffort = 4;

    [ObservableProperty]
    private double _avifQuality = 60;

    [ObservableProperty]
    private double _avifEffort = 4;

    [ObservableProperty]
    private double _heifQuality = 45;

    [ObservableProperty]
    private double _jxlQuality = 65;

    [ObservableProperty]
    private string _tiffCompression = "deflate";

    [ObservableProperty]
    private double _tiffQuality = 85;

    [ObservableProperty]
    private double _pdfImageQuality = 75;

    [ObservableProperty]
    private string _jpegChroma = "Auto";

    [ObservableProperty]
    private string _compressionMetadata = "ColorProfile";

    /// <summary>
    /// Kept as text, like the resize and crop sizes below, so whatever the user typed is stored
    /// unparsed.
    /// </summary>
    [ObservableProperty]
    private string _compressionTargetSizeKilobytes = "500";

    [ObservableProperty]
    private string _compressionPreset = "Custom";

    [ObservableProperty]
    private string _resizeMethod = "SetLong";

    [ObservableProperty]
    private string _resizeWidth = "800";

    [ObservableProperty]
    private string _resizeHeight = "600";

    [ObservableProperty]
    private string _resizeShort = "400";

    [ObservableProperty]
    private string _resizeLong = "800";

    [ObservableProperty]
    private string _resizeRatioWidth = "16";

    [ObservableProperty]
    private string _resizeRatioHeight = "9";

    [ObservableProperty]
    private bool _resizeOnlyShrink = true;

    [ObservableProperty]
    private string _resizePercent = "50";

    [ObservableProperty]
    private string _resizeFit = "Cover";

    [ObservableProperty]
    private string _resizeRatioFit = "Crop";

    [ObservableProperty]
    private string _resizePadColor = "#FFFFFF";

    [ObservableProperty]
    private string _resizeResampling = "Auto";

    [ObservableProperty]
    private double _resizeQuality = 92;

    [ObservableProperty]
    private string _resizeMetadata = "ColorProfile";

    [ObservableProperty]
    private string _cropPosition = "Center";

    [ObservableProperty]
    private string _cropMode = "Size";

    [ObservableProperty]
    private string _cropRatioPreset = "1:1";

    [ObservableProperty]
    private string _cropRatioWidth = "1";

    [ObservableProperty]
    private string _cropRatioHeight = "1";

    [ObservableProperty]
    private string _cropWidth = "400";

    [ObservableProperty]
    private string _cropHeight = "300";

    [ObservableProperty]
    private string _cropPadColor = "#FFFFFF";

    [ObservableProperty]
    private double _cropQuality = 92;

    [ObservableProperty]
    private string _cropMetadata = "ColorProfile";

    [ObservableProperty]
    private string _targetFormat = "JPEG";

    [ObservableProperty]
    private double _convertJpegQuality = 85;

    [ObservableProperty]
    private double _convertPngCompressionLevel = 6;

    [ObservableProperty]
    private double _convertGifColors = 256;

    [ObservableProperty]
    private bool _convertGifDither = true;

    [ObservableProperty]
    private double _convertWebpQuality = 80;

    [ObservableProperty]
    private double _convertWebpEffort = 4;

    [ObservableProperty]
    private double _convertAvifQuality = 60;

    [ObservableProperty]
    private double _convertAvifEffort = 4;

    [ObservableProperty]
    private double _convertHeifQuality = 45;

    [ObservableProperty]
    private string _convertTiffCompression = "deflate";

    [ObservableProperty]
    private double _convertTiffQuality = 85;

    [ObservableProperty]
    private double _convertJpeg2000Quality = 90;

    [ObservableProperty]
    private double _convertJxlQuality = 90;

    [ObservableProperty]
    private string _convertMetadata = "ColorProfile";

    [ObservableProperty]
    private string _convertBackgroundColor = "#FFFFFF";

    [ObservableProperty]
    private string _watermarkType = "Text";

    [ObservableProperty]
    private string _watermarkText = string.Empty;

    [ObservableProperty]
    private string _watermarkFontFamily = string.Empty;

    [ObservableProperty]
    private string _watermarkTextColor = "#FFFFFF";

    [ObservableProperty]
    private string _watermarkLayout = "Single";

    [ObservableProperty]
    private string _watermarkPosition = "BottomRight";

    [ObservableProperty]
    private double _watermarkOpacity = 35;

    [ObservableProperty]
    private double _watermarkSizePercent = 10;

    [ObservableProperty]
    private double _watermarkTileSpacing = 100;

    [ObservableProperty]
    private string _backgroundRemovalMode = "Transparent";

    [ObservableProperty]
    private string _backgroundRemovalQualityMode = "Standard";

    [ObservableProperty]
    private string _backgroundRemovalColor = "#FFFFFF";

    [ObservableProperty]
    private string _watermarkRemovalQualityMode = "Standard";

    [ObservableProperty]
    private string _watermarkRemovalCleanupStrength = "Balanced";

    [ObservableProperty]
    private int _upscalingScale = 2;

    [ObservableProperty]
    private string _upscalingQualityMode = "Standard";

    [ObservableProperty]
    private double _pixelArtPixelSize = 8;

    [ObservableProperty]
    private int _pixelArtColorCount = 32;

    [ObservableProperty]
    private string _pixelArtCustomColor = "#008A70";

    [ObservableProperty]
    private double _pixelArtDetail = 50;

    [ObservableProperty]
    private string _pixelArtDithering = "None";

    [ObservableProperty]
    private double _pixelArtDitheringStrength = 50;

    [ObservableProperty]
    private string _pixelArtOutline = "None";

    [ObservableProperty]
    private int _pixelArtOutlineWidth = 1;

    [ObservableProperty]
    private string _pixelArtOutputFormat = "PNG";

    [ObservableProperty]
    private string _pixelArtOutputScale = "Original";

    [ObservableProperty]
    private string _pixelArtSampling = "Dominant";

    [ObservableProperty]
    private string _pixelArtOutlineScope = "Both";

    [ObservableProperty]
    private string _pixelArtPaletteMode = "Auto";

    [ObservableProperty]
    private string _pixelArtPalettePreset = "Pico8";

    [ObservableProperty]
    private string _pixelArtPaletteName = string.Empty;

    /// <summary>
    /// A plain field with no generated property, so changing it raises no notification by itself.
    /// </summary>
    private IReadOnlyList<string> _pixelArtImportedPaletteColors = [];

    [ObservableProperty]
    private double _pixelArtAlphaThreshold = 50;

    /// <summary>
    /// The list the rest of the view model works on. Its CollectionChanged event is handled through
    /// OnFilesChanged.
    /// </summary>
    public ObservableCollection<ImageFileItem> Files { get; } = [];
    public ObservableCollection<PixelArtPalettePresetOption> PixelArtPalettePresetOptions { get; } = [];
    public ObservableCollection<PixelArtSwatch> PixelArtPaletteSwatches { get; } = [];
    public IReadOnlyList<string> ResizeMethods { get; } =
    [
        "FitWidth",
        "FitHeight",
        "SetShort",
        "SetLong",
        "SetPercent",
        "SetRatio",
        "SetSize"
    ];
    public IReadOnlyList<string> CropPositions { get; } =
    [
        "Auto",
        "TopLeft",
        "TopCenter",
        "TopRight",
        "LeftCenter",
        "Center",
        "RightCenter",
        "BottomLeft",
        "BottomCenter",
        "BottomRight"
    ];
    public IReadOnlyList<string> CropRatioPresets { get; } =
    [
        "1:1",
        "4:3",
        "3:2",
        "16:9",
        "9:16",
        "4:5",
        "3:4",
        "2:1",
        "Custom"
    ];
    /// <summary>
    /// Contains alias pairs such as JPEG/JPG and TIF/TIFF. NormalizeFormat folds only the JPEG and
    /// TIFF pairs when comparing formats.
    /// </summary>
    public IReadOnlyList<string> ConvertFormats { get; } =
    [
        "JPEG",
        "JPG",
        "PNG",
        "GIF",
        "WEBP",
        "AVIF",
        "HEIC",
        "HEIF",
        "TIFF",
        "TIF",
        "BMP",
        "SVG",
        "JP2",
        "J2K",
        "JXL",
        "PDF"
    ];
    public IReadOnlyList<int> PixelArtColorCounts { get; } =
    [
        4,
        8,
        16,
        32,
        64,
        128,
        256
    ];

    private readonly ImageOperationService _imageOperationService = new();
    private readonly Dictionary<string, CancellationTokenSource> _thumbnailCancellations = [];

    /// <summary>
    /// Stops any pending settings save and detaches from the license service before disposing the
    /// services that hold model assets. The shared model asset service is disposed after the three
    /// services built on it.
    /// </summary>
    public void Dispose()
    {
        CancelPendingOperationSettingsSave();
        _licenseService.StateChanged -= OnLicenseStateChanged;
        _imageWatermarkRemovalService.Dispose();
        _imageBackgroundRemovalService.Dispose();
        _imageUpscalingService.Dispose();
        _modelAssetService.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Does nothing while files are processing. Otherwise it works in stages: discover new paths,
    /// apply the license file limit, add placeholder items, read metadata, then run the active
    /// operation on the new items.
    /// </summary>
    public async Task AddImageFilesAsync(IEnumerable<string> paths)
    {
        if (HasProcessingFiles)
        {
            return;
        }

        // Full paths compared with PathComparer, so the same file given through a different
        // relative path is not added twice.
        var existingPaths = Files
            .Select(file => Path.GetFullPath(file.LocalPath))
            .ToHashSet(PathComparer);
        IsAddingFiles = true;
        ActionDescription = T("status.findingImages");
        OnProcessingStateChanged();

        List<string> uniquePaths;
        // The finally block clears IsAddingFiles even if discovery throws, so the UI does not stay
        // stuck in the adding state.
        try
        {
            uniquePaths = await PrepareUniqueImagePathsAsync(paths, existingPaths);
        }
        finally
        {
            IsAddingFiles = false;
            OnProcessingStateChanged();
        }

        if (uniquePaths.Count == 0)
        {
            ActionDescription = T("status.noImagesAdded");
            return;
        }

        // Worked case: limit 20, 18 files listed, 5 new paths gives 2 slots. Because 5 is more
        // than 2, an entitlement is requested. Math.Max keeps the slot count at zero or above when
        // the list already exceeds the limit.
        var availableSlots = Math.Max(0, LicensePolicy.GetFileLimit(LicenseState) - Files.Count);
        // At this point the variable means that more slots are needed. It becomes the grant result
        // only when the request is made.
        var entitlementGranted = uniquePaths.Count > availableSlots;
        if (entitlementGranted)
        {
            entitlementGranted = await EnsureEntitlementAsync(LicenseEntitlement.FileLimit);
        }

        if (entitlementGranted)
        {
            // Recomputed after a grant because LicenseState may now allow a higher limit.
            availableSlots = Math.Max(0, LicensePolicy.GetFileLimit(LicenseState) - Files.Count);
        }

        // Computed before trimming so the file-limit message can be shown at the end. In the
        // 2-slot case, 2 paths are kept and wasLimited is true.
        var wasLimited = uniquePaths.Count > availableSlots;
        uniquePaths = uniquePaths.Take(availableSlots).ToList();
        if (uniquePaths.Count == 0)
        {
            ActionDescription = T("license.trial.fileLimit");
            return;
        }

        var addedItems = new List<ImageFileItem>();
        // Flag marks the bulk-add loop. The finally block clears it and refreshes state once even
        // if adding an item throws.
        _isAddingFileItems = true;
        try
        {
            foreach (var path in uniquePaths)
            {
                // Every size and dimension field starts as "-", and IsBusy stays true until
                // metadata reading and processing settle the item.
                var item = new ImageFileItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = Path.GetFileName(path),
                    LocalPath = path,
                    Format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
                    ProcessedFormat = "-",
                    OriginalSize = "-",
                    ProcessedSize = "-",
                    ProcessedDimensions = "-",
                    Dimensions = "-",
                    IsBusy = true,
                    HasError = false
                };
                SetFileText(item, "file.status.saved", "file.operation.overwriteSaved");
                item.PropertyChanged += OnFileItemPropertyChanged;
                Files.Add(item);
                addedItems.Add(item);
                StartThumbnailGeneration(item);

                // Refreshes at the first item and every AddFilesUiBatchSize items after that. With
                // a batch size of 50, that is at items 1, 50 and 100. Task.Yield lets the UI
                // render between batches instead of blocking during a large drop.
                if (addedItems.Count == 1 || addedItems.Count % AddFilesUiBatchSize == 0)
                {
                    RefreshFilesState();
                    ActionDescription = _localizationService.Format("status.addingImages", ("count", addedItems.Count));
                    await Task.Yield();
                }
            }
        }
        finally
        {
            _isAddingFileItems = false;
            RefreshFilesState();
        }

        ActionDescription = T("status.initializingImages");
        OnProcessingStateChanged();

        // Caps concurrent metadata reads at MetadataReadConcurrency. The using statement disposes
        // the gate when the method ends.
        using var metadataGate = new SemaphoreSlim(MetadataReadConcurrency);
        // Picks every busy item that is not ready, not only the ones just added. ToList takes a
        // snapshot before any task starts changing those flags.
        await Task.WhenAll(Files
            .Where(file => file.IsBusy && !file.IsReady)
            .ToList()
            .Select(file => InitializeImageFileAsync(file, metadataGate)));

        await ExecuteFilesAsync(addedItems);

        // Set last so the file-limit notice replaces any status written during processing.
        if (wasLimited)
        {
            ActionDescription = T("license.trial.fileLimit");
        }
    }

    private async Task<List<string>> PrepareUniqueImagePathsAsync(IEnumerable<string> paths, HashSet<string> existingPaths)
    {
        // A Progress created here posts its callbacks through the calling thread's synchronization
        // context, so ActionDescription is updated from there even though discovery runs in
        // Task.Run.
        var progress = new Progress<int>(count =>
            ActionDescription = _localizationService.Format("status.foundImages", ("count", count)));

        // Passing default as the cancellation token means discovery cannot be cancelled once
        // started.
        return await Task.Run(() => _imagePathDiscoveryService.FindUniqueImagePaths(
            paths,
            existingPaths,
            progress,
            default,
            CanAddPdfForCompression));
    }

    /// <summary>
    /// Marks the item as reading before waiting on the gate, so queued items show that status right
    /// away. On success IsBusy is left true for the processing step that follows. It is cleared
    /// only when reading fails.
    /// </summary>
    private async Task InitializeImageFileAsync(ImageFileItem item, SemaphoreSlim metadataGate)
    {
        SetFileText(item, "file.status.reading", "file.operation.readingMetadata");
        ActionDescription = _localizationService.Format("status.readingImage", ("name", item.Name));

        await metadataGate.WaitAsync();
        try
        {
            var metadata = await _imageOperationService.ReadMetadataAsync(item.LocalPath);
            item.Format = metadata.Format;
            item.IsAnimated = metadata.IsAnimated;
            item.Dimensions = metadata.Dimensions;
            item.OriginalBytes = metadata.FileSizeBytes;
            item.OriginalSize = metadata.FileSize;
            // Clears any earlier output fields so a re-read item shows no stale processed result.
            ClearProcessedMetadata(item);
            item.IsReady = true;
            item.HasError = false;
        }
        catch (Exception)
        {
            SetFileText(item, "file.status.failed", "file.operation.readFailed");
            item.IsReady = false;
            item.HasError = true;
        }
        finally
        {
            metadataGate.Release();
            if (item.HasError)
            {
                item.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// [RelayCommand] generates ClearFilesCommand for binding. The method refuses to run while
    /// files are processing.
    /// </summary>
    [RelayCommand]
    private void ClearFiles()
    {
        if (HasProcessingFiles)
        {
            return;
        }

        // Cancels thumbnail work and removes handlers before clearing, so items taken out of the
        // list stop raising events into this view model.
        foreach (var file in Files)
        {
            CancelAndDeleteThumbnail(file);
            file.PropertyChanged -= OnFileItemPropertyChanged;
        }

        Files.Clear();
        ActionDescription = T("status.idle");
        ProcessedFileCount = 0;
        Progress = 0;
        OnProcessingStateChanged();
    }

    /// <summary>
    /// Stores the keys and parameter on the item, then translates them, so a later language change
    /// can rebuild the text from the same keys.
    /// </summary>
    private void SetFileText(ImageFileItem item, string statusKey, string operationInfoKey, string parameterName = "", string parameterValue = "")
    {
        item.StatusKey = statusKey;
        item.OperationInfoKey = operationInfoKey;
        item.OperationInfoParameterName = parameterName;
        item.OperationInfoParameterValue = parameterValue;
        ApplyFileText(item);
    }

    /// <summary>
    /// Copies an output's details onto the item and scores each change. 1 means an expected or
    /// beneficial change, -1 an unexpected one, and 0 no change. For size, 500 KB down to 300 KB
    /// gives 1, and growing gives -1.
    /// </summary>
    private static void ApplyProcessedMetadata(
        ImageFileItem item,
        string outputPath,
        string outputFormat,
        string outputDimensions,
        long outputBytes,
        bool outputIsAnimated,
        bool formatChangeIsExpected,
        bool dimensionsChangeIsExpected)
    {
        item.ProcessedLocalPath = outputPath;
        item.ProcessedFormat = outputFormat.ToLowerInvariant();
        item.ProcessedDimensions = outputDimensions;
        item.ProcessedBytes = outputBytes;
        item.ProcessedSize = ImageOperationService.FormatFileSize(outputBytes);
        item.ProcessedIsAnimated = outputIsAnimated;
        // Formats are compared after normalization, so "jpg" to "jpeg" counts as no format change.
        item.FormatChangeDirection = GetChangeDirection(NormalizeFormat(item.Format) != NormalizeFormat(outputFormat), formatChangeIsExpected);
        // Dimension strings are compared exactly as text, with ordinal comparison.
        item.DimensionsChangeDirection = GetChangeDirection(
            !string.Equals(item.Dimensions, outputDimensions, StringComparison.Ordinal),
            dimensionsChangeIsExpected);
        item.SizeChangeDirection = outputBytes < item.OriginalBytes
            ? 1
            : outputBytes > item.OriginalBytes
                ? -1
                : 0;
    }

    /// <summary>
    /// Puts back the same "-" placeholders and zero values that a newly added item starts with.
    /// </summary>
    private static void ClearProcessedMetadata(ImageFileItem item)
    {
        item.ProcessedLocalPath = null;
        item.ProcessedFormat = "-";
        item.ProcessedDimensions = "-";
        item.ProcessedBytes = 0;
        item.ProcessedSize = "-";
        item.ProcessedIsAnimated = false;
        item.FormatChangeDirection = 0;
        item.DimensionsChangeDirection = 0;
        item.SizeChangeDirection = 0;
        item.ProcessedOperation = "-";
        item.ProcessedContentMapping = null;
        item.KeptOriginalResult = false;
    }

    /// <summary>
    /// Returns 0 when nothing changed. Otherwise it returns 1 if the change was expected and -1 if
    /// not. For example, a resize that alters dimensions is 1 when dimensionsChangeIsExpected is
    /// true.
    /// </summary>
    private static int GetChangeDirection(bool changed, bool changeIsExpected)
    {
        if (!changed)
        {
            return 0;
        }

        return changeIsExpected ? 1 : -1;
    }

    private static string NormalizeFormat(string format)
    {
        // For example, " .JPG" becomes "jpeg" and "TIF" becomes "tiff". Other names are only
        // trimmed and lowercased.
        var normalized = format.Trim().TrimStart('.').ToLowerInvariant();
        return normalized switch
        {
            "jpg" or "jpeg" => "jpeg",
            "tif" or "tiff" => "tiff",
            _ => normalized
        };
    }

    /// <summary>
    /// A blank status key leaves the current Status text unchanged. A blank operation key empties
    /// OperationInfo. When a parameter name is present, its value is substituted through Format.
    /// </summary>
    private void ApplyFileText(ImageFileItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.StatusKey))
        {
            item.Status = T(item.StatusKey);
        }

        if (string.IsNullOrWhiteSpace(item.OperationInfoKey))
        {
            item.OperationInfo = string.Empty;
            return;
        }

        item.OperationInfo = string.IsNullOrWhiteSpace(item.OperationInfoParameterName)
            ? T(item.OperationInfoKey)
            : _localizationService.Format(item.OperationInfoKey, (item.OperationInfoParameterName, item.OperationInfoParameterValue));
    }

    /// <summary>
    /// Rebuilds every item's text from its stored keys after the language changes.
    /// </summary>
    private void RelocalizeFileItems()
    {
        foreach (var item in Files)
        {
            ApplyFileText(item);
        }
    }
}
