/*
 * Holds an output file path together with the image's width and height.
 */
namespace PicSmaller.Models;

public sealed record ImageBackgroundRemovalResult(string OutputPath, int Width, int Height);
