using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Math = System.Math;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PicSmaller.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] double _watermarkOpacity;
    [ObservableProperty] double _watermarkSizePercent;
    [ObservableProperty] double _watermarkTileSpacing;
    [ObservableProperty]
    string _activeFunction = "Compress";
    /// <summary>
    /// Changing this flag re-queries ChooseFilesCommand's CanExecute, in addition to the
    /// processing-state refresh in its change handler.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ChooseFilesCommand))] bool _isAddingFiles;
    /// <summary>
    /// A run in progress affects both displayed text and which commands can execute. The toolkit
    /// re-queries CanExecute on the four listed commands whenever this flag flips, so buttons bound
    /// to them refresh without a manual notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveFunctionNeedsLicenseActivation), nameof(CanAddPdfForCompression), nameof(CanRunAction), nameof(CanReprocessSelectedFile))]
    [NotifyPropertyChangedFor(nameof(ReSelectButtonText))]
    [NotifyCanExecuteChangedFor(nameof(ChooseFilesCommand), nameof(DownloadSelectedFileCommand), nameof(DownloadAllFilesCommand), nameof(ClearSelectionCommand))]
    bool _isRunAction;
    [ObservableProperty] double _progress;
    /// <summary>
    /// Status starts as "Ready" until an operation reports otherwise.
    /// </summary>
    [ObservableProperty] string _status = "Ready";
    [ObservableProperty] int _smallerCount;
    [ObservableProperty] int _totalFiles;
    /// <summary>
    /// Whether the selection can be cleared depends on the processed count, so changes to the count
    /// raise that check.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClearSelection))]
    int _processedFileCount;
    [ObservableProperty] double _overallSavingsPercent;
    [ObservableProperty] long _totalBytesRemoved;
    [ObservableProperty] string _overallSavingsText;
    [ObservableProperty] string _compressionSettingsSummaryText;
    [ObservableProperty] string? _outputFolder;
    /// <summary>
    /// The chosen style sets the background removal mode text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BackgroundRemovalMode))] BackgroundRemovalStyleOption? _selectedBackgroundRemovalStyle;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BackgroundRemovalQualityMode))] BackgroundRemovalEdgeOption? _selectedBackgroundRemovalEdgeOption;
    [ObservableProperty] int _backgroundRemovalToleranceOption;
    /// <summary>
    /// The solid color string feeds the displayed background removal color.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BackgroundRemovalColor))] string? _backgroundRemovalSolidColor;
    [ObservableProperty] string _backgroundRemovalMode;
    [ObservableProperty] string _backgroundRemovalQualityMode;
    [ObservableProperty] string _backgroundRemovalColor;
    [ObservableProperty] ModelDownloadInfo? _watermarkRemovalDownload;
    /// <summary>
    /// The detection mode drives the quality mode and the cleanup strength text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalQualityMode), nameof(WatermarkRemovalCleanupStrength))] WatermarkRemovalDetectionModeOption? _selectedWatermarkRemovalDetectionMode;
    [ObservableProperty] WatermarkRemovalDeleteSizeModeOption? _selectedWatermarkRemovalDeleteSizeMode;
    [ObservableProperty] string _watermarkRemovalQualityMode;
    [ObservableProperty] string _watermarkRemovalCleanupStrength;
    /// <summary>
    /// Choosing a scale option raises the numeric UpscalingScale derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingScale))] UpscalingScaleOption? _selectedUpscalingScaleOption;
    [ObservableProperty] UpscalingMethodOption? _selectedUpscalingMethod;
    /// <summary>
    /// The chosen model determines the displayed upscaling quality mode.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingQualityMode))] UpscalingModelOption? _selectedUpscalingModel;
    [ObservableProperty] int _upscalingScale;
    [ObservableProperty] string _upscalingQualityMode;
    [ObservableProperty] bool _preserveAlphaChannel;
    [ObservableProperty] string? _upscalingAdvancedSummaryText;
    /// <summary>
    /// Each pixel-art option below raises its derived scalar or text, so the stored values follow
    /// the selected option objects.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtPixelSize))] PixelArtPixelSizeOption? _selectedPixelArtPixelSizeOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtColorCount))] PixelArtColorCountOption? _selectedPixelArtColorCountOption;
    [ObservableProperty] PixelArtColorModeOption? _selectedPixelArtColorMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtCustomColor))] string? _pixelArtSolidColor;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtDetail))] PixelArtDetailOption? _selectedPixelArtDetailOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtDithering))] PixelArtDitheringOption? _selectedPixelArtDitheringOption;
    /// <summary>
    /// The numeric dithering option raises the derived dithering strength.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtDitheringStrength))] int _pixelArtDitheringOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtOutline))] PixelArtOutlineOption? _selectedPixelArtOutlineOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtOutlineWidth))] PixelArtOutlineWidthOption? _selectedPixelArtOutlineWidthOption;
    [ObservableProperty] PixelArtPixelSizePresetOption? _selectedPixelArtPixelSizePreset;
    [ObservableProperty] PixelArtAlphaThresholdPresetOption? _selectedPixelArtAlphaThresholdPreset;
    [ObservableProperty] PixelArtPostCleanupOption? _selectedPixelArtPostCleanup;
    [ObservableProperty] PixelArtOutlineGuideOption? _selectedPixelArtOutlineGuide;
    [ObservableProperty] PixelArtProcessingScopeOption? _selectedPixelArtProcessingScope;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtOutputFormat))] PixelArtOutputFormatOption? _selectedPixelArtOutputFormatOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtOutputScale))] PixelArtOutputScaleOption? _selectedPixelArtOutputScaleOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtSampling))] PixelArtSamplingOption? _selectedPixelArtSampling;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtOutlineScope))] PixelArtOutlineScopeOption? _selectedPixelArtOutlineScope;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtPaletteMode))] PixelArtPaletteModeOption? _selectedPixelArtPaletteMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PixelArtPalettePreset))] PixelArtPalettePresetOption? _selectedPixelArtPalettePreset;
    [ObservableProperty] double _pixelArtPixelSize;
    [ObservableProperty] int _pixelArtColorCount;
    [ObservableProperty] bool _pixelArtUseCustomColor;
    [ObservableProperty] string _pixelArtCustomColor;
    [ObservableProperty] double _pixelArtDetail;
    [ObservableProperty] string _pixelArtDithering;
    [ObservableProperty] double _pixelArtDitheringStrength;
    [ObservableProperty] string _pixelArtOutline;
    [ObservableProperty] int _pixelArtOutlineWidth;
    [ObservableProperty] string _pixelArtOutputFormat;
    [ObservableProperty] string _pixelArtOutputScale;
    [ObservableProperty] string _pixelArtSampling;
    [ObservableProperty] string _pixelArtOutlineScope;
    [ObservableProperty] string _pixelArtPaletteMode;
    [ObservableProperty] string _pixelArtPalettePreset;
    [ObservableProperty] string _pixelArtPaletteName;
    [ObservableProperty] double _pixelArtAlphaThreshold;
    [ObservableProperty] string? _pixelArtAlphaThresholdText;
    [ObservableProperty] bool _pixelArtCleanupIsolatedPixels;
    [ObservableProperty] bool _pixelArtProcessAllFrames;
    [ObservableProperty] string? _pixelArtPaletteColorsText;
    [ObservableProperty] string? _backgroundRemovalAdvancedSummaryText;
    /// <summary>
    /// The cleanup strength text depends on both this option and the selected detection mode, so
    /// both raise it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalCleanupStrength))] int _watermarkRemovalCleanupOption;
    [ObservableProperty] int _watermarkRemovalMaskDilation;
    [ObservableProperty] string? _watermarkRemovalAdvancedSummaryText;
    [ObservableProperty] int _jpegQualityOption;
    [ObservableProperty] int _pngQualityOption;
    [ObservableProperty] int _gifQualityOption;
    [ObservableProperty] int _webpQualityOption;
    [ObservableProperty] int _convertJpgQualityOption;
    [ObservableProperty] int _convertPngQualityOption;
    [ObservableProperty] int _convertGifQualityOption;
    [ObservableProperty] int _convertWebpQualityOption;
    /// <summary>
    /// The target format drives the convert state and its warning title, message and visibility, so
    /// all four are raised whenever the format changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertState), nameof(ConvertFormatWarningTitle), nameof(ConvertFormatWarningMessage), nameof(HasConvertFormatWarning))]
    int _convertTargetFormatOption;
    /// <summary>
    /// Both compress toggles raise the same three properties, because HasAnyCompressTarget depends
    /// on both of them. Turning either one off can leave nothing to compress.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompressImages), nameof(CompressPdfs), nameof(HasAnyCompressTarget))] bool _compressImagesEnabled = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompressImages), nameof(CompressPdfs), nameof(HasAnyCompressTarget))] bool _compressPdfsEnabled = true;
    /// <summary>
    /// Every advanced compression option raises the shared summary text, so the summary always
    /// reflects the current combination of options.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _jpegProgressive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _jpegOptimize;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _jpegPreserveExif;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _pngOptimize;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _pngCompressLevelEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] int _pngCompressLevel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _gifOptimize;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] int _gifColorsOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] bool _webpLossless;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedCompressionSummaryText))] int _webpMethodOption;
    [ObservableProperty] bool _hasLoadedSettings;
    [ObservableProperty] bool _isSelectionModeActive;
    double _lastWatermarkOpacity;
    double _lastWatermarkSizePercent;
    double _lastWatermarkTileSpacing;
    bool _isInitializingSplitView;

    /// <summary>
    /// The selected file feeds most of the review, crop, watermark, pixel-art, split-preview and
    /// storage-capacity display properties, so all of them are raised here. Any new computed
    /// property that reads the selected file must be added to one of these lists, or the screen
    /// keeps showing values for the previously selected file.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProcessedFileCountText))]
    [NotifyPropertyChangedFor(nameof(HasSelectedFile), nameof(HasReviewableResult), nameof(SelectedFileName), nameof(SelectedFileSizeText), nameof(SelectedFileDimensionText), nameof(SelectedFileOriginalDimensionText), nameof(SelectedFileProcessedDimensionText), nameof(SelectedFileSavingsText), nameof(SelectedFileSavingsBrush), nameof(SelectedFileResultStatusText), nameof(SelectedFileResultMessageText), nameof(SelectedFileResultStatusBrush), nameof(SelectedFileResultStatusBackground), nameof(SelectedFileResultPath), nameof(HasCropEditor), nameof(CropAspectLabels), nameof(CropAspectLabelsText), nameof(SelectedCropAspectIndex), nameof(CropAspectLabel), nameof(WatermarkFileOptions), nameof(WatermarkModeIndex), nameof(WatermarkModeLabel))]
    [NotifyPropertyChangedFor(nameof(HasCropPreview), nameof(CropPreviewPath), nameof(HasCropOriginalPreview), nameof(CropOriginalPreviewPath), nameof(CropPreviewSourceSize), nameof(CropPreviewStatusText), nameof(HasPreviewPath), nameof(OriginalPreviewPath), nameof(ResultPreviewPath), nameof(IsWatermarkReady), nameof(WatermarkStatusText), nameof(WatermarkTilePreview), nameof(WatermarkSinglePreview), nameof(WatermarkSinglePosition), nameof(WatermarkTilePosition), nameof(WatermarkPreviewOriginalSize), nameof(WatermarkPreviewAspectRatioWidth), nameof(WatermarkPreviewAspectRatioHeight), nameof(WatermarkPreviewTileRowCount), nameof(WatermarkPreviewTileColumnCount), nameof(WatermarkPreviewTileImageWidth), nameof(WatermarkPreviewTileTextFontSize), nameof(WatermarkPreviewTileSpacing), nameof(RemoveBackgroundPreviewPath), nameof(RemoveWatermarkPreviewPath), nameof(IsPixelArtReviewMode), nameof(PixelArtEditorFrameGridColumns), nameof(PixelArtEditorFrameGridRows), nameof(IsCompressReviewMode), nameof(IsSplitPreviewActive), nameof(SplitPreviewMarkerOffset), nameof(StorageCapacityUsedPercent), nameof(IsQualityReviewMode), nameof(StorageCapacityRecommendedLabel), nameof(StorageCapacityBarWidth), nameof(PixelArtFileOptions), nameof(PixelArtSelectedFileLabel), nameof(CanOpenProcessedComparison))]
    UploadedFileItem? _selectedUploadedFile;
    /// <summary>
    /// Switching between the original and processed view changes which image size and aspect the
    /// crop and watermark previews measure against, so their geometry properties are raised
    /// together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCropPreview), nameof(CropPreviewPath), nameof(HasCropOriginalPreview), nameof(CropOriginalPreviewPath), nameof(CropPreviewSourceSize), nameof(CropPreviewStatusText), nameof(HasWatermarkRepositionableOverlay), nameof(WatermarkTileSpacingLabel), nameof(WatermarkSinglePosition), nameof(WatermarkTilePosition), nameof(WatermarkPreviewOriginalSize), nameof(WatermarkPreviewAspectRatioWidth), nameof(WatermarkPreviewAspectRatioHeight), nameof(WatermarkPreviewTileRowCount), nameof(WatermarkPreviewTileColumnCount), nameof(WatermarkPreviewTileImageWidth), nameof(WatermarkPreviewTileTextFontSize), nameof(WatermarkPreviewTileSpacing))]
    bool _previewOriginalSelected;
    /// <summary>
    /// Each pane flag raises IsMoreOptionsPaneOpen, which is derived from the pane flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoreOptionsPaneOpen))]
    bool _isLibraryPaneOpen = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoreOptionsPaneOpen))]
    bool _isSettingsPaneOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoreOptionsPaneOpen))]
    bool _isActivityPaneOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoreOptionsPaneOpen))]
    bool _isConversionPaneOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoreOptionsPaneOpen))]
    bool _isPixelArtPaneOpen;
    [ObservableProperty] bool _isBackgroundRemovalIdle = true;
    [ObservableProperty] bool _isBackgroundRemovalDownloading;
    [ObservableProperty] bool _isBackgroundRemovalReady;
    [ObservableProperty] bool _isBackgroundRemovalFailed;
    [ObservableProperty] double _backgroundRemovalDownloadProgress01;
    [ObservableProperty] string? _backgroundRemovalStatusMessage;
    /// <summary>
    /// UpscalingState is derived from four separate flags, so each flag raises it. While several
    /// flags are being switched in sequence, the state can briefly reflect a mixed combination.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingState))] bool _isUpscalingIdle = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingState))] bool _isUpscalingDownloading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingState))] bool _isUpscalingReady;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpscalingState))] bool _isUpscalingFailed;
    [ObservableProperty] double _upscalingDownloadProgress01;
    [ObservableProperty] string? _upscalingStatusMessage;
    /// <summary>
    /// Same pattern as upscaling: the watermark-removal state is computed from these four flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalState))] bool _isWatermarkRemovalIdle = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalState))] bool _isWatermarkRemovalDownloading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalState))] bool _isWatermarkRemovalReady;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WatermarkRemovalState))] bool _isWatermarkRemovalFailed;
    [ObservableProperty] double _watermarkRemovalDownloadProgress01;
    [ObservableProperty] string? _watermarkRemovalStatusMessage;
    [ObservableProperty] string? _watermarkCustomText;
    [ObservableProperty] string? _watermarkCustomFontFamily;
    [ObservableProperty] string? _watermarkCustomFontFilePath;
    [ObservableProperty] string? _watermarkCustomFontFileName;
    [ObservableProperty] WatermarkImageAsset? _watermarkCustomImage;
    [ObservableProperty] WatermarkWatermarkTypeOption? _watermarkTypeOption;
    [ObservableProperty] WatermarkFontWeightOption? _watermarkCustomFontWeightOption;
    [ObservableProperty] WatermarkPositionOption? _watermarkTilePosition;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWatermarkRepositionableOverlay), nameof(WatermarkSinglePosition), nameof(WatermarkTilePosition), nameof(WatermarkSinglePreview), nameof(WatermarkTilePreview), nameof(WatermarkPreviewAspectRatioWidth), nameof(WatermarkPreviewAspectRatioHeight), nameof(WatermarkPreviewTileRowCount), nameof(WatermarkPreviewTileColumnCount), nameof(WatermarkPreviewTileImageWidth), nameof(WatermarkPreviewTileTextFontSize), nameof(WatermarkPreviewTileSpacing))]
    WatermarkPositionOption? _watermarkSinglePosition;
    [ObservableProperty] WatermarkColorOption? _watermarkCustomColor;
    [ObservableProperty] int _watermarkFontSizeOption;
    [ObservableProperty] int _watermarkRotationOption;
    [ObservableProperty] int _watermarkMarginOption;
    [ObservableProperty] double _watermarkTextOpacityPercent;
    [ObservableProperty] double _watermarkImageOpacityPercent;
    [ObservableProperty] double _watermarkPaddingPercent;
    [ObservableProperty] double _watermarkSizePercentValue;
    [ObservableProperty] bool _watermarkPlacementCustom;
    [ObservableProperty] bool _watermarkPlacementTopLeft;
    [ObservableProperty] bool _watermarkPlacementTopRight;
    [ObservableProperty] bool _watermarkPlacementBottomLeft;
    [ObservableProperty] bool _watermarkPlacementBottomRight;
    [ObservableProperty] bool _watermarkPlacementCenter;
    [ObservableProperty] bool _watermarkPlacementRepeatingTile;
    /// <summary>
    /// Each operation keeps its own state object, created up front, so switching the active
    /// function does not discard another function's settings.
    /// </summary>
    ResizeOperationState _resizeState = new();
    CropOperationState _cropState = new();
    ConvertState _convertState = new();
    WatermarkState _watermarkState = new();
    RemoveWatermarkState _removeWatermarkState = new();
    RemoveBackgroundState _removeBackgroundState = new();
    UpscaleState _upscaleState = new();
    PixelArtState _pixelArtState = new();
    bool _originalSelected = true;
    /// <summary>
    /// An expression-bodied property, so each access builds a new array. This list has no "pdf"
    /// entry, which keeps image-only pickers from offering PDFs.
    /// </summary>
    private string[] _openImageFilters =>
    [
        "jpg", "jpeg", "png", "webp", "avif",
        "tif", "tiff", "heif", "heic", "heifs", "jxl"
    ];

    /// <summary>
    /// Identical to the image list, plus "pdf", for compression picks that accept PDFs.
    /// </summary>
    private string[] _openImageAndPdfFilters =>
    [
        "jpg", "jpeg", "png", "webp", "avif",
        "tif", "tiff", "heif", "heic", "heifs", "jxl", "pdf"
    ];

    private readonly List<UploadedFileItem> _items = new();
    /// <summary>
    /// Uses the shared StorageCapacityService instance, not one owned by this view model.
    /// </summary>
    private readonly StorageCapacityService _storageCapacityService = StorageCapacityService.Shared;
    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in letter case map to a single
    /// temp preview entry.
    /// </summary>
    private readonly Dictionary<string, string> _previewTempPaths = new(StringComparer.OrdinalIgnoreCase);

    private bool _isInitializingOptions;
    private bool _suppressAutoResult;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SplitPreviewMarkerOffset))]
    double _splitPreviewRatio = 1.0;
    [ObservableProperty] double _splitPreviewRenderedImageWidth;
    IImage? _splitPreviewOriginalImage;
    IImage? _splitPreviewProcessedImage;
    bool _splitPreviewImagesLoading;
    /// <summary>
    /// Bumping this counter is the only notification for the two split-preview image properties.
    /// The cached images themselves are plain fields, so replacing them without incrementing this
    /// counter leaves the view showing the old bitmaps.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SplitPreviewOriginalImage), nameof(SplitPreviewProcessedImage))]
    int _splitPreviewImagesVersion;
    /// <summary>
    /// The marker's width is fixed at 28, in the same units as the rendered image width.
    /// </summary>
    private const double SplitPreviewMarkerWidthValue = 28;
    private const int PixelArtSplitPreviewScale = 8;
    bool _pixelArtSplitPreviewImagesLoading;
    [ObservableProperty] int _cropProportionPercentChannel100;
    bool _isCropProportionSliderDragging;

    /// <summary>
    /// Raised with a path so that a view can open it. With no subscriber, nothing happens.
    /// </summary>
    public event EventHandler<string>? RequestOpenPath;

    /// <summary>
    /// Adding files and running an action both route to the same processing-state handler, so state
    /// derived from "busy" is updated from a single place whichever flag changes.
    /// </summary>
    partial void OnIsAddingFilesChanged(bool value)
    {
        OnProcessingStateChanged();
    }

    /// <summary>
    /// Every IsXActive flag, title, hint and size-comparison text is computed from the active
    /// function and has no stored field. Each one is raised by hand here, and a new function or
    /// dependent property must be added to this list. The warning refresh calls at the end follow,
    /// because each warning depends on which function is shown.
    /// </summary>
    partial void OnActiveFunctionChanged(string value)
    {
        OnPropertyChanged(nameof(IsCompressActive));
        OnPropertyChanged(nameof(IsResizeActive));
        OnPropertyChanged(nameof(IsCropActive));
        OnPropertyChanged(nameof(IsConvertActive));
        OnPropertyChanged(nameof(IsPixelArtActive));
        OnPropertyChanged(nameof(IsWatermarkActive));
        OnPropertyChanged(nameof(IsRemoveWatermarkActive));
        OnPropertyChanged(nameof(IsRemoveBackgroundActive));
        OnPropertyChanged(nameof(IsUpscaleActive));
        OnPropertyChanged(nameof(ActiveFunctionNeedsLicenseActivation));
        OnPropertyChanged(nameof(CanAddPdfForCompression));
        OnPropertyChanged(nameof(ActiveFunctionTitle));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(EmptyStateTitleText));
        OnPropertyChanged(nameof(UploadHintText));
        OnPropertyChanged(nameof(TotalSizeComparisonLabelText));
        OnPropertyChanged(nameof(OriginalTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeBrush));
        OnPropertyChanged(nameof(HasTotalSizeChange));
        OnPropertyChanged(nameof(TotalSizeChangeLabelText));
        OnPropertyChanged(nameof(TotalSizeChangeValueText));
        OnPropertyChanged(nameof(HasVisibleOptionsPanel));
        OnPropertyChanged(nameof(OptionsPanelWidth));
        OnOperationValidationChanged();
        OnConvertFormatWarningChanged();
        OnBackgroundRemovalWarningChanged();
        OnWatermarkRemovalWarningChanged();
        OnUpscalingWarningChanged();
        OnPixelArtWarningChanged();
    }

    /// <summary>
    /// Mirrors the adding-files handler, so either busy flag produces the same refresh.
    /// </summary>
    partial void OnIsRunActionChanged(bool value)
    {
        OnProcessingStateChanged();
    }

    /// <summary>
    /// ProgressText is formatted from Progress, so it is raised on every progress update.
    /// </summary>
    partial void OnProgressChanged(double value)
    {
        OnPropertyChanged(nameof(ProgressText));
    }

    /// <summary>
    /// The count text is also raised from the selected-file notifications. This handler covers
    /// changes to the count itself.
    /// </summary>
    partial void OnProcessedFileCountChanged(int value)
    {
        OnPropertyChanged(nameof(ProcessedFileCountText));
    }
}
