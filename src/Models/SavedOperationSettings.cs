/*
 * Holds one immutable set of option values for each image operation, grouped by name prefix:
 * per-format compression, resize, crop, conversion, watermark, background and watermark removal,
 * upscaling and pixel art. Every property is init-only and all but one have an initializer, so
 * `new SavedOperationSettings()` already carries a full default set, and a changed copy is made
 * with a with-expression. As a record, two instances are equal when each property compares equal.
 * Several sizes and dimensions are kept as text such as "800" rather than as numbers.
 */
namespace PicSmaller.Models;

public sealed record SavedOperationSettings
{
    /// <summary>
    /// The active operation is plain text, not an enum, so this record accepts any string;
    /// "Compress" is only the literal default.
    /// </summary>
    public string ActiveFunction { get; init; } = "Compress";
    public double JpegQuality { get; init; } = 85;
    /// <summary>
    /// A bool without an initializer, like this one, starts as false; among all the bools here only
    /// ResizeOnlyShrink and ConvertGifDither start as true.
    /// </summary>
    public bool JpegExtremeMode { get; init; }
    public double PngQuality { get; init; } = 65;
    /// <summary>
    /// Counts such as PngColors and GifColors are double, while PixelArtColorCount is int, so a
    /// fractional color count can be stored here but not there.
    /// </summary>
    public double PngColors { get; init; } = 256;
    public double PngSpeed { get; init; } = 4;
    public bool PngExtremeMode { get; init; }
    public double GifColors { get; init; } = 128;
    public double GifLossy { get; init; } = 20;
    public double GifOptimizeLevel { get; init; } = 2;
    public double WebpQuality { get; init; } = 80;
    public double WebpEffort { get; init; } = 4;
    public bool WebpLossless { get; init; }
    public double AvifQuality { get; init; } = 60;
    public double AvifEffort { get; init; } = 4;
    public bool AvifLossless { get; init; }
    public double HeifQuality { get; init; } = 45;
    public double JxlQuality { get; init; } = 65;
    public string TiffCompression { get; init; } = "deflate";
    public double TiffQuality { get; init; } = 85;
    public double PdfImageQuality { get; init; } = 75;
    public bool PngLossless { get; init; }
    public bool GifLossless { get; init; }
    public string JpegChroma { get; init; } = "Auto";
    public string CompressionMetadata { get; init; } = "ColorProfile";
    public bool CompressionTargetSizeEnabled { get; init; }
    /// <summary>
    /// The target size is the text "500", not a number; nothing in this record checks that it
    /// parses or is positive, and it is stored whether or not CompressionTargetSizeEnabled is set.
    /// </summary>
    public string CompressionTargetSizeKilobytes { get; init; } = "500";
    public string CompressionPreset { get; init; } = "Custom";
    public string ResizeMethod { get; init; } = "SetLong";
    /// <summary>
    /// Width, height, short side, long side, ratio parts and percent are all strings, so "800" and
    /// "0800" are different values under record equality.
    /// </summary>
    public string ResizeWidth { get; init; } = "800";
    public string ResizeHeight { get; init; } = "600";
    public string ResizeShort { get; init; } = "400";
    public string ResizeLong { get; init; } = "800";
    public string ResizeRatioWidth { get; init; } = "16";
    public string ResizeRatioHeight { get; init; } = "9";
    public bool ResizeOnlyShrink { get; init; } = true;
    public string ResizePercent { get; init; } = "50";
    public string ResizeFit { get; init; } = "Cover";
    public string ResizeRatioFit { get; init; } = "Crop";
    /// <summary>
    /// Colors are stored as text like "#FFFFFF"; this record does not check the format.
    /// </summary>
    public string ResizePadColor { get; init; } = "#FFFFFF";
    public string ResizeResampling { get; init; } = "Auto";
    public double ResizeQuality { get; init; } = 92;
    public string ResizeMetadata { get; init; } = "ColorProfile";
    public string CropPosition { get; init; } = "Center";
    public string CropMode { get; init; } = "Size";
    public string CropRatioPreset { get; init; } = "1:1";
    public string CropRatioWidth { get; init; } = "1";
    public string CropRatioHeight { get; init; } = "1";
    public string CropWidth { get; init; } = "400";
    public string CropHeight { get; init; } = "300";
    public bool CropPadWhenSmaller { get; init; }
    public string CropPadColor { get; init; } = "#FFFFFF";
    public double CropQuality { get; init; } = 92;
    public string CropMetadata { get; init; } = "ColorProfile";
    /// <summary>
    /// The target format is an uppercase name; a different spelling is simply a different string.
    /// </summary>
    public string TargetFormat { get; init; } = "JPEG";
    public double ConvertJpegQuality { get; init; } = 85;
    public double ConvertPngCompressionLevel { get; init; } = 6;
    public double ConvertGifColors { get; init; } = 256;
    public bool ConvertGifDither { get; init; } = true;
    public double ConvertWebpQuality { get; init; } = 80;
    public double ConvertWebpEffort { get; init; } = 4;
    public bool ConvertWebpLossless { get; init; }
    public double ConvertAvifQuality { get; init; } = 60;
    public double ConvertAvifEffort { get; init; } = 4;
    public bool ConvertAvifLossless { get; init; }
    public double ConvertHeifQuality { get; init; } = 45;
    public string ConvertTiffCompression { get; init; } = "deflate";
    public double ConvertTiffQuality { get; init; } = 85;
    public double ConvertJpeg2000Quality { get; init; } = 90;
    public double ConvertJxlQuality { get; init; } = 90;
    public string ConvertMetadata { get; init; } = "ColorProfile";
    public string ConvertBackgroundColor { get; init; } = "#FFFFFF";
    public bool ConvertReencodeSameFormat { get; init; }
    public string WatermarkType { get; init; } = "Text";
    /// <summary>
    /// Watermark text and font family start as empty strings rather than null.
    /// </summary>
    public string WatermarkText { get; init; } = string.Empty;
    public string WatermarkFontFamily { get; init; } = string.Empty;
    public string WatermarkTextColor { get; init; } = "#FFFFFF";
    /// <summary>
    /// WatermarkImagePath is the only nullable property and has no initializer, so it stays null
    /// until set.
    /// </summary>
    public string? WatermarkImagePath { get; init; }
    public string WatermarkLayout { get; init; } = "Single";
    public string WatermarkPosition { get; init; } = "BottomRight";
    public double WatermarkOpacity { get; init; } = 35;
    public double WatermarkSizePercent { get; init; } = 10;
    public double WatermarkTileSpacing { get; init; } = 100;
    public string BackgroundRemovalMode { get; init; } = "Transparent";
    public string BackgroundRemovalQualityMode { get; init; } = "Standard";
    public string BackgroundRemovalColor { get; init; } = "#FFFFFF";
    public string WatermarkRemovalQualityMode { get; init; } = "Standard";
    public string WatermarkRemovalCleanupStrength { get; init; } = "Balanced";
    /// <summary>
    /// UpscalingScale is an int, so only whole factors such as the default 2 can be held.
    /// </summary>
    public int UpscalingScale { get; init; } = 2;
    public string UpscalingQualityMode { get; init; } = "Standard";
    public double PixelArtPixelSize { get; init; } = 8;
    public int PixelArtColorCount { get; init; } = 32;
    public bool PixelArtUseCustomColor { get; init; }
    public string PixelArtCustomColor { get; init; } = "#008A70";
    public double PixelArtDetail { get; init; } = 50;
    public string PixelArtDithering { get; init; } = "None";
    public double PixelArtDitheringStrength { get; init; } = 50;
    public string PixelArtOutline { get; init; } = "None";
    public int PixelArtOutlineWidth { get; init; } = 1;
    public string PixelArtOutputFormat { get; init; } = "PNG";
    public string PixelArtOutputScale { get; init; } = "Original";
    public string PixelArtSampling { get; init; } = "Dominant";
    public string PixelArtOutlineScope { get; init; } = "Both";
    public string PixelArtPaletteMode { get; init; } = "Auto";
    public string PixelArtPalettePreset { get; init; } = "Pico8";
    /// <summary>
    /// The palette defaults to an empty array. Record equality compares arrays by reference, so two
    /// instances with equal colors in separate arrays are not equal, and a with-expression copies
    /// the reference, so both copies share one array.
    /// </summary>
    public string[] PixelArtPaletteColors { get; init; } = [];
    public string PixelArtPaletteName { get; init; } = string.Empty;
    public double PixelArtAlphaThreshold { get; init; } = 50;
    public bool PixelArtCleanupIsolatedPixels { get; init; }
    /// <summary>
    /// This bool, like the two before it in the pixel-art group, starts as false.
    /// </summary>
    public bool PixelArtProcessAllFrames { get; init; }
}
