/*
 * Two immutable records: one carries per-format encoder settings for converting an image, the
 * other the converted output's path, dimensions and animation flag.
 */
namespace PicSmaller.Models;

public sealed record ImageConversionOptions(
    string TargetFormat,
    int JpegQuality,
    int PngCompressionLevel,
    int GifColors,
    bool GifDither,
    int WebpQuality,
    int WebpEffort,
    bool WebpLossless,
    int AvifQuality,
    int AvifEffort,
    bool AvifLossless,
    int HeifQuality,
    string TiffCompression,
    int TiffQuality)
{
    /// <summary>
    /// Unlike the positional settings, these init-only properties have defaults, so callers may
    /// leave them out.
    /// </summary>
    public int Jpeg2000Quality { get; init; } = 90;
    public int JxlQuality { get; init; } = 90;
    public string Metadata { get; init; } = "ColorProfile";
    public string BackgroundColor { get; init; } = "#FFFFFF";
    public bool ReencodeSameFormat { get; init; }
}

public sealed record ImageConversionResult(
    string OutputPath,
    int Width,
    int Height,
    bool IsAnimated);
