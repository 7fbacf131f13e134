/*
 * Immutable records carry settings into image resize and upscaling operations and carry their
 * outputs and tile progress back.
 */
namespace PicSmaller.Models;

/// <summary>
/// Constructor arguments fix the positional values, while the init-only properties below keep their
/// defaults unless an object initializer or with expression overrides them.
/// </summary>
public sealed record ImageResizeOptions(
    string Method,
    int Width,
    int Height,
    int ShortSide,
    int LongSide,
    bool OnlyShrink = true)
{
    public int Percent { get; init; } = 50;
    public string Fit { get; init; } = "Cover";
    public string RatioFit { get; init; } = "Crop";
    public string PadColor { get; init; } = "#FFFFFF";
    public string Resampling { get; init; } = "Auto";
    public int Quality { get; init; } = 92;
    public string Metadata { get; init; } = "ColorProfile";
}

public sealed record ImageResizeResult(
    string OutputPath,
    int OriginalWidth,
    int OriginalHeight,
    int ProcessedWidth,
    int ProcessedHeight,
    bool KeptOriginal,
    ImageContentMapping ContentMapping);

public sealed record ImageUpscalingOptions(
    int Scale,
    string QualityMode);

public sealed record ImageUpscalingResult(
    string OutputPath,
    int Width,
    int Height);

/// <summary>
/// Reports progress as tile counts.
/// </summary>
public sealed record ImageUpscalingProgress(
    int CompletedTileCount,
    int TotalTileCount);
