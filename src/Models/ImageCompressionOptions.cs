/*
 * Bundles per-format compression settings into one immutable record. Every positional parameter
 * must be given except the PDF image quality, which defaults to 75.
 */
namespace PicSmaller.Models;

public sealed record ImageCompressionOptions(
    int JpegQuality,
    bool JpegExtremeMode,
    int PngQuality,
    int PngColors,
    int PngSpeed,
    bool PngExtremeMode,
    int GifColors,
    int GifLossy,
    int GifOptimizeLevel,
    int WebpQuality,
    int WebpEffort,
    bool WebpLossless,
    int AvifQuality,
    int AvifEffort,
    bool AvifLossless,
    int HeifQuality,
    int JxlQuality,
    string TiffCompression,
    int TiffQuality,
    int PdfImageQuality = 75)
{
    /// <summary>
    /// These init-only settings sit outside the constructor. Callers set them through an object
    /// initializer or a with expression; otherwise the defaults shown here apply.
    /// </summary>
    public bool PngLossless { get; init; } = false;
    public bool GifLossless { get; init; } = false;
    public string JpegChroma { get; init; } = "Auto";
    public string Metadata { get; init; } = "ColorProfile";
    public bool TargetSizeEnabled { get; init; } = false;
    public int TargetSizeKilobytes { get; init; } = 500;
}
