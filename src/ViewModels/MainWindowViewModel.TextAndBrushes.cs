/*
 * Exposes read-only properties for the main window's settings panels: many string properties each
 * return T applied to a fixed dotted key, a few bool properties decide which resize inputs and
 * hints show based on the current ResizeMethod, ResizeFit and ResizeRatioFit strings, and brush
 * properties pass a fixed crop position, watermark position or format name to brush factory
 * methods. Nothing here stores state; each getter is expression-bodied and recomputes from other
 * members every time it is read. The resize, crop and convert metadata labels forward to the
 * compression metadata properties instead of using their own keys, so one key drives all of them.
 */
using Avalonia.Media;
using System;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Each string property in this group returns T's result for the literal key on its right, so
    /// renaming a key means editing that literal; the property name and the key prefix do not
    /// always agree, as the metadata entries below show.
    /// </summary>
    public string CompressionPresetHintText => T("compress.preset.hint");
    public string CompressionOutputText => T("compress.output");
    /// <summary>
    /// Its key uses the convert. prefix even though the property belongs to the compression group;
    /// ResizeMetadataText, CropMetadataText and ConvertMetadataText all forward to this property,
    /// so all four labels read this one key.
    /// </summary>
    public string CompressionMetadataText => T("convert.metadata");
    /// <summary>
    /// These three labels name the metadata choices (all, color profile, none);
    /// ConvertMetadataAllText, ConvertMetadataColorProfileText and ConvertMetadataNoneText forward
    /// to them, so the convert panel shows the same option wording.
    /// </summary>
    public string CompressionMetadataAllText => T("convert.metadata.all");
    public string CompressionMetadataColorProfileText => T("convert.metadata.colorProfile");
    public string CompressionMetadataNoneText => T("convert.metadata.none");
    /// <summary>
    /// This hint reads a compress. key, while ConvertMetadataHintText reads its own convert. key,
    /// so the two panels share option labels but can show different hint text.
    /// </summary>
    public string CompressionMetadataHintText => T("compress.metadata.hint");
    public string CompressionTargetSizeText => T("compress.targetSize");
    public string CompressionTargetSizeHintText => T("compress.targetSize.hint");
    public string CompressionTargetSizeUnitText => T("compress.targetSize.unit");
    /// <summary>
    /// Label, two option labels (auto and full) and a hint for the JPEG chroma setting, each read
    /// through T like the rest.
    /// </summary>
    public string JpegChromaText => T("compress.jpeg.chroma");
    public string JpegChromaAutoText => T("compress.jpeg.chroma.auto");
    public string JpegChromaFullText => T("compress.jpeg.chroma.full");
    public string JpegChromaHintText => T("compress.jpeg.chroma.hint");
    /// <summary>
    /// Lossless-mode labels for PNG and GIF, each paired with its own hint key.
    /// </summary>
    public string PngLosslessText => T("compress.png.lossless");
    public string PngLosslessHintText => T("compress.png.lossless.hint");
    public string GifLosslessText => T("compress.gif.lossless");
    public string GifLosslessHintText => T("compress.gif.lossless.hint");

    /// <summary>
    /// The six method labels below have keys that match by name the six strings ResizeMethod is
    /// compared with further down ("FitWidth", "FitHeight", "SetShort", "SetLong", "SetRatio",
    /// "SetSize"); the comparisons use those PascalCase strings, not these keys.
    /// </summary>
    public string ResizeMethodText => T("resize.method");
    public string ResizeFitWidthText => T("resize.method.fitWidth");
    public string ResizeFitHeightText => T("resize.method.fitHeight");
    public string ResizeSetShortText => T("resize.method.setShort");
    public string ResizeSetLongText => T("resize.method.setLong");
    public string ResizeSetRatioText => T("resize.method.setRatio");
    public string ResizeSetSizeText => T("resize.method.setSize");
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (SetSize and fit is Stretch) or (SetRatio
    /// and ratio fit is Stretch). Example: ResizeMethod "SetSize" with ResizeFit "Stretch" gives
    /// true; "SetRatio" with ResizeRatioFit set to anything other than "Stretch" gives false, and
    /// ResizeFit is ignored in that case.
    /// </summary>
    public bool HasResizeGeometryHint =>
        ResizeMethod == "SetSize" && ResizeFit == "Stretch" ||
        ResizeMethod == "SetRatio" && ResizeRatioFit == "Stretch";
    /// <summary>
    /// Text shown alongside HasResizeGeometryHint; its key is the stretch warning, matching the two
    /// Stretch cases tested above.
    /// </summary>
    public string ResizeGeometryHintText => T("resize.stretchWarning");
    public string ResizeSettingsText => T("resize.settings");
    /// <summary>
    /// Each flag compares ResizeMethod with a different literal using the ordinal, case-sensitive
    /// string ==, so at most one of these six is true at once; a null value or a differently cased
    /// one such as "fitwidth" hides every input.
    /// </summary>
    public bool IsResizeWidthVisible => ResizeMethod == "FitWidth";
    public bool IsResizeHeightVisible => ResizeMethod == "FitHeight";
    public bool IsResizeRatioVisible => ResizeMethod == "SetRatio";
    public bool IsResizeSizeVisible => ResizeMethod == "SetSize";
    public bool IsResizeShortSideVisible => ResizeMethod == "SetShort";
    public bool IsResizeLongSideVisible => ResizeMethod == "SetLong";
    /// <summary>
    /// The property pattern matches four of the six methods, so the only-shrink option is shown for
    /// width, height, short-side and long-side resizing and hidden for "SetRatio", "SetSize", null
    /// or any other string.
    /// </summary>
    public bool IsResizeOnlyShrinkVisible => ResizeMethod is "FitWidth" or "FitHeight" or "SetShort" or "SetLong";
    /// <summary>
    /// Field labels for the dimension inputs whose visibility is set by the flags above.
    /// </summary>
    public string WidthText => T("resize.width");
    public string HeightText => T("resize.height");
    public string ShortSideText => T("resize.short");
    public string LongSideText => T("resize.long");
    public string ResizeOnlyShrinkText => T("resize.onlyShrink");
    /// <summary>
    /// Percent-based resize labels: method name, field label, unit suffix and hint, each with its
    /// own key.
    /// </summary>
    public string ResizeSetPercentText => T("resize.method.setPercent");
    public string ResizePercentText => T("resize.percent");
    public string ResizePercentUnitText => T("resize.percent.unit");
    public string ResizePercentHintText => T("resize.percent.hint");
    /// <summary>
    /// Labels for the fit options stretch, cover and contain; of these, only ResizeFit equal to
    /// "Stretch" affects HasResizeGeometryHint.
    /// </summary>
    public string ResizeFitText => T("resize.fit");
    public string ResizeFitStretchText => T("resize.fit.stretch");
    public string ResizeFitCoverText => T("resize.fit.cover");
    public string ResizeFitContainText => T("resize.fit.contain");
    public string ResizeFitHintText => T("resize.fit.hint");
    /// <summary>
    /// Ratio-fit labels (crop and stretch); ResizeRatioFit equal to "Stretch" is the case that
    /// turns on the geometry hint for "SetRatio".
    /// </summary>
    public string ResizeRatioFitText => T("resize.ratioFit");
    public string ResizeRatioFitCropText => T("resize.ratioFit.crop");
    public string ResizeRatioFitStretchText => T("resize.ratioFit.stretch");
    public string ResizeRatioFitHintText => T("resize.ratioFit.hint");
    public string ResizePadColorText => T("resize.padColor");
    /// <summary>
    /// Resampling option labels (auto, smooth, sharp) plus their hint.
    /// </summary>
    public string ResizeResamplingText => T("resize.resampling");
    public string ResizeResamplingAutoText => T("resize.resampling.auto");
    public string ResizeResamplingSmoothText => T("resize.resampling.smooth");
    public string ResizeResamplingSharpText => T("resize.resampling.sharp");
    public string ResizeResamplingHintText => T("resize.resampling.hint");
    public string ResizeOutputText => T("resize.output");
    public string ResizeQualityText => T("resize.quality");
    public string ResizeQualityHintText => T("resize.quality.hint");
    /// <summary>
    /// Forwards to CompressionMetadataText, so the resize panel shows the convert.metadata label
    /// rather than a resize-specific key.
    /// </summary>
    public string ResizeMetadataText => CompressionMetadataText;

    /// <summary>
    /// Crop panel labels: position, mode (size or ratio) and ratio fields, including a custom-ratio
    /// option with separate width and height labels.
    /// </summary>
    public string CropPositionText => T("crop.position");
    public string CropModeText => T("crop.mode");
    public string CropModeSizeText => T("crop.mode.size");
    public string CropModeRatioText => T("crop.mode.ratio");
    public string CropRatioText => T("crop.ratio");
    public string CropRatioCustomText => T("crop.ratio.custom");
    public string RatioWidthText => T("crop.ratio.width");
    public string RatioHeightText => T("crop.ratio.height");
    /// <summary>
    /// Nine position labels covering a three-by-three grid; the crop brush properties further down
    /// pass the matching PascalCase names such as "TopLeft" and "Center".
    /// </summary>
    public string CropPositionTopLeftText => T("crop.position.topLeft");
    public string CropPositionTopCenterText => T("crop.position.topCenter");
    public string CropPositionTopRightText => T("crop.position.topRight");
    public string CropPositionLeftCenterText => T("crop.position.leftCenter");
    public string CropPositionCenterText => T("crop.position.center");
    public string CropPositionRightCenterText => T("crop.position.rightCenter");
    public string CropPositionBottomLeftText => T("crop.position.bottomLeft");
    public string CropPositionBottomCenterText => T("crop.position.bottomCenter");
    public string CropPositionBottomRightText => T("crop.position.bottomRight");
    public string CropSizeText => T("crop.size");
    public string CropSizeHintText => T("crop.sizeHint");
    /// <summary>
    /// The auto position label and the position hint use their own keys and have no brush
    /// properties of their own in this file.
    /// </summary>
    public string CropPositionAutoText => T("crop.position.auto");
    public string CropPositionHintText => T("crop.position.hint");
    /// <summary>
    /// Label and hint for padding when the image is smaller than the crop, followed by the pad
    /// color label.
    /// </summary>
    public string CropPadWhenSmallerText => T("crop.padWhenSmaller");
    public string CropPadWhenSmallerHintText => T("crop.padWhenSmaller.hint");
    public string CropPadColorText => T("crop.padColor");
    public string CropOutputText => T("crop.output");
    public string CropQualityText => T("crop.quality");
    public string CropQualityHintText => T("crop.quality.hint");
    /// <summary>
    /// Same forwarding as ResizeMetadataText, so the crop panel shares the convert.metadata key.
    /// </summary>
    public string CropMetadataText => CompressionMetadataText;

    /// <summary>
    /// Convert panel labels; several are format-specific (PNG compression level, GIF colors and
    /// dither, TIFF compression) alongside general ones such as quality, effort and lossless.
    /// </summary>
    public string TargetFormatText => T("convert.targetFormat");
    public string ConvertQualityText => T("convert.quality");
    public string ConvertPngCompressionLevelText => T("convert.png.compressionLevel");
    public string ConvertGifColorsText => T("convert.gif.colors");
    public string ConvertGifDitherText => T("convert.gif.dither");
    public string ConvertEffortText => T("convert.effort");
    public string ConvertLosslessText => T("convert.lossless");
    public string ConvertTiffCompressionText => T("convert.tiff.compression");
    public string ConvertQualityHintText => T("convert.quality.hint");
    public string ConvertOutputText => T("convert.output");
    /// <summary>
    /// These four forward to the compression metadata properties, so convert and compression share
    /// the label and all three option texts.
    /// </summary>
    public string ConvertMetadataText => CompressionMetadataText;
    public string ConvertMetadataAllText => CompressionMetadataAllText;
    public string ConvertMetadataColorProfileText => CompressionMetadataColorProfileText;
    public string ConvertMetadataNoneText => CompressionMetadataNoneText;
    /// <summary>
    /// Unlike the other convert metadata texts, the hint reads its own key, so it can differ from
    /// CompressionMetadataHintText.
    /// </summary>
    public string ConvertMetadataHintText => T("convert.metadata.hint");
    public string ConvertBackgroundColorText => T("convert.backgroundColor");
    /// <summary>
    /// Label and hint for re-encoding when the source already has the target format.
    /// </summary>
    public string ConvertReencodeSameFormatText => T("convert.reencodeSameFormat");
    public string ConvertReencodeSameFormatHintText => T("convert.reencodeSameFormat.hint");

    /// <summary>
    /// Watermark labels; the doubled name WatermarkTypeTextText is the label for the "text" type
    /// option (key watermark.type.text), while WatermarkTextText is the label for the text content
    /// field.
    /// </summary>
    public string WatermarkTypeText => T("watermark.type");
    public string WatermarkTypeTextText => T("watermark.type.text");
    public string WatermarkTypeImageText => T("watermark.type.image");
    public string WatermarkContentText => T("watermark.content");
    public string WatermarkTextText => T("watermark.text");
    public string WatermarkFontText => T("watermark.font");
    public string WatermarkColorText => T("watermark.color");
    public string WatermarkImageText => T("watermark.image");
    public string ChooseWatermarkImageText => T("watermark.image.choose");
    public string WatermarkLayoutText => T("watermark.layout");
    public string WatermarkSingleText => T("watermark.layout.single");
    public string WatermarkTileText => T("watermark.layout.tile");
    public string WatermarkPositionText => T("watermark.position");
    /// <summary>
    /// Five position labels; the watermark brush properties below take the same five names
    /// ("TopLeft", "TopRight", "Center", "BottomLeft", "BottomRight").
    /// </summary>
    public string WatermarkTopLeftText => T("watermark.position.topLeft");
    public string WatermarkTopRightText => T("watermark.position.topRight");
    public string WatermarkCenterText => T("watermark.position.center");
    public string WatermarkBottomLeftText => T("watermark.position.bottomLeft");
    public string WatermarkBottomRightText => T("watermark.position.bottomRight");
    public string WatermarkOpacityText => T("watermark.opacity");
    public string WatermarkSizeText => T("watermark.size");
    public string WatermarkTileSpacingText => T("watermark.tileSpacing");
    public string WatermarkSizeHintText => T("watermark.sizeHint");
    /// <summary>
    /// Background-removal labels: output choice (transparent or solid color), quality (standard or
    /// high), color and hints.
    /// </summary>
    public string BackgroundRemovalOutputText => T("removeBackground.output");
    public string BackgroundRemovalTransparentText => T("removeBackground.output.transparent");
    public string BackgroundRemovalSolidText => T("removeBackground.output.solid");
    public string BackgroundRemovalQualityText => T("removeBackground.quality");
    public string BackgroundRemovalStandardText => T("removeBackground.quality.standard");
    public string BackgroundRemovalHighText => T("removeBackground.quality.high");
    public string BackgroundRemovalQualityHintText => T("removeBackground.qualityHint");
    public string BackgroundRemovalColorText => T("removeBackground.color");
    public string BackgroundRemovalHintText => T("removeBackground.hint");
    /// <summary>
    /// Watermark-removal quality and cleanup labels; the general removal hint is defined separately
    /// at the end of the string group.
    /// </summary>
    public string WatermarkRemovalQualityText => T("removeWatermark.quality");
    public string WatermarkRemovalStandardText => T("removeWatermark.quality.standard");
    public string WatermarkRemovalDetailedText => T("removeWatermark.quality.detailed");
    public string WatermarkRemovalQualityHintText => T("removeWatermark.qualityHint");
    public string WatermarkRemovalCleanupText => T("removeWatermark.cleanup");
    public string WatermarkRemovalConservativeText => T("removeWatermark.cleanup.conservative");
    public string WatermarkRemovalBalancedText => T("removeWatermark.cleanup.balanced");
    public string WatermarkRemovalStrongText => T("removeWatermark.cleanup.strong");
    public string WatermarkRemovalCleanupHintText => T("removeWatermark.cleanupHint");
    /// <summary>
    /// Upscaling labels for the 2x and 4x scale options, the standard and detailed quality options
    /// and their hints.
    /// </summary>
    public string UpscalingScaleText => T("upscale.scale");
    public string Upscaling2XText => T("upscale.scale.2x");
    public string Upscaling4XText => T("upscale.scale.4x");
    public string UpscalingScaleHintText => T("upscale.scaleHint");
    public string UpscalingQualityText => T("upscale.quality");
    public string UpscalingStandardText => T("upscale.quality.standard");
    public string UpscalingDetailedText => T("upscale.quality.detailed");
    public string UpscalingQualityHintText => T("upscale.qualityHint");
    public string UpscalingHintText => T("upscale.hint");
    /// <summary>
    /// Pixel-art labels start here and continue through the processing-frames options, grouped as
    /// basic settings, detail, then advanced options.
    /// </summary>
    public string PixelArtBasicText => T("pixelArt.basic");
    public string PixelArtPixelSizeText => T("pixelArt.pixelSize");
    public string PixelArtColorCountText => T("pixelArt.colorCount");
    public string PixelArtDetailText => T("pixelArt.detail");
    public string PixelArtSmoothText => T("pixelArt.detail.smooth");
    public string PixelArtSharpText => T("pixelArt.detail.sharp");
    public string PixelArtAdvancedText => T("pixelArt.advanced");
    public string PixelArtDitheringText => T("pixelArt.dithering");
    public string PixelArtDitheringHintText => T("pixelArt.dithering.hint");
    /// <summary>
    /// Dithering method labels; the Bayer coarse and fine variants and blue noise are defined
    /// further down with their own keys.
    /// </summary>
    public string PixelArtDitheringFloydSteinbergText => T("pixelArt.dithering.floydSteinberg");
    public string PixelArtDitheringAtkinsonText => T("pixelArt.dithering.atkinson");
    public string PixelArtDitheringBayerText => T("pixelArt.dithering.bayer");
    public string PixelArtDitheringStrengthText => T("pixelArt.ditheringStrength");
    public string PixelArtDitheringStrengthHintText => T("pixelArt.ditheringStrength.hint");
    public string PixelArtOutlineText => T("pixelArt.outline");
    public string PixelArtOutlineHintText => T("pixelArt.outline.hint");
    public string PixelArtOutlineWidthText => T("pixelArt.outlineWidth");
    public string PixelArtOutlineWidthHintText => T("pixelArt.outlineWidth.hint");
    public string PixelArtOutputFormatText => T("pixelArt.outputFormat");
    public string PixelArtOutputFormatHintText => T("pixelArt.outputFormat.hint");
    public string PixelArtUseCustomColorText => T("pixelArt.customColor.enabled");
    public string PixelArtCustomColorText => T("pixelArt.customColor");
    /// <summary>
    /// This label's key is a generic option entry rather than one tied to a single pixel-art
    /// setting.
    /// </summary>
    public string PixelArtNoneText => T("pixelArt.option.none");
    public string PixelArtOutlineBlackText => T("pixelArt.outline.black");
    public string PixelArtOutlineDarkText => T("pixelArt.outline.dark");
    public string PixelArtOutlineColoredText => T("pixelArt.outline.colored");
    /// <summary>
    /// Output scale labels: keep original size or output at the grid size, plus hint.
    /// </summary>
    public string PixelArtOutputScaleText => T("pixelArt.outputScale");
    public string PixelArtOutputScaleOriginalText => T("pixelArt.outputScale.original");
    public string PixelArtOutputScaleGridText => T("pixelArt.outputScale.grid");
    public string PixelArtOutputScaleHintText => T("pixelArt.outputScale.hint");
    public string PixelArtSamplingText => T("pixelArt.sampling");
    public string PixelArtSamplingAverageText => T("pixelArt.sampling.average");
    public string PixelArtSamplingDominantText => T("pixelArt.sampling.dominant");
    public string PixelArtSamplingHintText => T("pixelArt.sampling.hint");
    public string PixelArtOutlineScopeText => T("pixelArt.outlineScope");
    public string PixelArtOutlineScopeSubjectText => T("pixelArt.outlineScope.subject");
    public string PixelArtOutlineScopeShapesText => T("pixelArt.outlineScope.shapes");
    public string PixelArtOutlineScopeBothText => T("pixelArt.outlineScope.both");
    public string PixelArtOutlineScopeHintText => T("pixelArt.outlineScope.hint");
    /// <summary>
    /// Palette source labels (auto, theme, preset, custom) and the import, export and file-type
    /// labels for palette files.
    /// </summary>
    public string PixelArtPaletteText => T("pixelArt.palette");
    public string PixelArtPaletteAutoText => T("pixelArt.palette.auto");
    public string PixelArtPaletteThemeText => T("pixelArt.palette.theme");
    public string PixelArtPalettePresetText => T("pixelArt.palette.preset");
    public string PixelArtPaletteCustomText => T("pixelArt.palette.custom");
    public string PixelArtPaletteHintText => T("pixelArt.palette.hint");
    public string PixelArtPaletteImportText => T("pixelArt.palette.import");
    public string PixelArtPaletteExportText => T("pixelArt.palette.export");
    public string PixelArtPaletteFileTypeText => T("pixelArt.palette.fileType");
    public string PixelArtDitheringBayerCoarseText => T("pixelArt.dithering.bayerCoarse");
    public string PixelArtDitheringBayerFineText => T("pixelArt.dithering.bayerFine");
    public string PixelArtDitheringBlueNoiseText => T("pixelArt.dithering.blueNoise");
    public string PixelArtCleanupText => T("pixelArt.cleanup");
    public string PixelArtCleanupHintText => T("pixelArt.cleanup.hint");
    /// <summary>
    /// Alpha threshold and all-frames labels, each with a paired hint key.
    /// </summary>
    public string PixelArtAlphaThresholdText => T("pixelArt.alphaThreshold");
    public string PixelArtAlphaThresholdHintText => T("pixelArt.alphaThreshold.hint");
    public string PixelArtProcessAllFramesText => T("pixelArt.processAllFrames");
    public string PixelArtProcessAllFramesHintText => T("pixelArt.processAllFrames.hint");
    /// <summary>
    /// The general watermark-removal hint sits here, apart from the other removal labels, but reads
    /// from the same removeWatermark. key prefix.
    /// </summary>
    public string WatermarkRemovalHintText => T("removeWatermark.hint");

    /// <summary>
    /// Each crop position has three brushes: background here, foreground and hover background
    /// below, all passing the same nine literal names; adding a position means adding one property
    /// to each group and a name the three factory methods accept.
    /// </summary>
    public IBrush TopLeftCropPositionBackground => CreateCropPositionBackground("TopLeft");
    public IBrush TopCenterCropPositionBackground => CreateCropPositionBackground("TopCenter");
    public IBrush TopRightCropPositionBackground => CreateCropPositionBackground("TopRight");
    public IBrush LeftCenterCropPositionBackground => CreateCropPositionBackground("LeftCenter");
    public IBrush CenterCropPositionBackground => CreateCropPositionBackground("Center");
    public IBrush RightCenterCropPositionBackground => CreateCropPositionBackground("RightCenter");
    public IBrush BottomLeftCropPositionBackground => CreateCropPositionBackground("BottomLeft");
    public IBrush BottomCenterCropPositionBackground => CreateCropPositionBackground("BottomCenter");
    public IBrush BottomRightCropPositionBackground => CreateCropPositionBackground("BottomRight");
    /// <summary>
    /// Foreground brushes for the same nine positions; each getter re-runs the factory call on
    /// every read, so the result reflects the current state at that moment.
    /// </summary>
    public IBrush TopLeftCropPositionForeground => CreateCropPositionForeground("TopLeft");
    public IBrush TopCenterCropPositionForeground => CreateCropPositionForeground("TopCenter");
    public IBrush TopRightCropPositionForeground => CreateCropPositionForeground("TopRight");
    public IBrush LeftCenterCropPositionForeground => CreateCropPositionForeground("LeftCenter");
    public IBrush CenterCropPositionForeground => CreateCropPositionForeground("Center");
    public IBrush RightCenterCropPositionForeground => CreateCropPositionForeground("RightCenter");
    public IBrush BottomLeftCropPositionForeground => CreateCropPositionForeground("BottomLeft");
    public IBrush BottomCenterCropPositionForeground => CreateCropPositionForeground("BottomCenter");
    public IBrush BottomRightCropPositionForeground => CreateCropPositionForeground("BottomRight");

    /// <summary>
    /// Hover background brushes for the nine crop positions, using the same names as the two groups
    /// above.
    /// </summary>
    public IBrush TopLeftCropPositionHoverBackground => CreateCropPositionHoverBackground("TopLeft");
    public IBrush TopCenterCropPositionHoverBackground => CreateCropPositionHoverBackground("TopCenter");
    public IBrush TopRightCropPositionHoverBackground => CreateCropPositionHoverBackground("TopRight");
    public IBrush LeftCenterCropPositionHoverBackground => CreateCropPositionHoverBackground("LeftCenter");
    public IBrush CenterCropPositionHoverBackground => CreateCropPositionHoverBackground("Center");
    public IBrush RightCenterCropPositionHoverBackground => CreateCropPositionHoverBackground("RightCenter");
    public IBrush BottomLeftCropPositionHoverBackground => CreateCropPositionHoverBackground("BottomLeft");
    public IBrush BottomCenterCropPositionHoverBackground => CreateCropPositionHoverBackground("BottomCenter");
    public IBrush BottomRightCropPositionHoverBackground => CreateCropPositionHoverBackground("BottomRight");

    /// <summary>
    /// Watermark position brushes take five names, not nine, matching the five watermark position
    /// labels.
    /// </summary>
    public IBrush TopLeftWatermarkPositionBackground => CreateWatermarkPositionBackground("TopLeft");
    public IBrush TopRightWatermarkPositionBackground => CreateWatermarkPositionBackground("TopRight");
    public IBrush CenterWatermarkPositionBackground => CreateWatermarkPositionBackground("Center");
    public IBrush BottomLeftWatermarkPositionBackground => CreateWatermarkPositionBackground("BottomLeft");
    public IBrush BottomRightWatermarkPositionBackground => CreateWatermarkPositionBackground("BottomRight");
    /// <summary>
    /// Foreground brushes for the same five watermark positions.
    /// </summary>
    public IBrush TopLeftWatermarkPositionForeground => CreateWatermarkPositionForeground("TopLeft");
    public IBrush TopRightWatermarkPositionForeground => CreateWatermarkPositionForeground("TopRight");
    public IBrush CenterWatermarkPositionForeground => CreateWatermarkPositionForeground("Center");
    public IBrush BottomLeftWatermarkPositionForeground => CreateWatermarkPositionForeground("BottomLeft");
    public IBrush BottomRightWatermarkPositionForeground => CreateWatermarkPositionForeground("BottomRight");

    /// <summary>
    /// Hover background brushes for the five watermark positions.
    /// </summary>
    public IBrush TopLeftWatermarkPositionHoverBackground => CreateWatermarkPositionHoverBackground("TopLeft");
    public IBrush TopRightWatermarkPositionHoverBackground => CreateWatermarkPositionHoverBackground("TopRight");
    public IBrush CenterWatermarkPositionHoverBackground => CreateWatermarkPositionHoverBackground("Center");
    public IBrush BottomLeftWatermarkPositionHoverBackground => CreateWatermarkPositionHoverBackground("BottomLeft");
    public IBrush BottomRightWatermarkPositionHoverBackground => CreateWatermarkPositionHoverBackground("BottomRight");
    /// <summary>
    /// Each target format gets its own brush from its own uppercase name; spelling variants are
    /// passed as separate strings (JPEG and JPG, TIFF and TIF, HEIC and HEIF, JP2 and J2K), so each
    /// variant's button is styled from its own name.
    /// </summary>
    public IBrush JpegConvertFormatBackground => CreateConvertFormatBackground("JPEG");
    public IBrush JpgConvertFormatBackground => CreateConvertFormatBackground("JPG");
    public IBrush PngConvertFormatBackground => CreateConvertFormatBackground("PNG");
    public IBrush GifConvertFormatBackground => CreateConvertFormatBackground("GIF");
    public IBrush WebpConvertFormatBackground => CreateConvertFormatBackground("WEBP");
    public IBrush AvifConvertFormatBackground => CreateConvertFormatBackground("AVIF");
    public IBrush HeicConvertFormatBackground => CreateConvertFormatBackground("HEIC");
    public IBrush HeifConvertFormatBackground => CreateConvertFormatBackground("HEIF");
    public IBrush TiffConvertFormatBackground => CreateConvertFormatBackground("TIFF");
    public IBrush TifConvertFormatBackground => CreateConvertFormatBackground("TIF");
    public IBrush BmpConvertFormatBackground => CreateConvertFormatBackground("BMP");
    public IBrush SvgConvertFormatBackground => CreateConvertFormatBackground("SVG");
    public IBrush Jp2ConvertFormatBackground => CreateConvertFormatBackground("JP2");
    public IBrush J2kConvertFormatBackground => CreateConvertFormatBackground("J2K");
    public IBrush JxlConvertFormatBackground => CreateConvertFormatBackground("JXL");
    /// <summary>
    /// When PdfConversionNeedsLicenseActivation is true, this returns a fixed-color SolidColorBrush
    /// at opacity 1 instead of calling CreateConvertFormatBackground, so the PDF background ignores
    /// whatever the factory would return for "PDF"; a new brush is allocated on each read in that
    /// case.
    /// </summary>
    public IBrush PdfConvertFormatBackground => PdfConversionNeedsLicenseActivation
        ? new SolidColorBrush(Color.Parse("#EEF1F4"), 1)
        : CreateConvertFormatBackground("PDF");
    /// <summary>
    /// Foreground brushes use the same uppercase format names as the background group above, so a
    /// format's background and foreground are looked up with the same string.
    /// </summary>
    public IBrush JpegConvertFormatForeground => CreateConvertFormatForeground("JPEG");
    public IBrush JpgConvertFormatForeground => CreateConvertFormatForeground("JPG");
    public IBrush PngConvertFormatForeground => CreateConvertFormatForeground("PNG");
    public IBrush GifConvertFormatForeground => CreateConvertFormatForeground("GIF");
    public IBrush WebpConvertFormatForeground => CreateConvertFormatForeground("WEBP");
    public IBrush AvifConvertFormatForeground => CreateConvertFormatForeground("AVIF");
    /// <summary>
    /// HEIC's foreground, like its background, is keyed by the string "HEIC" and is separate from
    /// HEIF's.
    /// </summary>
    public IBrush HeicConvertFormatForeground => CreateConvertFormatForeground("HEIC");
}
