/*
 * Holds the three text settings that a background-removal request is made with.
 */
namespace PicSmaller.Models;

public sealed record ImageBackgroundRemovalOptions(string BackgroundMode, string BackgroundColor, string QualityMode);
