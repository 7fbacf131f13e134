/*
 * Declares an enum naming three features: background removal, watermark removal and upscaling.
 */
namespace PicSmaller.Models;

public enum ModelFeature
{
    BackgroundRemoval,
    WatermarkRemoval,
    Upscaling
}
