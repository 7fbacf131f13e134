/*
 * Each partial method here is a hook that the CommunityToolkit.Mvvm generator calls from an
 * observable option's setter once the new value is stored, before that option's own
 * PropertyChanged is raised. Most handlers just re-raise PropertyChanged for the computed
 * properties read from that option, such as radio-button flags, visibility switches, parsed color
 * values and size preview texts, so bound controls refresh. Others forward to shared helpers for
 * operation validation, watermark validation, selection brushes, convert-option visibility and
 * pixel-art palette swatches. The language handler is the only one whose order of steps matters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialIconKind = Material.Icons.MaterialIconKind;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Switching language also moves the watermark text to the new language, but only if the user
    /// never edited it.
    /// </summary>
    partial void OnCurrentLanguageChanged(string value)
    {
        // This must be read before SetLanguage runs, because after the switch T returns the new
        // language's title and the comparison could no longer detect the old default.
        var oldDefaultWatermarkText = T("app.title");
        // Ordinal comparison means any edit, even a change in letter case, counts as custom text
        // and is left alone.
        var usesDefaultWatermarkText = string.Equals(WatermarkText, oldDefaultWatermarkText, StringComparison.Ordinal);
        _localizationService.SetLanguage(value);
        if (usesDefaultWatermarkText)
        {
            // Assigning WatermarkText runs OnWatermarkTextChanged, so watermark validation is
            // re-run with the translated title.
            WatermarkText = T("app.title");
        }

        // The status line is reset to the idle text in the new language, replacing whatever status
        // was shown before.
        ActionDescription = T("status.idle");
        // Per-file texts are refreshed before the shared localized-text notification, so both the
        // file list and the window labels change language in one pass.
        RelocalizeFileItems();
        OnLocalizedTextChanged();
    }

    /// <summary>
    /// Turning lossless on or off shows or hides the WebP lossy settings, which are derived from
    /// this flag.
    /// </summary>
    partial void OnWebpLosslessChanged(bool value)
    {
        OnPropertyChanged(nameof(HasWebpLossyCompressionOptions));
    }

    partial void OnAvifLosslessChanged(bool value)
    {
        OnPropertyChanged(nameof(HasAvifLossyCompressionOptions));
    }

    /// <summary>
    /// The TIFF compression choice drives both the highlighted option brushes and whether the JPEG
    /// quality field appears.
    /// </summary>
    partial void OnTiffCompressionChanged(string value)
    {
        OnTiffCompressionBrushesChanged();
        OnPropertyChanged(nameof(HasTiffJpegQualityOption));
    }

    partial void OnPngLosslessChanged(bool value)
    {
        OnPropertyChanged(nameof(HasPngLossyOptions));
    }

    partial void OnGifLosslessChanged(bool value)
    {
        OnPropertyChanged(nameof(HasGifLossyOptions));
    }

    /// <summary>
    /// Both chroma flags are read from the same string, so each is re-raised to let one radio
    /// button clear while the other sets.
    /// </summary>
    partial void OnJpegChromaChanged(string value)
    {
        OnPropertyChanged(nameof(IsJpegChromaAuto));
        OnPropertyChanged(nameof(IsJpegChromaFull));
    }

    /// <summary>
    /// Every metadata flag is raised, because a change can turn one on and another off.
    /// </summary>
    partial void OnCompressionMetadataChanged(string value)
    {
        OnPropertyChanged(nameof(IsCompressionMetadataAll));
        OnPropertyChanged(nameof(IsCompressionMetadataColorProfile));
        OnPropertyChanged(nameof(IsCompressionMetadataNone));
    }

    /// <summary>
    /// Enabling or disabling the target size can change whether the operation is valid, so
    /// validation is re-run.
    /// </summary>
    partial void OnCompressionTargetSizeEnabledChanged(bool value)
    {
        OnOperationValidationChanged();
    }

    /// <summary>
    /// The size is kept as text, so each edit may make the input valid or invalid and validation
    /// runs on every keystroke.
    /// </summary>
    partial void OnCompressionTargetSizeKilobytesChanged(string value)
    {
        OnOperationValidationChanged();
    }

    /// <summary>
    /// All five preset flags are raised together so the previously selected preset button clears.
    /// </summary>
    partial void OnCompressionPresetChanged(string value)
    {
        OnPropertyChanged(nameof(IsCompressionPresetWeb));
        OnPropertyChanged(nameof(IsCompressionPresetSocial));
        OnPropertyChanged(nameof(IsCompressionPresetEmail));
        OnPropertyChanged(nameof(IsCompressionPresetArchive));
        OnPropertyChanged(nameof(IsCompressionPresetCustom));
    }

    /// <summary>
    /// The resize method decides which input fields are visible, the geometry hint and which values
    /// count for validation, so all of these are refreshed together.
    /// </summary>
    partial void OnResizeMethodChanged(string value)
    {
        OnResizeMethodBrushesChanged();
        OnPropertyChanged(nameof(IsResizeWidthVisible));
        OnPropertyChanged(nameof(IsResizeHeightVisible));
        OnPropertyChanged(nameof(IsResizeShortSideVisible));
        OnPropertyChanged(nameof(IsResizeLongSideVisible));
        OnPropertyChanged(nameof(IsResizeRatioVisible));
        OnPropertyChanged(nameof(IsResizeSizeVisible));
        OnPropertyChanged(nameof(IsResizeOnlyShrinkVisible));
        OnPropertyChanged(nameof(IsResizePercentVisible));
        OnPropertyChanged(nameof(IsResizeFitVisible));
        OnPropertyChanged(nameof(IsResizeRatioFitVisible));
        // Pad color visibility is also raised by OnResizeFitChanged, since both method and fit
        // feed into it.
        OnPropertyChanged(nameof(IsResizePadColorVisible));
        OnPropertyChanged(nameof(HasResizeGeometryHint));
        OnPropertyChanged(nameof(ResizeGeometryHintText));
        // Validation runs last, after the visibility notifications, because switching methods
        // changes which fields must hold valid numbers.
        OnOperationValidationChanged();
    }

    /// <summary>
    /// The width, height, short side, long side and ratio fields are strings, so every edit re-runs
    /// operation validation.
    /// </summary>
    partial void OnResizeWidthChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnResizeHeightChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnResizeShortChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnResizeLongChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnResizeRatioWidthChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnResizeRatioHeightChanged(string value)
    {
        OnOperationValidationChanged();
    }

    /// <summary>
    /// The only-shrink flag affects the output size preview only and does not trigger validation.
    /// </summary>
    partial void OnResizeOnlyShrinkChanged(bool value)
    {
        OnPropertyChanged(nameof(ResizeOutputSizeText));
    }

    partial void OnResizePercentChanged(string value)
    {
        OnOperationValidationChanged();
    }

    /// <summary>
    /// Besides the three fit flags, the fit choice changes the pad color visibility and the
    /// predicted output size.
    /// </summary>
    partial void OnResizeFitChanged(string value)
    {
        OnPropertyChanged(nameof(IsResizeFitStretch));
        OnPropertyChanged(nameof(IsResizeFitCover));
        OnPropertyChanged(nameof(IsResizeFitContain));
        OnPropertyChanged(nameof(IsResizePadColorVisible));
        OnPropertyChanged(nameof(ResizeOutputSizeText));
    }

    /// <summary>
    /// The ratio fit choice affects the two ratio-fit flags and the predicted output size.
    /// </summary>
    partial void OnResizeRatioFitChanged(string value)
    {
        OnPropertyChanged(nameof(IsResizeRatioFitCrop));
        OnPropertyChanged(nameof(IsResizeRatioFitStretch));
        OnPropertyChanged(nameof(ResizeOutputSizeText));
    }

    /// <summary>
    /// The stored color string and its converted value for the color picker are kept in step here.
    /// </summary>
    partial void OnResizePadColorChanged(string value)
    {
        OnPropertyChanged(nameof(ResizePadColorValue));
    }

    partial void OnResizeResamplingChanged(string value)
    {
        OnPropertyChanged(nameof(IsResizeResamplingAuto));
        OnPropertyChanged(nameof(IsResizeResamplingSmooth));
        OnPropertyChanged(nameof(IsResizeResamplingSharp));
    }

    partial void OnResizeMetadataChanged(string value)
    {
        OnPropertyChanged(nameof(IsResizeMetadataAll));
        OnPropertyChanged(nameof(IsResizeMetadataColorProfile));
        OnPropertyChanged(nameof(IsResizeMetadataNone));
    }

    /// <summary>
    /// The position change updates the highlighted position brushes and the auto-position flag.
    /// </summary>
    partial void OnCropPositionChanged(string value)
    {
        OnCropPositionBrushesChanged();
        OnPropertyChanged(nameof(IsCropPositionAuto));
    }

    /// <summary>
    /// The crop mode picks between size and ratio inputs and changes which values validation
    /// checks.
    /// </summary>
    partial void OnCropModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsCropSizeMode));
        OnPropertyChanged(nameof(IsCropRatioMode));
        // Pad color visibility is raised here and in OnCropPadWhenSmallerChanged, because both
        // mode and that flag feed into it.
        OnPropertyChanged(nameof(IsCropPadColorVisible));
        OnOperationValidationChanged();
    }

    /// <summary>
    /// Each ratio preset flag is raised so the old choice clears and the custom ratio inputs show
    /// or hide.
    /// </summary>
    partial void OnCropRatioPresetChanged(string value)
    {
        OnPropertyChanged(nameof(IsCustomCropRatio));
        OnPropertyChanged(nameof(IsCropRatio1To1));
        OnPropertyChanged(nameof(IsCropRatio4To3));
        OnPropertyChanged(nameof(IsCropRatio3To2));
        OnPropertyChanged(nameof(IsCropRatio16To9));
        OnPropertyChanged(nameof(IsCropRatio9To16));
        OnPropertyChanged(nameof(IsCropRatio4To5));
        OnPropertyChanged(nameof(IsCropRatio3To4));
        OnPropertyChanged(nameof(IsCropRatio2To1));
    }

    /// <summary>
    /// Ratio and size fields are text; every edit re-runs operation validation.
    /// </summary>
    partial void OnCropRatioWidthChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnCropRatioHeightChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnCropWidthChanged(string value)
    {
        OnOperationValidationChanged();
    }

    partial void OnCropHeightChanged(string value)
    {
        OnOperationValidationChanged();
    }

    /// <summary>
    /// Padding smaller images changes both pad color visibility and the predicted output size.
    /// </summary>
    partial void OnCropPadWhenSmallerChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCropPadColorVisible));
        OnPropertyChanged(nameof(CropOutputSizeText));
    }

    partial void OnCropPadColorChanged(string value)
    {
        OnPropertyChanged(nameof(CropPadColorValue));
    }

    partial void OnCropMetadataChanged(string value)
    {
        OnPropertyChanged(nameof(IsCropMetadataAll));
        OnPropertyChanged(nameof(IsCropMetadataColorProfile));
        OnPropertyChanged(nameof(IsCropMetadataNone));
    }

    /// <summary>
    /// The target format affects format brushes, the format warning and which convert options are
    /// visible, so all three helpers run.
    /// </summary>
    partial void OnTargetFormatChanged(string value)
    {
        OnConvertFormatBrushesChanged();
        OnConvertFormatWarningChanged();
        OnConvertOptionVisibilityChanged();
    }

    /// <summary>
    /// The lossless toggles and TIFF compression for conversion only affect which convert options
    /// are shown.
    /// </summary>
    partial void OnConvertWebpLosslessChanged(bool value)
    {
        OnConvertOptionVisibilityChanged();
    }

    partial void OnConvertAvifLosslessChanged(bool value)
    {
        OnConvertOptionVisibilityChanged();
    }

    partial void OnConvertTiffCompressionChanged(string value)
    {
        OnConvertTiffCompressionBrushesChanged();
        OnConvertOptionVisibilityChanged();
    }

    partial void OnConvertMetadataChanged(string value)
    {
        OnPropertyChanged(nameof(IsConvertMetadataAll));
        OnPropertyChanged(nameof(IsConvertMetadataColorProfile));
        OnPropertyChanged(nameof(IsConvertMetadataNone));
    }

    partial void OnConvertBackgroundColorChanged(string value)
    {
        OnPropertyChanged(nameof(ConvertBackgroundColorValue));
    }

    /// <summary>
    /// Text and image watermarks need different inputs, so the type flags are raised and watermark
    /// validation re-runs.
    /// </summary>
    partial void OnWatermarkTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsTextWatermark));
        OnPropertyChanged(nameof(IsImageWatermark));
        OnWatermarkValidationChanged();
    }

    /// <summary>
    /// This handler also fires when the language handler rewrites a default watermark text.
    /// </summary>
    partial void OnWatermarkTextChanged(string value)
    {
        OnWatermarkValidationChanged();
    }

    /// <summary>
    /// The font preview follows the chosen family, and the choice is validated again.
    /// </summary>
    partial void OnWatermarkFontFamilyChanged(string value)
    {
        OnPropertyChanged(nameof(WatermarkFontPreview));
        OnWatermarkValidationChanged();
    }

    partial void OnWatermarkTextColorChanged(string value)
    {
        OnPropertyChanged(nameof(WatermarkTextColorValue));
    }

    /// <summary>
    /// A new image path changes whether a watermark image is present and whether the watermark
    /// settings pass validation.
    /// </summary>
    partial void OnWatermarkImagePathChanged(string value)
    {
        OnPropertyChanged(nameof(HasWatermarkImage));
        OnWatermarkValidationChanged();
    }

    partial void OnWatermarkLayoutChanged(string value)
    {
        OnPropertyChanged(nameof(IsSingleWatermark));
        OnPropertyChanged(nameof(IsTiledWatermark));
    }

    /// <summary>
    /// Position flags are raised before the brushes helper, so flag notifications reach the view
    /// first.
    /// </summary>
    partial void OnWatermarkPositionChanged(string value)
    {
        OnPropertyChanged(nameof(IsWatermarkTopLeft));
        OnPropertyChanged(nameof(IsWatermarkTopRight));
        OnPropertyChanged(nameof(IsWatermarkCenter));
        OnPropertyChanged(nameof(IsWatermarkBottomLeft));
        OnPropertyChanged(nameof(IsWatermarkBottomRight));
        OnWatermarkPositionBrushesChanged();
    }

    /// <summary>
    /// The background removal mode, quality and color handlers only re-raise the flags or color
    /// value read from their option.
    /// </summary>
    partial void OnBackgroundRemovalModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsTransparentBackgroundRemoval));
        OnPropertyChanged(nameof(IsSolidBackgroundRemoval));
    }

    partial void OnBackgroundRemovalQualityModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsStandardBackgroundRemovalQuality));
        OnPropertyChanged(nameof(IsHighBackgroundRemovalQuality));
    }

    partial void OnBackgroundRemovalColorChanged(string value)
    {
        OnPropertyChanged(nameof(BackgroundRemovalColorValue));
    }

    partial void OnWatermarkRemovalQualityModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsStandardWatermarkRemovalQuality));
        OnPropertyChanged(nameof(IsDetailedWatermarkRemovalQuality));
    }

    partial void OnWatermarkRemovalCleanupStrengthChanged(string value)
    {
        OnPropertyChanged(nameof(IsConservativeWatermarkRemoval));
        OnPropertyChanged(nameof(IsBalancedWatermarkRemoval));
        OnPropertyChanged(nameof(IsStrongWatermarkRemoval));
    }

    /// <summary>
    /// The scale is an int, and the two flags are derived from it.
    /// </summary>
    partial void OnUpscalingScaleChanged(int value)
    {
        OnPropertyChanged(nameof(IsUpscaling2X));
        OnPropertyChanged(nameof(IsUpscaling4X));
    }

    partial void OnUpscalingQualityModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsStandardUpscalingQuality));
        OnPropertyChanged(nameof(IsDetailedUpscalingQuality));
    }

    /// <summary>
    /// Output size text depends on pixel size and on output scale, so OnPixelArtOutputScaleChanged
    /// raises it too.
    /// </summary>
    partial void OnPixelArtPixelSizeChanged(double value)
    {
        OnPropertyChanged(nameof(PixelArtOutputSizeText));
    }

    /// <summary>
    /// All seven count flags are raised so the old selection clears.
    /// </summary>
    partial void OnPixelArtColorCountChanged(int value)
    {
        OnPropertyChanged(nameof(IsPixelArtColorCount4));
        OnPropertyChanged(nameof(IsPixelArtColorCount8));
        OnPropertyChanged(nameof(IsPixelArtColorCount16));
        OnPropertyChanged(nameof(IsPixelArtColorCount32));
        OnPropertyChanged(nameof(IsPixelArtColorCount64));
        OnPropertyChanged(nameof(IsPixelArtColorCount128));
        OnPropertyChanged(nameof(IsPixelArtColorCount256));
        // Swatches depend on the color count only in the "Theme" palette mode, matched by exact
        // string equality, so other modes skip the refresh.
        if (PixelArtPaletteMode == "Theme")
        {
            RefreshPixelArtPaletteSwatches();
        }
    }

    /// <summary>
    /// The custom color is shown as a value and, in "Theme" mode only, feeds the palette swatches.
    /// </summary>
    partial void OnPixelArtCustomColorChanged(string value)
    {
        OnPropertyChanged(nameof(PixelArtCustomColorValue));
        if (PixelArtPaletteMode == "Theme")
        {
            RefreshPixelArtPaletteSwatches();
        }
    }

    partial void OnPixelArtDetailChanged(double value)
    {
    }

    /// <summary>
    /// HasPixelArtDithering is raised with the method flags, so any controls bound to it update
    /// when dithering is chosen or turned off.
    /// </summary>
    partial void OnPixelArtDitheringChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtDitheringNone));
        OnPropertyChanged(nameof(IsPixelArtDitheringFloydSteinberg));
        OnPropertyChanged(nameof(IsPixelArtDitheringAtkinson));
        OnPropertyChanged(nameof(IsPixelArtDitheringBayer));
        OnPropertyChanged(nameof(IsPixelArtDitheringBayerCoarse));
        OnPropertyChanged(nameof(IsPixelArtDitheringBayerFine));
        OnPropertyChanged(nameof(IsPixelArtDitheringBlueNoise));
        OnPropertyChanged(nameof(HasPixelArtDithering));
    }

    partial void OnPixelArtDitheringStrengthChanged(double value)
    {
    }

    /// <summary>
    /// HasPixelArtOutline changes along with the outline style flags.
    /// </summary>
    partial void OnPixelArtOutlineChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtOutlineNone));
        OnPropertyChanged(nameof(IsPixelArtOutlineBlack));
        OnPropertyChanged(nameof(IsPixelArtOutlineDark));
        OnPropertyChanged(nameof(IsPixelArtOutlineColored));
        OnPropertyChanged(nameof(HasPixelArtOutline));
    }

    partial void OnPixelArtOutlineWidthChanged(int value)
    {
        OnPropertyChanged(nameof(IsPixelArtOutlineWidth1));
        OnPropertyChanged(nameof(IsPixelArtOutlineWidth2));
    }

    /// <summary>
    /// The output format decides whether animation is supported, so the animation warning is
    /// recomputed here as well as in OnPixelArtProcessAllFramesChanged.
    /// </summary>
    partial void OnPixelArtOutputFormatChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtOutputPng));
        OnPropertyChanged(nameof(IsPixelArtOutputWebp));
        OnPropertyChanged(nameof(IsPixelArtOutputJpeg));
        OnPropertyChanged(nameof(IsPixelArtOutputGif));
        OnPropertyChanged(nameof(SupportsPixelArtAnimation));
        OnPropertyChanged(nameof(HasPixelArtAnimationWarning));
    }

    partial void OnPixelArtOutputScaleChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtOutputOriginal));
        OnPropertyChanged(nameof(IsPixelArtOutputGrid));
        OnPropertyChanged(nameof(PixelArtOutputSizeText));
    }

    partial void OnPixelArtSamplingChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtSamplingAverage));
        OnPropertyChanged(nameof(IsPixelArtSamplingDominant));
    }

    partial void OnPixelArtOutlineScopeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtOutlineScopeSubject));
        OnPropertyChanged(nameof(IsPixelArtOutlineScopeShapes));
        OnPropertyChanged(nameof(IsPixelArtOutlineScopeBoth));
    }

    /// <summary>
    /// Changing the palette mode always refreshes the swatches, because the mode decides where
    /// their colors come from, and it also toggles the color count option.
    /// </summary>
    partial void OnPixelArtPaletteModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPixelArtPaletteAuto));
        OnPropertyChanged(nameof(IsPixelArtPaletteTheme));
        OnPropertyChanged(nameof(IsPixelArtPalettePreset));
        OnPropertyChanged(nameof(IsPixelArtPaletteCustom));
        OnPropertyChanged(nameof(HasPixelArtColorCountOption));
        RefreshPixelArtPaletteSwatches();
    }

    /// <summary>
    /// The preset selection is updated for every change, but swatches are rebuilt only while the
    /// "Preset" palette mode is active.
    /// </summary>
    partial void OnPixelArtPalettePresetChanged(string value)
    {
        UpdatePixelArtPalettePresetSelection();
        if (PixelArtPaletteMode == "Preset")
        {
            RefreshPixelArtPaletteSwatches();
        }
    }

    /// <summary>
    /// The animation warning depends on this flag and on the output format, so both handlers raise
    /// it.
    /// </summary>
    partial void OnPixelArtProcessAllFramesChanged(bool value)
    {
        OnPropertyChanged(nameof(HasPixelArtAnimationWarning));
    }

}
