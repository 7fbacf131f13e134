/*
 * Holds the view model's shared static settings: two sets of property names, worker-count limits
 * derived from the processor count, and string comparers for paths and overwrite targets. It also
 * declares a record that bundles one processed file's path, format, dimensions, size, per-field
 * change directions, operation and status keys. All fields are computed once when the type
 * initializes and are read-only afterwards, so every instance sees the same values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.ML.OnnxRuntime;
using PicSmaller.Models;
using PicSmaller.Services;
using AvaloniaApplication = Avalonia.Application;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Groups the per-format compression settings (JPEG, PNG, GIF, WebP, AVIF, HEIF, JXL, TIFF)
    /// with the metadata and target-size options. The entries come from nameof, so renaming a
    /// property keeps the set in step. The set uses the default comparer, which is ordinal and
    /// case-sensitive, so a lookup must use the exact property name.
    /// </summary>
    private static readonly HashSet<string> CompressionPresetDrivenProperties =
    [
        nameof(JpegQuality),
        nameof(JpegChroma),
        nameof(PngQuality),
        nameof(PngColors),
        nameof(PngLossless),
        nameof(GifColors),
        nameof(GifLossy),
        nameof(GifLossless),
        nameof(WebpQuality),
        nameof(WebpLossless),
        nameof(AvifQuality),
        nameof(AvifLossless),
        nameof(HeifQuality),
        nameof(JxlQuality),
        nameof(TiffCompression),
        nameof(TiffQuality),
        nameof(CompressionMetadata),
        nameof(CompressionTargetSizeEnabled),
        nameof(CompressionTargetSizeKilobytes)
    ];

    /// <summary>
    /// Half the logical processors, clamped to the range 1 to 4. With 8 processors this gives 4.
    /// With 16 it is 8, capped to 4. With 2 it gives 1. With 1 processor, integer division yields
    /// 0, and Math.Max raises it to 1 so there is always at least one worker.
    /// </summary>
    private static readonly int MetadataReadConcurrency =
        Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

    /// <summary>
    /// The processor count, capped at 6 and never below 1. With 4 processors this gives 4, and with
    /// 12 it gives 6. This allows more parallel work than the metadata limit above.
    /// </summary>
    private static readonly int OperationConcurrency =
        Math.Max(1, Math.Min(Environment.ProcessorCount, 6));

    /// <summary>
    /// Ignores case only on Windows and compares paths exactly elsewhere. On Linux, "Photo.jpg" and
    /// "photo.jpg" are therefore treated as two different paths.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// Applies the same platform rule as PathComparer, for APIs that take a StringComparison rather
    /// than a comparer. Keep the two in step so that set lookups and direct string comparisons
    /// agree on what counts as the same path.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Always ignores case, whatever the platform, unlike PathComparer. Even on Linux, "OUT.png"
    /// and "out.png" count as one target here.
    /// </summary>
    private static readonly StringComparer OverwriteTargetComparer =
        StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Lists the operation settings by nameof: the active function, every entry of
    /// CompressionPresetDrivenProperties, the compression preset itself, and the resize, crop,
    /// convert, watermark, background-removal, watermark-removal, upscaling and pixel-art options.
    /// A property left out of this set is not matched by a membership test against it.
    /// </summary>
    private static readonly HashSet<string> PersistedOperationPropertyNames =
    [
        nameof(ActiveFunction),
        nameof(JpegQuality),
        nameof(PngQuality),
        nameof(PngColors),
        nameof(GifColors),
        nameof(GifLossy),
        nameof(WebpQuality),
        nameof(WebpLossless),
        nameof(AvifQuality),
        nameof(AvifLossless),
        nameof(HeifQuality),
        nameof(JxlQuality),
        nameof(TiffCompression),
        nameof(TiffQuality),
        nameof(PdfImageQuality),
        nameof(PngLossless),
        nameof(GifLossless),
        nameof(JpegChroma),
        nameof(CompressionMetadata),
        nameof(CompressionTargetSizeEnabled),
        nameof(CompressionTargetSizeKilobytes),
        nameof(CompressionPreset),
        nameof(ResizeMethod),
        nameof(ResizeWidth),
        nameof(ResizeHeight),
        nameof(ResizeShort),
        nameof(ResizeLong),
        nameof(ResizeRatioWidth),
        nameof(ResizeRatioHeight),
        nameof(ResizeOnlyShrink),
        nameof(ResizePercent),
        nameof(ResizeFit),
        nameof(ResizeRatioFit),
        nameof(ResizePadColor),
        nameof(ResizeResampling),
        nameof(ResizeQuality),
        nameof(ResizeMetadata),
        nameof(CropPosition),
        nameof(CropMode),
        nameof(CropRatioPreset),
        nameof(CropRatioWidth),
        nameof(CropRatioHeight),
        nameof(CropWidth),
        nameof(CropHeight),
        nameof(CropPadWhenSmaller),
        nameof(CropPadColor),
        nameof(CropQuality),
        nameof(CropMetadata),
        nameof(TargetFormat),
        nameof(ConvertJpegQuality),
        nameof(ConvertPngCompressionLevel),
        nameof(ConvertGifColors),
        nameof(ConvertGifDither),
        nameof(ConvertWebpQuality),
        nameof(ConvertWebpLossless),
        nameof(ConvertAvifQuality),
        nameof(ConvertAvifLossless),
        nameof(ConvertHeifQuality),
        nameof(ConvertTiffCompression),
        nameof(ConvertTiffQuality),
        nameof(ConvertJpeg2000Quality),
        nameof(ConvertJxlQuality),
        nameof(ConvertMetadata),
        nameof(ConvertBackgroundColor),
        nameof(ConvertReencodeSameFormat),
        nameof(WatermarkType),
        nameof(WatermarkText),
        nameof(WatermarkFontFamily),
        nameof(WatermarkTextColor),
        nameof(WatermarkImagePath),
        nameof(WatermarkLayout),
        nameof(WatermarkPosition),
        nameof(WatermarkOpacity),
        nameof(WatermarkSizePercent),
        nameof(WatermarkTileSpacing),
        nameof(BackgroundRemovalMode),
        nameof(BackgroundRemovalQualityMode),
        nameof(BackgroundRemovalColor),
        nameof(WatermarkRemovalQualityMode),
        nameof(WatermarkRemovalCleanupStrength),
        nameof(UpscalingScale),
        nameof(UpscalingQualityMode),
        nameof(PixelArtPixelSize),
        nameof(PixelArtColorCount),
        nameof(PixelArtUseCustomColor),
        nameof(PixelArtCustomColor),
        nameof(PixelArtDetail),
        nameof(PixelArtDithering),
        nameof(PixelArtDitheringStrength),
        nameof(PixelArtOutline),
        nameof(PixelArtOutlineWidth),
        nameof(PixelArtOutputFormat),
        nameof(PixelArtOutputScale),
        nameof(PixelArtSampling),
        nameof(PixelArtPaletteMode),
        nameof(PixelArtPalettePreset),
        nameof(PixelArtPaletteName),
        nameof(PixelArtAlphaThreshold),
        nameof(PixelArtCleanupIsolatedPixels),
        nameof(PixelArtProcessAllFrames)
    ];


    private sealed partial record ProcessedResultSnapshot(
        string Path,
        string Format,
        string Dimensions,
        long Bytes,
        string Size,
        bool IsAnimated,
        int FormatChangeDirection,
        int DimensionsChangeDirection,
        int SizeChangeDirection,
        string Operation,
        ImageContentMapping ContentMapping,
        bool KeptOriginal,
        string StatusKey,
        string OperationInfoKey,
        string? OperationInfoParameterName,
        string OperationInfoParameterValue);
}
