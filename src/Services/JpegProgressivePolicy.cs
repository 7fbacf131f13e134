/*
 * Uses progressive JPEG from 40,000 pixels upward, so 200×200 qualifies and 199×200 does not.
 */
using PicSmaller.Models;

namespace PicSmaller.Services;

internal static class JpegProgressivePolicy
{
    // 慢速 JPEG 编码只在像素量超过典型缩略图的图片上启用。
    private const long MinimumPixelCount = 40000;

    internal static bool ShouldUseProgressive(int width, int height)
    {
        return (long)width * height >= MinimumPixelCount;
    }
}
