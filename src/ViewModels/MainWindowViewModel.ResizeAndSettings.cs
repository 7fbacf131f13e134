/*
 * Part of the main window view model that covers three jobs: re-announcing localized text after a
 * language change, turning the resize panel's string options into validated resize options, and
 * applying and persisting application settings. Resize values are kept as strings and option keys.
 * TryCreateResizeOptions parses only the fields the chosen method needs, and both the output-size
 * preview and the processing path depend on it. Settings changes go through TryApplySettings,
 * which validates, saves and then moves the temporary workspace. Edits to the operation options
 * are saved on a 400 ms debounce, and that pending save shares one cancellation source with apply
 * and flush.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PicSmaller.Models;
using PicSmaller.Services;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Tells bindings to re-read every localized property after the language changes. Any localized
    /// property left out of the array keeps its old text until something else raises its change.
    /// </summary>
    private void OnLocalizedTextChanged()
    {
        // The array also holds non-text members such as HasFailedFiles, ProcessedTotalSizeBrush
        // and LanguageOptions, so that anything built from localized strings is re-read too.
        string[] propertyNames =
        {
            nameof(AppTitle),
            nameof(AppSubtitle),
            nameof(SettingsText),
            nameof(LicenseStatusText),
            nameof(LicenseStatusToolTipText),
            nameof(LicenseStatusAutomationName),
            nameof(LicenseRestrictedTitleText),
            nameof(MinimizeWindowText),
            nameof(MaximizeWindowText),
            nameof(RestoreWindowText),
            nameof(CloseWindowText),
            nameof(EnterFullScreenWindowText),
            nameof(ExitFullScreenWindowText),
            nameof(SettingsLanguageText),
            nameof(LanguageOptions),
            nameof(SettingsTemporaryFolderText),
            nameof(ChooseTemporaryFolderText),
            nameof(OpenTemporaryFolderText),
            nameof(SelectTemporaryFolderTitleText),
            nameof(TemporaryFolderInvalidText),
            nameof(SaveLastOperationSettingsText),
            nameof(ContinuousProcessingText),
            nameof(ContinuousProcessingDescriptionText),
            nameof(SaveSettingsText),
            nameof(CloseSettingsText),
            nameof(MenuCompressText),
            nameof(MenuResizeText),
            nameof(MenuCropText),
            nameof(MenuConvertText),
            nameof(MenuPixelArtText),
            nameof(MenuWatermarkText),
            nameof(MenuRemoveWatermarkText),
            nameof(MenuRemoveBackgroundText),
            nameof(MenuUpscaleText),
            nameof(UploadSelectFilesText),
            nameof(EmptyStateTitleText),
            nameof(UploadHintText),
            nameof(LoadDemoText),
            nameof(AddImagesText),
            nameof(AddFoldersText),
            nameof(ClearText),
            nameof(ResetOptionsText),
            nameof(PreviewText),
            nameof(PreviewWindowTitleText),
            nameof(PreviewOriginalText),
            nameof(PreviewProcessedText),
            nameof(PreviewLoadingText),
            nameof(PreviewLoadFailedText),
            nameof(PreviewDimensionsFormatText),
            nameof(PreviewSizeFormatText),
            nameof(PreviewZoomFormatText),
            nameof(PreviewFitText),
            nameof(PreviewZoomInText),
            nameof(PreviewZoomOutText),
            nameof(OverwriteSaveText),
            nameof(SaveAsText),
            nameof(BatchOverwriteSaveText),
            nameof(SaveAllAsText),
            nameof(RemoveFromListText),
            nameof(LocateFileText),
            nameof(OverwriteSaveWarningTitleText),
            nameof(OverwriteSaveWarningMessageText),
            nameof(OverwriteSaveConfirmText),
            nameof(SaveAllConflictTitleText),
            nameof(SaveAllConflictMessageText),
            nameof(SaveAllConflictConfirmText),
            nameof(CancelText),
            nameof(SelectOutputFolderTitleText),
            nameof(SaveAsDialogTitleText),
            nameof(SaveAsImageFileTypeText),
            nameof(ModelDownloadNowText),
            nameof(ModelDownloadRetryText),
            nameof(ModelDownloadConfirmText),
            nameof(ActiveFunctionTitle),
            nameof(ActionButtonText),
            nameof(CancelProcessingText),
            nameof(FileCountText),
            nameof(ProgressText),
            nameof(ProcessedFileCountText),
            nameof(TotalProcessedSummaryLabelText),
            nameof(TotalFileCountText),
            nameof(ReadySummaryText),
            nameof(FailedSummaryText),
            nameof(HasFailedFiles),
            nameof(PendingSummaryText),
            nameof(TotalSizeComparisonLabelText),
            nameof(OriginalTotalSizeText),
            nameof(ProcessedTotalSizeText),
            nameof(ProcessedTotalSizeBrush),
            nameof(HasTotalSizeChange),
            nameof(TotalSizeChangeLabelText),
            nameof(TotalSizeChangeValueText),
            nameof(JpegTitle),
            nameof(PngTitle),
            nameof(GifTitle),
            nameof(WebpTitle),
            nameof(AvifTitle),
            nameof(HeifTitle),
            nameof(JxlTitle),
            nameof(TiffTitle),
            nameof(PdfTitle),
            nameof(QualityText),
            nameof(JpegExtremeModeText),
            nameof(JpegExtremeModeHintText),
            nameof(PngColorsText),
            nameof(PngSpeedText),
            nameof(PngExtremeModeText),
            nameof(PngExtremeModeHintText),
            nameof(GifColorsText),
            nameof(GifLossyText),
            nameof(GifOptimizeLevelText),
            nameof(EffortText),
            nameof(LosslessText),
            nameof(CompressionText),
            nameof(TiffCompressionDeflateText),
            nameof(TiffCompressionLzwText),
            nameof(TiffCompressionJpegText),
            nameof(TiffQualityText),
            nameof(PdfImageQualityText),
            nameof(PdfCompressionHintText),
            nameof(CompressionPresetText),
            nameof(CompressionPresetWebText),
            nameof(CompressionPresetSocialText),
            nameof(CompressionPresetEmailText),
            nameof(CompressionPresetArchiveText),
            nameof(CompressionPresetCustomText),
            nameof(CompressionPresetHintText),
            nameof(CompressionOutputText),
            nameof(CompressionMetadataText),
            nameof(CompressionMetadataAllText),
            nameof(CompressionMetadataColorProfileText),
            nameof(CompressionMetadataNoneText),
            nameof(CompressionMetadataHintText),
            nameof(CompressionTargetSizeText),
            nameof(CompressionTargetSizeHintText),
            nameof(CompressionTargetSizeUnitText),
            nameof(CompressionTargetSizeErrorText),
            nameof(JpegChromaText),
            nameof(JpegChromaAutoText),
            nameof(JpegChromaFullText),
            nameof(JpegChromaHintText),
            nameof(PngLosslessText),
            nameof(PngLosslessHintText),
            nameof(GifLosslessText),
            nameof(GifLosslessHintText),
            nameof(ResizeMethodText),
            nameof(ResizeFitWidthText),
            nameof(ResizeFitHeightText),
            nameof(ResizeSetShortText),
            nameof(ResizeSetLongText),
            nameof(ResizeSetRatioText),
            nameof(ResizeSetSizeText),
            nameof(ResizeGeometryHintText),
            nameof(ResizeSettingsText),
            nameof(ResizeSetPercentText),
            nameof(ResizePercentText),
            nameof(ResizePercentUnitText),
            nameof(ResizePercentHintText),
            nameof(ResizePercentErrorText),
            nameof(ResizeFitText),
            nameof(ResizeFitStretchText),
            nameof(ResizeFitCoverText),
            nameof(ResizeFitContainText),
            nameof(ResizeFitHintText),
            nameof(ResizeRatioFitText),
            nameof(ResizeRatioFitCropText),
            nameof(ResizeRatioFitStretchText),
            nameof(ResizeRatioFitHintText),
            nameof(ResizePadColorText),
            nameof(ResizeResamplingText),
            nameof(ResizeResamplingAutoText),
            nameof(ResizeResamplingSmoothText),
            nameof(ResizeResamplingSharpText),
            nameof(ResizeResamplingHintText),
            nameof(ResizeOutputText),
            nameof(ResizeQualityText),
            nameof(ResizeQualityHintText),
            nameof(ResizeMetadataText),
            nameof(ResizeOutputSizeText),
            nameof(WidthText),
            nameof(HeightText),
            nameof(ShortSideText),
            nameof(LongSideText),
            nameof(ResizeOnlyShrinkText),
            nameof(CropPositionText),
            nameof(CropModeText),
            nameof(CropModeSizeText),
            nameof(CropModeRatioText),
            nameof(CropRatioText),
            nameof(CropRatioCustomText),
            nameof(RatioWidthText),
            nameof(RatioHeightText),
            nameof(CropPositionTopLeftText),
            nameof(CropPositionTopCenterText),
            nameof(CropPositionTopRightText),
            nameof(CropPositionLeftCenterText),
            nameof(CropPositionCenterText),
            nameof(CropPositionRightCenterText),
            nameof(CropPositionBottomLeftText),
            nameof(CropPositionBottomCenterText),
            nameof(CropPositionBottomRightText),
            nameof(CropSizeText),
            nameof(CropSizeHintText),
            nameof(CropPositionAutoText),
            nameof(CropPositionHintText),
            nameof(CropPadWhenSmallerText),
            nameof(CropPadWhenSmallerHintText),
            nameof(CropPadColorText),
            nameof(CropOutputText),
            nameof(CropQualityText),
            nameof(CropQualityHintText),
            nameof(CropMetadataText),
            nameof(CropOutputSizeText),
            nameof(DimensionInputErrorText),
            nameof(TargetFormatText),
            nameof(ConvertQualityText),
            nameof(ConvertPngCompressionLevelText),
            nameof(ConvertGifColorsText),
            nameof(ConvertGifDitherText),
            nameof(ConvertEffortText),
            nameof(ConvertLosslessText),
            nameof(ConvertTiffCompressionText),
            nameof(ConvertQualityHintText),
            nameof(ConvertOutputText),
            nameof(ConvertMetadataText),
            nameof(ConvertMetadataAllText),
            nameof(ConvertMetadataColorProfileText),
            nameof(ConvertMetadataNoneText),
            nameof(ConvertMetadataHintText),
            nameof(ConvertBackgroundColorText),
            nameof(ConvertReencodeSameFormatText),
            nameof(ConvertReencodeSameFormatHintText),
            nameof(HasConvertFormatWarning),
            nameof(ConvertFormatWarningText),
            nameof(WatermarkTypeText),
            nameof(WatermarkTypeTextText),
            nameof(WatermarkTypeImageText),
            nameof(WatermarkContentText),
            nameof(WatermarkTextText),
            nameof(WatermarkFontText),
            nameof(WatermarkColorText),
            nameof(WatermarkImageText),
            nameof(ChooseWatermarkImageText),
            nameof(WatermarkLayoutText),
            nameof(WatermarkSingleText),
            nameof(WatermarkTileText),
            nameof(WatermarkPositionText),
            nameof(WatermarkTopLeftText),
            nameof(WatermarkTopRightText),
            nameof(WatermarkCenterText),
            nameof(WatermarkBottomLeftText),
            nameof(WatermarkBottomRightText),
            nameof(WatermarkOpacityText),
            nameof(WatermarkSizeText),
            nameof(WatermarkTileSpacingText),
            nameof(WatermarkSizeHintText),
            nameof(BackgroundRemovalOutputText),
            nameof(BackgroundRemovalTransparentText),
            nameof(BackgroundRemovalSolidText),
            nameof(BackgroundRemovalQualityText),
            nameof(BackgroundRemovalStandardText),
            nameof(BackgroundRemovalHighText),
            nameof(BackgroundRemovalQualityHintText),
            nameof(BackgroundRemovalColorText),
            nameof(BackgroundRemovalHintText),
            nameof(BackgroundRemovalAnimationWarningText),
            nameof(WatermarkRemovalQualityText),
            nameof(WatermarkRemovalStandardText),
            nameof(WatermarkRemovalDetailedText),
            nameof(WatermarkRemovalQualityHintText),
            nameof(WatermarkRemovalCleanupText),
            nameof(WatermarkRemovalConservativeText),
            nameof(WatermarkRemovalBalancedText),
            nameof(WatermarkRemovalStrongText),
            nameof(WatermarkRemovalCleanupHintText),
            nameof(WatermarkRemovalHintText),
            nameof(WatermarkRemovalAnimationWarningText),
            nameof(UpscalingScaleText),
            nameof(Upscaling2XText),
            nameof(Upscaling4XText),
            nameof(UpscalingScaleHintText),
            nameof(UpscalingQualityText),
            nameof(UpscalingStandardText),
            nameof(UpscalingDetailedText),
            nameof(UpscalingQualityHintText),
            nameof(UpscalingHintText),
            nameof(UpscalingAnimationWarningText),
            nameof(PixelArtBasicText),
            nameof(PixelArtPixelSizeText),
            nameof(PixelArtColorCountText),
            nameof(PixelArtDetailText),
            nameof(PixelArtSmoothText),
            nameof(PixelArtSharpText),
            nameof(PixelArtAdvancedText),
            nameof(PixelArtDitheringText),
            nameof(PixelArtDitheringHintText),
            nameof(PixelArtDitheringStrengthText),
            nameof(PixelArtDitheringStrengthHintText),
            nameof(PixelArtDitheringFloydSteinbergText),
            nameof(PixelArtDitheringAtkinsonText),
            nameof(PixelArtDitheringBayerText),
            nameof(PixelArtOutlineText),
            nameof(PixelArtOutlineHintText),
            nameof(PixelArtOutlineWidthText),
            nameof(PixelArtOutlineWidthHintText),
            nameof(PixelArtOutputFormatText),
            nameof(PixelArtOutputFormatHintText),
            nameof(PixelArtAnimationWarningText),
            nameof(PixelArtUseCustomColorText),
            nameof(PixelArtCustomColorText),
            nameof(PixelArtNoneText),
            nameof(PixelArtOutlineBlackText),
            nameof(PixelArtOutlineDarkText),
            nameof(PixelArtOutlineColoredText),
            nameof(PixelArtOutputScaleText),
            nameof(PixelArtOutputScaleOriginalText),
            nameof(PixelArtOutputScaleGridText),
            nameof(PixelArtOutputScaleHintText),
            nameof(PixelArtSamplingText),
            nameof(PixelArtSamplingAverageText),
            nameof(PixelArtSamplingDominantText),
            nameof(PixelArtSamplingHintText),
            nameof(PixelArtOutlineScopeText),
            nameof(PixelArtOutlineScopeSubjectText),
            nameof(PixelArtOutlineScopeShapesText),
            nameof(PixelArtOutlineScopeBothText),
            nameof(PixelArtOutlineScopeHintText),
            nameof(PixelArtPaletteText),
            nameof(PixelArtPaletteAutoText),
            nameof(PixelArtPaletteThemeText),
            nameof(PixelArtPalettePresetText),
            nameof(PixelArtPaletteCustomText),
            nameof(PixelArtPaletteHintText),
            nameof(PixelArtPaletteImportText),
            nameof(PixelArtPaletteExportText),
            nameof(PixelArtPaletteFileTypeText),
            nameof(PixelArtPaletteSummaryText),
            nameof(PixelArtImportedPaletteSummaryText),
            nameof(PixelArtOutputSizeText),
            nameof(PixelArtDitheringBayerCoarseText),
            nameof(PixelArtDitheringBayerFineText),
            nameof(PixelArtDitheringBlueNoiseText),
            nameof(PixelArtCleanupText),
            nameof(PixelArtCleanupHintText),
            nameof(PixelArtAlphaThresholdText),
            nameof(PixelArtAlphaThresholdHintText),
            nameof(PixelArtProcessAllFramesText),
            nameof(PixelArtProcessAllFramesHintText)
        };

        // Runs before the notifications, so a binding that reads palette preset names during the
        // loop already gets the names in the new language.
        RefreshPixelArtPalettePresetNames();
        // Raises one PropertyChanged per name, in array order. Each raise makes the bound controls
        // re-query the getter.
        foreach (var propertyName in propertyNames)
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// The visibility flags compare the option keys exactly and are case-sensitive, so a key such
    /// as "setpercent" would hide every panel below.
    /// </summary>
    public bool IsResizePercentVisible => ResizeMethod == "SetPercent";

    public bool IsResizeFitVisible => ResizeMethod == "SetSize";

    public bool IsResizeRatioFitVisible => ResizeMethod == "SetRatio";

    /// <summary>
    /// The pad colour only matters when Contain letterboxes the image, and that fit exists only
    /// under SetSize. Both conditions must hold.
    /// </summary>
    public bool IsResizePadColorVisible =>
        ResizeMethod == "SetSize" && ResizeFit == "Contain";

    /// <summary>
    /// Each IsResize… flag backs a toggle button's checked state. Exactly one flag per group is
    /// true only while the key holds one of the values the Set… commands produce.
    /// </summary>
    public bool IsResizeFitStretch => ResizeFit == "Stretch";

    public bool IsResizeFitCover => ResizeFit == "Cover";

    public bool IsResizeFitContain => ResizeFit == "Contain";

    public bool IsResizeRatioFitCrop => ResizeRatioFit == "Crop";

    public bool IsResizeRatioFitStretch => ResizeRatioFit == "Stretch";

    public bool IsResizeResamplingAuto => ResizeResampling == "Auto";

    public bool IsResizeResamplingSmooth => ResizeResampling == "Smooth";

    public bool IsResizeResamplingSharp => ResizeResampling == "Sharp";

    /// <summary>
    /// The metadata keys match those written by SetResizeMetadata, which turns any unknown key into
    /// "ColorProfile".
    /// </summary>
    public bool IsResizeMetadataAll => ResizeMetadata == "All";

    public bool IsResizeMetadataColorProfile => ResizeMetadata == "ColorProfile";

    public bool IsResizeMetadataNone => ResizeMetadata == "None";

    /// <summary>
    /// Uses the same parse and inclusive range as TryParsePercent, so the error text shows exactly
    /// when TryCreateResizeOptions would reject the percent. Non-numeric text such as "" or "50%"
    /// fails int.TryParse and counts as invalid.
    /// </summary>
    public bool IsResizePercentValid =>
        int.TryParse(ResizePercent, out var percent) &&
        percent is >= MinimumResizePercent and <= MaximumResizePercent;

    /// <summary>
    /// Fills the min and max placeholders of the localized template from the same constants used in
    /// the range check, so the message cannot drift from the rule.
    /// </summary>
    public string ResizePercentErrorText =>
        _localizationService.Format(
            "resize.percent.range",
            ("min", MinimumResizePercent),
            ("max", MaximumResizePercent));

    /// <summary>
    /// Bridges the colour picker, which works with Color, and the persisted ResizePadColor string.
    /// </summary>
    public Color ResizePadColorValue
    {
        // Text that Color.TryParse rejects, including an empty string, makes the picker show
        // white. ResizePadColor itself is left untouched.
        get => Color.TryParse(ResizePadColor, out var value) ? value : Colors.White;
        // Writes #RRGGBB with uppercase hex and drops alpha. For example, a picked colour of
        // A=128, R=255, G=0, B=16 is stored as "#FF0010", so a semi-transparent pick comes back
        // opaque.
        set => ResizePadColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    /// <summary>
    /// Previews the output size for the first usable file in the list. It is recomputed whenever a
    /// change is raised for it, so it follows the current options.
    /// </summary>
    public string ResizeOutputSizeText
    {
        get
        {
            // Picks the first file in list order that is ready, has no error and reports
            // dimensions. Later files are not shown even if their sizes differ.
            var file = Files.FirstOrDefault(item =>
                item.IsReady && !item.HasError && !string.IsNullOrEmpty(item.Dimensions));
            // Three failures lead to the "unknown" text: no such file, unparseable dimensions, or
            // invalid resize input such as an empty width.
            if (file is null ||
                !TryParseDimensions(file.Dimensions, out var width, out var height) ||
                !TryCreateResizeOptions(out var options))
            {
                return T("resize.outputSize.unknown");
            }

            try
            {
                // The service computes the size from the source dimensions and options. For
                // example, a 4000×3000 source under SetLong 800 would be expected to give 800×600.
                var (outputWidth, outputHeight) =
                    ImageResizeService.PreviewOutputSize(width, height, options);
                return _localizationService.Format(
                    "resize.outputSize",
                    ("size", $"{outputWidth} × {outputHeight}"));
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the size calculation is shown as "too large"
                // rather than "unknown".
                return T("resize.outputSize.tooLarge");
            }
            catch (Exception exception) when (
                exception is ArgumentException or OverflowException)
            {
                // Only argument and overflow errors are turned into "unknown" here. Any other
                // exception passes on to the caller of the getter.
                return T("resize.outputSize.unknown");
            }
        }
    }

    /// <summary>
    /// The command parameter comes from the view. Any value other than "Stretch" or "Contain",
    /// including null or a typo, falls back to "Cover".
    /// </summary>
    [RelayCommand]
    private void SetResizeFit(string fit)
    {
        ResizeFit = fit is "Stretch" or "Contain" ? fit : "Cover";
    }

    /// <summary>
    /// Only "Stretch" is kept. Anything else, null included, becomes "Crop".
    /// </summary>
    [RelayCommand]
    private void SetResizeRatioFit(string ratioFit)
    {
        ResizeRatioFit = ratioFit == "Stretch" ? "Stretch" : "Crop";
    }

    /// <summary>
    /// Keeps "Smooth" or "Sharp" and maps every other input to "Auto", so ResizeResampling always
    /// holds one of the three keys the flags test.
    /// </summary>
    [RelayCommand]
    private void SetResizeResampling(string resampling)
    {
        ResizeResampling = resampling is "Smooth" or "Sharp" ? resampling : "Auto";
    }

    /// <summary>
    /// Maps unrecognised input to "ColorProfile", the same default that ResetResizeOptions sets.
    /// </summary>
    [RelayCommand]
    private void SetResizeMetadata(string metadata)
    {
        ResizeMetadata = metadata switch
        {
            "All" => "All",
            "None" => "None",
            _ => "ColorProfile"
        };
    }

    /// <summary>
    /// Builds the options object used for preview and processing. It returns false with a null
    /// result when the current method is unknown or its input fails to parse.
    /// </summary>
    private bool TryCreateResizeOptions(out ImageResizeOptions? options)
    {
        // These defaults stay in place for every field the chosen method does not parse. The
        // options therefore carry fixed numbers, not the user's text, for unused dimensions.
        const int defaultWidth = 800;
        const int defaultHeight = 600;
        const int defaultShort = 400;
        const int defaultLong = 800;
        const int defaultPercent = 50;
        int width = defaultWidth;
        int height = defaultHeight;
        int percent = defaultPercent;
        int shortSide = defaultShort;
        int longSide = defaultLong;
        // Only the fields the method uses are parsed. For example, under SetLong with ResizeLong
        // "1200", longSide becomes 1200 while width 800, height 600, shortSide 400 and percent 50
        // stay at their defaults, and a non-numeric ResizeWidth does not block the build.
        bool valid = ResizeMethod switch
        {
            "FitWidth" => TryParseDimension(ResizeWidth, out width),
            "FitHeight" => TryParseDimension(ResizeHeight, out height),
            "SetShort" => TryParseDimension(ResizeShort, out shortSide),
            "SetLong" => TryParseDimension(ResizeLong, out longSide),
            "SetPercent" => TryParsePercent(ResizePercent, out percent),
            "SetRatio" =>
                TryParseDimension(ResizeRatioWidth, out width) &&
                TryParseDimension(ResizeRatioHeight, out height),
            "SetSize" =>
                TryParseDimension(ResizeWidth, out width) &&
                TryParseDimension(ResizeHeight, out height),
            _ => false
        };

        // An unknown ResizeMethod reaches the discard arm and lands here as well, so callers
        // cannot tell bad input from a bad method.
        if (!valid)
        {
            options = null;
            return false;
        }

        // Method-specific values go to the constructor. The fit, ratio-fit, pad colour,
        // resampling, quality and metadata keys are passed unchanged, apart from quality.
        options = new ImageResizeOptions(
            ResizeMethod,
            width,
            height,
            shortSide,
            longSide,
            ResizeOnlyShrink)
        {
            Percent = percent,
            Fit = ResizeFit,
            RatioFit = ResizeRatioFit,
            PadColor = ResizePadColor,
            Resampling = ResizeResampling,
            Quality = ClampOption(ResizeQuality, 1, 100),
            Metadata = ResizeMetadata
        };
        return true;
    }

    /// <summary>
    /// Shares its range rule with IsResizePercentValid. Change both together, or the UI could show
    /// a percent as valid while processing rejects it.
    /// </summary>
    private static bool TryParsePercent(string value, out int percent)
    {
        return int.TryParse(value, out percent) && percent is >= MinimumResizePercent and <= MaximumResizePercent;
    }

    /// <summary>
    /// Restores the resize panel's defaults. The numeric strings match the fallback constants in
    /// TryCreateResizeOptions, so a reset panel and an untouched field produce the same numbers.
    /// </summary>
    private void ResetResizeOptions()
    {
        ResizeMethod = "SetLong";
        ResizeWidth = "800";
        ResizeHeight = "600";
        ResizeShort = "400";
        ResizeLong = "800";
        ResizeRatioWidth = "16";
        ResizeRatioHeight = "9";
        ResizeOnlyShrink = true;
        ResizePercent = "50";
        ResizeFit = "Cover";
        ResizeRatioFit = "Crop";
        // The pad colour default comes from OptionSelectedForegroundColor rather than a literal,
        // so it follows that value.
        ResizePadColor = OptionSelectedForegroundColor;
        ResizeResampling = "Auto";
        ResizeQuality = 92;
        ResizeMetadata = "ColorProfile";
    }

    /// <summary>
    /// Snapshots the current settings for the settings dialog. The folder comes from the live
    /// workspace's RootPath, not from _appSettings, so the dialog shows the folder actually in use.
    /// </summary>
    public AppSettingsDraft CreateSettingsDraft() =>
        new(
            _appSettings.Language,
            _temporaryImageWorkspace.RootPath,
            _appSettings.SaveLastOperationSettings,
            _appSettings.ContinuousProcessing);

    /// <summary>
    /// Both the saved setting and the licence entitlement must be true. Losing the entitlement
    /// turns the feature off without changing the stored setting.
    /// </summary>
    public bool ContinuousProcessingEnabled =>
        _appSettings.ContinuousProcessing &&
        AllowsEntitlement(LicenseEntitlement.ContinuousProcessing);

    /// <summary>
    /// Validates a draft, saves it and moves the temporary workspace. On any failure it returns
    /// false with a localized message and leaves _appSettings unchanged. The checks come first so
    /// that a rejected draft writes nothing.
    /// </summary>
    public bool TryApplySettings(AppSettingsDraft draft, out string errorMessage)
    {
        errorMessage = string.Empty;
        // Settings are refused while files are processing, presumably because the workspace they
        // use could move underneath them.
        if (HasProcessingFiles)
        {
            errorMessage = T("settings.unavailableWhileProcessing");
            return false;
        }

        // Only turning continuous processing on is checked against the licence. A draft that turns
        // it off always passes this step.
        if (draft.ContinuousProcessing &&
            !AllowsEntitlement(LicenseEntitlement.ContinuousProcessing))
        {
            errorMessage = T("license.restricted.continuousProcessing");
            return false;
        }

        string temporaryBasePath;
        try
        {
            // ValidateRootPath returns the path that is stored and used later. Only exceptions
            // IsPathValidationException accepts become the invalid-folder message; any other
            // exception propagates.
            temporaryBasePath = TemporaryImageWorkspace.ValidateRootPath(draft.TemporaryBasePath);
        }
        catch (Exception exception) when (IsPathValidationException(exception))
        {
            errorMessage = T("settings.temporaryFolder.invalid");
            return false;
        }

        // The language code is normalized before saving, so the stored value and CurrentLanguage
        // use the same form.
        var language = LocalizationService.NormalizeLanguageCode(draft.Language);
        var previousSettings = _appSettings;
        // Builds the new record with a with-expression. Turning off saving of last operation
        // settings also clears any stored snapshot by setting it to null.
        var nextSettings = _appSettings with
        {
            Language = language,
            TemporaryBasePath = temporaryBasePath,
            SaveLastOperationSettings = draft.SaveLastOperationSettings,
            ContinuousProcessing = draft.ContinuousProcessing,
            LastOperationSettings = draft.SaveLastOperationSettings
                ? CaptureOperationSettings()
                : null
        };
        // Cancels a pending debounced save before the synchronous write, so a late background save
        // cannot overwrite this one with the older _appSettings.
        CancelPendingOperationSettingsSave();

        try
        {
            // The saved result replaces nextSettings, so any changes the service makes while
            // saving are what get applied below.
            nextSettings = _appSettingsService.Save(nextSettings);
        }
        catch (Exception exception) when (IsSettingsWriteException(exception))
        {
            errorMessage = T("settings.saveFailed");
            return false;
        }

        try
        {
            // The order matters. Thumbnails tied to the old folder are reset before the root
            // moves, and generation restarts only after the move.
            ResetThumbnailsForTemporaryWorkspaceChange();
            _temporaryImageWorkspace.ChangeRootPath(nextSettings.TemporaryBasePath);
            RestartThumbnailGeneration();
        }
        catch (Exception workspaceException) when (IsPathValidationException(workspaceException))
        {
            // On failure, thumbnail generation is restarted anyway so it does not stay stopped.
            // The settings file is then put back to the previous settings, because the new ones
            // were already written.
            RestartThumbnailGeneration();
            TryRestoreSettingsFile(previousSettings);
            errorMessage = T("settings.temporaryFolder.invalid");
            return false;
        }

        // State is committed only after both the save and the workspace move have succeeded.
        // Setting CurrentLanguage after _appSettings means any language-change handling sees the
        // new settings.
        _appSettings = nextSettings;
        CurrentLanguage = nextSettings.Language;
        // These refreshes cover values derived from settings: the continuous-processing flag,
        // compression option visibility and the format warning.
        OnPropertyChanged(nameof(ContinuousProcessingEnabled));
        OnCompressionOptionVisibilityChanged();
        OnConvertFormatWarningChanged();
        return true;
    }

    /// <summary>
    /// Writes the current operation options right away, for example before shutdown. It cancels any
    /// debounced save first so only one write happens.
    /// </summary>
    public void FlushOperationSettings()
    {
        CancelPendingOperationSettingsSave();
        // When saving is off, the pending save is still cancelled but nothing is written.
        if (!_appSettings.SaveLastOperationSettings)
        {
            return;
        }

        try
        {
            // This save is synchronous. A write failure is swallowed and _appSettings keeps its
            // previous value, so the caller cannot tell a flush failed.
            _appSettings = _appSettingsService.SaveOperationSettings(
                _appSettings,
                CaptureOperationSettings());
        }
        catch (Exception exception) when (IsSettingsWriteException(exception))
        {
        }
    }

    /// <summary>
    /// Handles every property change on this view model. It feeds the compression preset logic and
    /// decides whether to schedule a save.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or blank name, as sent for an "everything changed" notification, is ignored
        // entirely, including by the preset handling.
        if (string.IsNullOrWhiteSpace(e.PropertyName))
        {
            return;
        }

        // Runs before the persistence filter, so preset tracking sees every named change even
        // while settings are being restored or saving is off.
        OnCompressionPresetInputChanged(e.PropertyName);

        // No save is scheduled while saved settings are being applied, when saving is off, or for
        // properties outside PersistedOperationPropertyNames. This keeps a restore from writing
        // back what it just read.
        if (_isRestoringOperationSettings ||
            !_appSettings.SaveLastOperationSettings ||
            !PersistedOperationPropertyNames.Contains(e.PropertyName))
        {
            return;
        }

        ScheduleOperationSettingsSave();
    }

    /// <summary>
    /// Debounces the save: each qualifying change cancels the previous timer and starts a new one.
    /// A burst of edits less than 400 ms apart writes once, 400 ms after the last edit.
    /// </summary>
    private void ScheduleOperationSettingsSave()
    {
        CancelPendingOperationSettingsSave();
        var saveCancellation = new CancellationTokenSource();
        _operationSettingsSaveCancellation = saveCancellation;
        // The task is not awaited. SaveOperationSettingsAfterDelayAsync catches cancellation and
        // write failures itself and disposes its own token source.
        _ = SaveOperationSettingsAfterDelayAsync(saveCancellation);
    }

    /// <summary>
    /// Owns saveCancellation from here on. Whatever the outcome, the finally block disposes it, and
    /// CancelPendingOperationSettingsSave only cancels it.
    /// </summary>
    private async Task SaveOperationSettingsAfterDelayAsync(CancellationTokenSource saveCancellation)
    {
        try
        {
            // Cancelling during the delay throws OperationCanceledException, which ends the
            // attempt quietly before anything is captured.
            await Task.Delay(TimeSpan.FromMilliseconds(400), saveCancellation.Token);
            saveCancellation.Token.ThrowIfCancellationRequested();

            var knownSettings = _appSettings;
            // The options are captured after the delay, not when the change happened, so the write
            // includes every edit made during the wait.
            var operationSettings = CaptureOperationSettings();
            // The result is assigned after the await, on the context the method resumed on. A save
            // cancelled before Task.Run starts, or while it runs, throws OperationCanceledException
            // and leaves _appSettings as the newer apply or flush set it.
            var savedSettings = await Task.Run(
                () => _appSettingsService.SaveOperationSettings(knownSettings, operationSettings),
                saveCancellation.Token);
            // Task.Run's token only stops the work from starting. This check drops the result of a
            // write that finished after being cancelled, so it never replaces _appSettings.
            saveCancellation.Token.ThrowIfCancellationRequested();
            _appSettings = savedSettings;
        }
        catch (OperationCanceledException)
        {
            // A newer change or an explicit flush supersedes this background save.
        }
        catch (Exception exception) when (IsSettingsWriteException(exception))
        {
            // A write failure is reported through ActionDescription instead of being thrown,
            // because nothing awaits this task.
            ActionDescription = T("settings.saveFailed");
        }
        finally
        {
            // Clears the field only if it still points to this attempt's source. A newer schedule
            // has already stored its own source, which must not be lost.
            if (ReferenceEquals(_operationSettingsSaveCancellation, saveCancellation))
            {
                _operationSettingsSaveCancellation = null;
            }

            saveCancellation.Dispose();
        }
    }

    /// <summary>
    /// Takes the current source out of the field before cancelling it, so a later call sees no
    /// pending save. Disposal stays with the running save task.
    /// </summary>
    private void CancelPendingOperationSettingsSave()
    {
        var saveCancellation = _operationSettingsSaveCancellation;
        _operationSettingsSaveCancellation = null;
        if (saveCancellation is null)
        {
            return;
        }

        saveCancellation.Cancel();
    }

    /// <summary>
    /// Builds the snapshot stored as the last operation settings. Most values are copied from the
    /// current options. JpegExtremeMode, PngSpeed, PngExtremeMode, GifOptimizeLevel, the WebP and
    /// AVIF effort fields (for both compress and convert) and PixelArtOutlineScope are written as
    /// the fixed values shown, whatever the current state.
    /// </summary>
    private SavedOperationSettings CaptureOperationSettings() =>
        new()
        {
            ActiveFunction = ActiveFunction,
            JpegQuality = JpegQuality,
            JpegExtremeMode = false,
            PngQuality = PngQuality,
            PngColors = PngColors,
            PngSpeed = 4,
            PngExtremeMode = false,
            GifColors = GifColors,
            GifLossy = GifLossy,
            GifOptimizeLevel = 2,
            WebpQuality = WebpQuality,
            WebpEffort = 4,
            WebpLossless = WebpLossless,
            AvifQuality = AvifQuality,
            AvifEffort = 4,
            AvifLossless = AvifLossless,
            HeifQuality = HeifQuality,
            JxlQuality = JxlQuality,
            TiffCompression = TiffCompression,
            TiffQuality = TiffQuality,
            PdfImageQuality = PdfImageQuality,
            PngLossless = PngLossless,
            GifLossless = GifLossless,
            JpegChroma = JpegChroma,
            CompressionMetadata = CompressionMetadata,
            CompressionTargetSizeEnabled = CompressionTargetSizeEnabled,
            CompressionTargetSizeKilobytes = CompressionTargetSizeKilobytes,
            CompressionPreset = CompressionPreset,
            ResizeMethod = ResizeMethod,
            ResizeWidth = ResizeWidth,
            ResizeHeight = ResizeHeight,
            ResizeShort = ResizeShort,
            ResizeLong = ResizeLong,
            ResizeRatioWidth = ResizeRatioWidth,
            ResizeRatioHeight = ResizeRatioHeight,
            ResizeOnlyShrink = ResizeOnlyShrink,
            ResizePercent = ResizePercent,
            ResizeFit = ResizeFit,
            ResizeRatioFit = ResizeRatioFit,
            ResizePadColor = ResizePadColor,
            ResizeResampling = ResizeResampling,
            ResizeQuality = ResizeQuality,
            ResizeMetadata = ResizeMetadata,
            CropPosition = CropPosition,
            CropMode = CropMode,
            CropRatioPreset = CropRatioPreset,
            CropRatioWidth = CropRatioWidth,
            CropRatioHeight = CropRatioHeight,
            CropWidth = CropWidth,
            CropHeight = CropHeight,
            CropPadWhenSmaller = CropPadWhenSmaller,
            CropPadColor = CropPadColor,
            CropQuality = CropQuality,
            CropMetadata = CropMetadata,
            TargetFormat = TargetFormat,
            ConvertJpegQuality = ConvertJpegQuality,
            ConvertPngCompressionLevel = ConvertPngCompressionLevel,
            ConvertGifColors = ConvertGifColors,
            ConvertGifDither = ConvertGifDither,
            ConvertWebpQuality = ConvertWebpQuality,
            ConvertWebpEffort = 4,
            ConvertWebpLossless = ConvertWebpLossless,
            ConvertAvifQuality = ConvertAvifQuality,
            ConvertAvifEffort = 4,
            ConvertAvifLossless = ConvertAvifLossless,
            ConvertHeifQuality = ConvertHeifQuality,
            ConvertTiffCompression = ConvertTiffCompression,
            ConvertTiffQuality = ConvertTiffQuality,
            ConvertJpeg2000Quality = ConvertJpeg2000Quality,
            ConvertJxlQuality = ConvertJxlQuality,
            ConvertMetadata = ConvertMetadata,
            ConvertBackgroundColor = ConvertBackgroundColor,
            ConvertReencodeSameFormat = ConvertReencodeSameFormat,
            WatermarkType = WatermarkType,
            WatermarkText = WatermarkText,
            WatermarkFontFamily = WatermarkFontFamily,
            WatermarkTextColor = WatermarkTextColor,
            WatermarkImagePath = WatermarkImagePath,
            WatermarkLayout = WatermarkLayout,
            WatermarkPosition = WatermarkPosition,
            WatermarkOpacity = WatermarkOpacity,
            WatermarkSizePercent = WatermarkSizePercent,
            WatermarkTileSpacing = WatermarkTileSpacing,
            BackgroundRemovalMode = BackgroundRemovalMode,
            BackgroundRemovalQualityMode = BackgroundRemovalQualityMode,
            BackgroundRemovalColor = BackgroundRemovalColor,
            WatermarkRemovalQualityMode = WatermarkRemovalQualityMode,
            WatermarkRemovalCleanupStrength = WatermarkRemovalCleanupStrength,
            UpscalingScale = UpscalingScale,
            UpscalingQualityMode = UpscalingQualityMode,
            PixelArtPixelSize = PixelArtPixelSize,
            PixelArtColorCount = PixelArtColorCount,
            PixelArtUseCustomColor = PixelArtUseCustomColor,
            PixelArtCustomColor = PixelArtCustomColor,
            PixelArtDetail = PixelArtDetail,
            PixelArtDithering = PixelArtDithering,
            PixelArtDitheringStrength = PixelArtDitheringStrength,
            PixelArtOutline = PixelArtOutline,
            PixelArtOutlineWidth = PixelArtOutlineWidth,
            PixelArtOutputFormat = PixelArtOutputFormat,
            PixelArtOutputScale = PixelArtOutputScale,
            PixelArtSampling = PixelArtSampling,
            PixelArtOutlineScope = "Both",
            PixelArtPaletteMode = PixelArtPaletteMode,
            PixelArtPalettePreset = PixelArtPalettePreset,
            PixelArtPaletteColors = PixelArtImportedPaletteColors.Count == 0
                ? null
                : PixelArtImportedPaletteColors.ToArray(),
            PixelArtPaletteName = PixelArtPaletteName,
            PixelArtAlphaThreshold = PixelArtAlphaThreshold,
            PixelArtCleanupIsolatedPixels = PixelArtCleanupIsolatedPixels,
            PixelArtProcessAllFrames = PixelArtProcessAllFrames
        };
}
