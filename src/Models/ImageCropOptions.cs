/*
 * Crop settings in a record whose values stay fixed after construction, with defaults for the
 * optional extras.
 */
namespace PicSmaller.Models;
public sealed record ImageCropOptions(
    string Mode,
    int Width,
    int Height,
    int RatioWidth,
    int RatioHeight,
    string Position)
{
    /// <summary>
    /// False unless set in an object initializer.
    /// </summary>
    public bool PadWhenSmaller { get; init; }
    public string PadColor { get; init; } = "#FFFFFF";
    public int Quality { get; init; } = 92;
    public string Metadata { get; init; } = "ColorProfile";
}
