/*
 * Immutable records carry the settings and results for adding and removing image watermarks, plus
 * a progress snapshot for removal; as records, they compare by value.
 */
namespace PicSmaller.Models;

public sealed record ImageWatermarkOptions(
    string Type,
    string Text,
    string FontFamily,
    string TextColor,
    string ImagePath,
    string Layout,
    string Position,
    int Opacity,
    int SizePercent,
    int TileSpacingPercent);

public sealed record ImageWatermarkResult(
    string OutputPath,
    int Width,
    int Height,
    bool IsAnimated);

public sealed record ImageWatermarkRemovalOptions(
    string QualityMode,
    string CleanupStrength);

public sealed record ImageWatermarkRemovalResult(
    string OutputPath,
    int Width,
    int Height,
    bool WatermarkDetected,
    int MaskedPixelCount,
    int InpaintingTileCount);

/// <summary>
/// The counts default to zero, so a progress report can be built from a stage name alone.
/// </summary>
public sealed record ImageWatermarkRemovalProgress(
    string Stage,
    int CompletedTileCount = 0,
    int TotalTileCount = 0,
    int MaskedPixelCount = 0);
