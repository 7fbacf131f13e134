/*
 * Holds the main window view model's shared state and builds the brushes its option buttons bind
 * to. The state includes service references, cancellation sources, guard flags and
 * [ObservableProperty] backing fields that CommunityToolkit.Mvvm turns into bindable properties.
 * Each brush factory compares one option value with the current selection (CropPosition,
 * WatermarkPosition, TargetFormat or a passed-in value) and returns the selected brush on a match,
 * otherwise an unselected or hover brush. The On...BrushesChanged methods raise PropertyChanged
 * for every brush property in one group, so bindings re-read them all and only the matching option
 * renders as selected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Target size bounds in kilobytes; 102400 is 100 × 1024, so the upper bound equals 100 MB.
    /// </summary>
    private const int MinimumTargetSizeKilobytes = 10;
    private const int MaximumTargetSizeKilobytes = 102400;
    private bool _isApplyingCompressionPreset;

    /// <summary>
    /// The selected background and foreground constants are shared by every factory below, so a
    /// selected option looks the same in every group.
    /// </summary>
    private const string OptionSelectedBackgroundColor = "#007A60";
    private const string OptionSelectedForegroundColor = "#FFFFFF";
    /// <summary>
    /// Used by every hover factory for an option that is not selected.
    /// </summary>
    private const string OptionHoverBackgroundColor = "#E8EEF6";
    /// <summary>
    /// Inclusive-looking bounds for dimension values, 1 to 100000; they are plain constants and
    /// enforce nothing by themselves.
    /// </summary>
    private const int MinimumDimension = 1;
    private const int MaximumDimension = 100000;
    /// <summary>
    /// The service fields are readonly, so the language allows assigning them only in a constructor
    /// or initializer, and they cannot be swapped afterwards.
    /// </summary>
    private readonly ImagePathDiscoveryService _imagePathDiscoveryService;
    private readonly ModelAssetService _modelAssetService;
    private readonly ImageCompressionService _imageCompressionService;
    private readonly ImageResizeService _imageResizeService;
    private readonly ImageConversionService _imageConversionService;
    private readonly ImageWatermarkService _imageWatermarkService;
    private readonly ImageWatermarkRemovalService _imageWatermarkRemovalService;
    private readonly ImageBackgroundRemovalService _imageBackgroundRemovalService;
    private readonly ImageUpscalingService _imageUpscalingService;
    private readonly ImagePixelArtService _imagePixelArtService;
    private readonly ImageThumbnailService _imageThumbnailService;
    private readonly LocalizationService _localizationService;
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly AppSettingsService _appSettingsService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Not readonly, unlike the services around it, so the settings object can be replaced as a
    /// whole.
    /// </summary>
    private AppSettings _appSettings;
    /// <summary>
    /// Two separate sources, so cancelling one never cancels the other; both are nullable and need
    /// a null check before Cancel or Dispose.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private CancellationTokenSource? _operationSettingsSaveCancellation;
    private bool _isBatchUpdatingFiles;
    private bool _isRestoringOperationSettings;

    /// <summary>
    /// The toolkit generates a public property (IsAddingFiles here) that raises PropertyChanged
    /// only when the value actually changes; writing the field directly skips that notification.
    /// </summary>
    [ObservableProperty]
    private bool _isAddingFiles;

    [ObservableProperty]
    private bool _isRunAction;

    [ObservableProperty]
    private string _actionDescription;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private int _processedFileCount;

    [ObservableProperty]
    private string _currentLanguage;

    [ObservableProperty]
    private bool _jpegExtremeMode;

    [ObservableProperty]
    private bool _pngExtremeMode;

    [ObservableProperty]
    private bool _webpLossless;

    [ObservableProperty]
    private bool _avifLossless;

    [ObservableProperty]
    private bool _pngLossless;

    [ObservableProperty]
    private bool _gifLossless;

    [ObservableProperty]
    private bool _compressionTargetSizeEnabled;

    [ObservableProperty]
    private bool _cropPadWhenSmaller;

    [ObservableProperty]
    private bool _convertWebpLossless;

    [ObservableProperty]
    private bool _convertAvifLossless;

    [ObservableProperty]
    private bool _convertReencodeSameFormat;

    [ObservableProperty]
    private string _watermarkImagePath;

    [ObservableProperty]
    private bool _pixelArtUseCustomColor;

    [ObservableProperty]
    private bool _pixelArtCleanupIsolatedPixels;

    [ObservableProperty]
    private bool _pixelArtProcessAllFrames;

    private const int AddFilesUiBatchSize = 100;
    private bool _isAddingFileItems;
    /// <summary>
    /// Nullable map keyed by ImageFileItem, so it holds at most one OperationInput per item.
    /// </summary>
    private Dictionary<ImageFileItem, OperationInput>? _activeOperationInputs;

    /// <summary>
    /// Ordinal, case-sensitive comparison, so "web" would not match. This property has no setter
    /// and raises no notification of its own, so bindings refresh only when PropertyChanged is
    /// raised for its name.
    /// </summary>
    public bool IsCompressionPresetWeb => CompressionPreset == "Web";

    public bool IsCompressionPresetSocial => CompressionPreset == "Social";

    /// <summary>
    /// Percent bounds; 400 allows scaling up to four times the original size, for example 250 px at
    /// 400 becomes 1000 px.
    /// </summary>
    private const int MinimumResizePercent = 1;
    private const int MaximumResizePercent = 400;

    /// <summary>
    /// String == is ordinal and case-sensitive. With CropPosition "Center", only the call with
    /// "Center" gets the selected fill and every other cell is transparent. Each call parses the
    /// color and allocates a new brush.
    /// </summary>
    private SolidColorBrush CreateCropPositionBackground(string cropPosition)
    {
        return CropPosition == cropPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// The selected text uses the shared foreground constant. Unselected text uses a fixed literal
    /// color that no constant names.
    /// </summary>
    private SolidColorBrush CreateCropPositionForeground(string cropPosition)
    {
        return CropPosition == cropPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedForegroundColor))
            : new SolidColorBrush(Color.Parse("#5B6673"));
    }

    /// <summary>
    /// When the option is already selected, its hover brush is the same as its selected background,
    /// so pointing at the chosen option does not change its look.
    /// </summary>
    private SolidColorBrush CreateCropPositionHoverBackground(string cropPosition)
    {
        return CropPosition == cropPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse(OptionHoverBackgroundColor));
    }

    /// <summary>
    /// Follows the crop position pattern, but compares against WatermarkPosition.
    /// </summary>
    private SolidColorBrush CreateWatermarkPositionBackground(string watermarkPosition)
    {
        return WatermarkPosition == watermarkPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Same selected and unselected foreground split as the crop position foreground.
    /// </summary>
    private SolidColorBrush CreateWatermarkPositionForeground(string watermarkPosition)
    {
        return WatermarkPosition == watermarkPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedForegroundColor))
            : new SolidColorBrush(Color.Parse("#5B6673"));
    }

    /// <summary>
    /// The selected watermark position keeps its selected fill on hover; the others show the shared
    /// hover color.
    /// </summary>
    private SolidColorBrush CreateWatermarkPositionHoverBackground(string watermarkPosition)
    {
        return WatermarkPosition == watermarkPosition
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse(OptionHoverBackgroundColor));
    }

    /// <summary>
    /// Unlike the position grids, an unselected format gets an opaque literal fill rather than
    /// transparent. The comparison is case-sensitive, so TargetFormat "PNG" does not match "png".
    /// </summary>
    private SolidColorBrush CreateConvertFormatBackground(string format)
    {
        return TargetFormat == format
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse("#F6F8FB"));
    }

    /// <summary>
    /// The unselected text color here is a different literal from the position grids' foreground.
    /// </summary>
    private SolidColorBrush CreateConvertFormatForeground(string format)
    {
        return TargetFormat == format
            ? new SolidColorBrush(Color.Parse(OptionSelectedForegroundColor))
            : new SolidColorBrush(Color.Parse("#334155"));
    }

    /// <summary>
    /// Same hover rule as the other groups: selected keeps its fill, and the others get the shared
    /// hover color.
    /// </summary>
    private SolidColorBrush CreateConvertFormatHoverBackground(string format)
    {
        return TargetFormat == format
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse(OptionHoverBackgroundColor));
    }

    /// <summary>
    /// Static and given the current value explicitly, so any option group can use it.
    /// OrdinalIgnoreCase makes "webp" match "WebP". Two nulls compare equal, and null against
    /// non-null does not.
    /// </summary>
    private static SolidColorBrush CreateCardOptionBackground(string currentValue, string optionValue)
    {
        return string.Equals(currentValue, optionValue, StringComparison.OrdinalIgnoreCase)
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse("#F6F8FB"));
    }

    /// <summary>
    /// Uses the same case-insensitive match as the card background, so a card's text and fill
    /// always agree on whether it is selected.
    /// </summary>
    private static SolidColorBrush CreateCardOptionForeground(string currentValue, string optionValue)
    {
        return string.Equals(currentValue, optionValue, StringComparison.OrdinalIgnoreCase)
            ? new SolidColorBrush(Color.Parse(OptionSelectedForegroundColor))
            : new SolidColorBrush(Color.Parse("#334155"));
    }

    /// <summary>
    /// A selected card keeps its selected fill under the pointer.
    /// </summary>
    private static SolidColorBrush CreateCardOptionHoverBackground(string currentValue, string optionValue)
    {
        return string.Equals(currentValue, optionValue, StringComparison.OrdinalIgnoreCase)
            ? new SolidColorBrush(Color.Parse(OptionSelectedBackgroundColor))
            : new SolidColorBrush(Color.Parse(OptionHoverBackgroundColor));
    }

    /// <summary>
    /// Integer overloads convert both values to strings and reuse the string version. Equal
    /// integers always give equal strings, so 80 and 80 match and 80 and 90 do not.
    /// </summary>
    private static SolidColorBrush CreateCardOptionBackground(int currentValue, int optionValue)
    {
        return CreateCardOptionBackground(currentValue.ToString(), optionValue.ToString());
    }

    /// <summary>
    /// Same numeric-to-string delegation as the integer background overload.
    /// </summary>
    private static SolidColorBrush CreateCardOptionForeground(int currentValue, int optionValue)
    {
        return CreateCardOptionForeground(currentValue.ToString(), optionValue.ToString());
    }

    /// <summary>
    /// Same numeric-to-string delegation as the other integer overloads.
    /// </summary>
    private static SolidColorBrush CreateCardOptionHoverBackground(int currentValue, int optionValue)
    {
        return CreateCardOptionHoverBackground(currentValue.ToString(), optionValue.ToString());
    }

    /// <summary>
    /// Raises notifications for all 27 crop brush properties (9 positions × background, foreground
    /// and hover). These properties are computed, so this must run after CropPosition changes, or
    /// the old selection stays highlighted. The order of the calls does not matter.
    /// </summary>
    private void OnCropPositionBrushesChanged()
    {
        OnPropertyChanged(nameof(TopLeftCropPositionBackground));
        OnPropertyChanged(nameof(TopCenterCropPositionBackground));
        OnPropertyChanged(nameof(TopRightCropPositionBackground));
        OnPropertyChanged(nameof(LeftCenterCropPositionBackground));
        OnPropertyChanged(nameof(CenterCropPositionBackground));
        OnPropertyChanged(nameof(RightCenterCropPositionBackground));
        OnPropertyChanged(nameof(BottomLeftCropPositionBackground));
        OnPropertyChanged(nameof(BottomCenterCropPositionBackground));
        OnPropertyChanged(nameof(BottomRightCropPositionBackground));

        OnPropertyChanged(nameof(TopLeftCropPositionForeground));
        OnPropertyChanged(nameof(TopCenterCropPositionForeground));
        OnPropertyChanged(nameof(TopRightCropPositionForeground));
        OnPropertyChanged(nameof(LeftCenterCropPositionForeground));
        OnPropertyChanged(nameof(CenterCropPositionForeground));
        OnPropertyChanged(nameof(RightCenterCropPositionForeground));
        OnPropertyChanged(nameof(BottomLeftCropPositionForeground));
        OnPropertyChanged(nameof(BottomCenterCropPositionForeground));
        OnPropertyChanged(nameof(BottomRightCropPositionForeground));

        OnPropertyChanged(nameof(TopLeftCropPositionHoverBackground));
        OnPropertyChanged(nameof(TopCenterCropPositionHoverBackground));
        OnPropertyChanged(nameof(TopRightCropPositionHoverBackground));
        OnPropertyChanged(nameof(LeftCenterCropPositionHoverBackground));
        OnPropertyChanged(nameof(CenterCropPositionHoverBackground));
        OnPropertyChanged(nameof(RightCenterCropPositionHoverBackground));
        OnPropertyChanged(nameof(BottomLeftCropPositionHoverBackground));
        OnPropertyChanged(nameof(BottomCenterCropPositionHoverBackground));
        OnPropertyChanged(nameof(BottomRightCropPositionHoverBackground));
    }

    /// <summary>
    /// Covers 5 watermark positions × 3 brush kinds, 15 notifications. The position set is smaller
    /// than the crop grid's 9.
    /// </summary>
    private void OnWatermarkPositionBrushesChanged()
    {
        OnPropertyChanged(nameof(TopLeftWatermarkPositionBackground));
        OnPropertyChanged(nameof(TopRightWatermarkPositionBackground));
        OnPropertyChanged(nameof(CenterWatermarkPositionBackground));
        OnPropertyChanged(nameof(BottomLeftWatermarkPositionBackground));
        OnPropertyChanged(nameof(BottomRightWatermarkPositionBackground));

        OnPropertyChanged(nameof(TopLeftWatermarkPositionForeground));
        OnPropertyChanged(nameof(TopRightWatermarkPositionForeground));
        OnPropertyChanged(nameof(CenterWatermarkPositionForeground));
        OnPropertyChanged(nameof(BottomLeftWatermarkPositionForeground));
        OnPropertyChanged(nameof(BottomRightWatermarkPositionForeground));

        OnPropertyChanged(nameof(TopLeftWatermarkPositionHoverBackground));
        OnPropertyChanged(nameof(TopRightWatermarkPositionHoverBackground));
        OnPropertyChanged(nameof(CenterWatermarkPositionHoverBackground));
        OnPropertyChanged(nameof(BottomLeftWatermarkPositionHoverBackground));
        OnPropertyChanged(nameof(BottomRightWatermarkPositionHoverBackground));
    }

    /// <summary>
    /// Covers 16 format buttons × 3 brush kinds, 48 notifications. Jpeg and Jpg, Tiff and Tif, Heic
    /// and Heif, and Jp2 and J2k each have their own properties, so each gets its own notification.
    /// </summary>
    private void OnConvertFormatBrushesChanged()
    {
        OnPropertyChanged(nameof(JpegConvertFormatBackground));
        OnPropertyChanged(nameof(JpgConvertFormatBackground));
        OnPropertyChanged(nameof(PngConvertFormatBackground));
        OnPropertyChanged(nameof(GifConvertFormatBackground));
        OnPropertyChanged(nameof(WebpConvertFormatBackground));
        OnPropertyChanged(nameof(AvifConvertFormatBackground));
        OnPropertyChanged(nameof(HeicConvertFormatBackground));
        OnPropertyChanged(nameof(HeifConvertFormatBackground));
        OnPropertyChanged(nameof(TiffConvertFormatBackground));
        OnPropertyChanged(nameof(TifConvertFormatBackground));
        OnPropertyChanged(nameof(BmpConvertFormatBackground));
        OnPropertyChanged(nameof(SvgConvertFormatBackground));
        OnPropertyChanged(nameof(Jp2ConvertFormatBackground));
        OnPropertyChanged(nameof(J2kConvertFormatBackground));
        OnPropertyChanged(nameof(JxlConvertFormatBackground));
        OnPropertyChanged(nameof(PdfConvertFormatBackground));

        OnPropertyChanged(nameof(JpegConvertFormatForeground));
        OnPropertyChanged(nameof(JpgConvertFormatForeground));
        OnPropertyChanged(nameof(PngConvertFormatForeground));
        OnPropertyChanged(nameof(GifConvertFormatForeground));
        OnPropertyChanged(nameof(WebpConvertFormatForeground));
        OnPropertyChanged(nameof(AvifConvertFormatForeground));
        OnPropertyChanged(nameof(HeicConvertFormatForeground));
        OnPropertyChanged(nameof(HeifConvertFormatForeground));
        OnPropertyChanged(nameof(TiffConvertFormatForeground));
        OnPropertyChanged(nameof(TifConvertFormatForeground));
        OnPropertyChanged(nameof(BmpConvertFormatForeground));
        OnPropertyChanged(nameof(SvgConvertFormatForeground));
        OnPropertyChanged(nameof(Jp2ConvertFormatForeground));
        OnPropertyChanged(nameof(J2kConvertFormatForeground));
        OnPropertyChanged(nameof(JxlConvertFormatForeground));
        OnPropertyChanged(nameof(PdfConvertFormatForeground));

        OnPropertyChanged(nameof(JpegConvertFormatHoverBackground));
        OnPropertyChanged(nameof(JpgConvertFormatHoverBackground));
        OnPropertyChanged(nameof(PngConvertFormatHoverBackground));
        OnPropertyChanged(nameof(GifConvertFormatHoverBackground));
        OnPropertyChanged(nameof(WebpConvertFormatHoverBackground));
        OnPropertyChanged(nameof(AvifConvertFormatHoverBackground));
        OnPropertyChanged(nameof(HeicConvertFormatHoverBackground));
        OnPropertyChanged(nameof(HeifConvertFormatHoverBackground));
        OnPropertyChanged(nameof(TiffConvertFormatHoverBackground));
        OnPropertyChanged(nameof(TifConvertFormatHoverBackground));
        OnPropertyChanged(nameof(BmpConvertFormatHoverBackground));
        OnPropertyChanged(nameof(SvgConvertFormatHoverBackground));
        OnPropertyChanged(nameof(Jp2ConvertFormatHoverBackground));
        OnPropertyChanged(nameof(J2kConvertFormatHoverBackground));
        OnPropertyChanged(nameof(JxlConvertFormatHoverBackground));
        OnPropertyChanged(nameof(PdfConvertFormatHoverBackground));
    }

    /// <summary>
    /// Covers 7 resize methods × 3 brush kinds, 21 notifications. SetPercent's three properties are
    /// raised together at the end rather than inside the per-kind blocks.
    /// </summary>
    private void OnResizeMethodBrushesChanged()
    {
        OnPropertyChanged(nameof(FitWidthResizeMethodBackground));
        OnPropertyChanged(nameof(FitHeightResizeMethodBackground));
        OnPropertyChanged(nameof(SetShortResizeMethodBackground));
        OnPropertyChanged(nameof(SetLongResizeMethodBackground));
        OnPropertyChanged(nameof(SetRatioResizeMethodBackground));
        OnPropertyChanged(nameof(SetSizeResizeMethodBackground));

        OnPropertyChanged(nameof(FitWidthResizeMethodForeground));
        OnPropertyChanged(nameof(FitHeightResizeMethodForeground));
        OnPropertyChanged(nameof(SetShortResizeMethodForeground));
        OnPropertyChanged(nameof(SetLongResizeMethodForeground));
        OnPropertyChanged(nameof(SetRatioResizeMethodForeground));
        OnPropertyChanged(nameof(SetSizeResizeMethodForeground));

        OnPropertyChanged(nameof(FitWidthResizeMethodHoverBackground));
        OnPropertyChanged(nameof(FitHeightResizeMethodHoverBackground));
        OnPropertyChanged(nameof(SetShortResizeMethodHoverBackground));
        OnPropertyChanged(nameof(SetLongResizeMethodHoverBackground));
        OnPropertyChanged(nameof(SetRatioResizeMethodHoverBackground));
        OnPropertyChanged(nameof(SetSizeResizeMethodHoverBackground));

        OnPropertyChanged(nameof(SetPercentResizeMethodBackground));
        OnPropertyChanged(nameof(SetPercentResizeMethodForeground));
        OnPropertyChanged(nameof(SetPercentResizeMethodHoverBackground));
    }

    /// <summary>
    /// Covers 3 compression options × 3 brush kinds, 9 notifications.
    /// </summary>
    private void OnTiffCompressionBrushesChanged()
    {
        OnPropertyChanged(nameof(DeflateTiffCompressionBackground));
        OnPropertyChanged(nameof(LzwTiffCompressionBackground));
        OnPropertyChanged(nameof(JpegTiffCompressionBackground));

        OnPropertyChanged(nameof(DeflateTiffCompressionForeground));
        OnPropertyChanged(nameof(LzwTiffCompressionForeground));
        OnPropertyChanged(nameof(JpegTiffCompressionForeground));

        OnPropertyChanged(nameof(DeflateTiffCompressionHoverBackground));
        OnPropertyChanged(nameof(LzwTiffCompressionHoverBackground));
        OnPropertyChanged(nameof(JpegTiffCompressionHoverBackground));
    }

    /// <summary>
    /// A separate group from the one above with its own property names, so refreshing one set
    /// raises nothing for the other.
    /// </summary>
    private void OnConvertTiffCompressionBrushesChanged()
    {
        OnPropertyChanged(nameof(DeflateConvertTiffCompressionBackground));
        OnPropertyChanged(nameof(LzwConvertTiffCompressionBackground));
        OnPropertyChanged(nameof(JpegConvertTiffCompressionBackground));

        OnPropertyChanged(nameof(DeflateConvertTiffCompressionForeground));
        OnPropertyChanged(nameof(LzwConvertTiffCompressionForeground));
        OnPropertyChanged(nameof(JpegConvertTiffCompressionForeground));

        OnPropertyChanged(nameof(DeflateConvertTiffCompressionHoverBackground));
        OnPropertyChanged(nameof(LzwConvertTiffCompressionHoverBackground));
        OnPropertyChanged(nameof(JpegConvertTiffCompressionHoverBackground));
    }
}
