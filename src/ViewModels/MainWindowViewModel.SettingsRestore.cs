/*
 * Turns a saved settings record back into the view model's live operation options, checking stored
 * values before they reach the bound properties. RestoreOperationSettings runs each field through
 * small normalizers: NormalizeRange for numbers, NormalizeChoice for enumerated names,
 * NormalizeDimension for size text, NormalizeHexColor for colors and NormalizePaletteColors for
 * palettes. A hand-edited or stale file therefore falls back to defaults instead of leaving
 * invalid state. Some options are never read from the file and are reset to fixed values, and
 * license entitlements can downgrade restored choices. TryRestoreSettingsFile writes settings back
 * through the settings service and tolerates common file-system failures.
 */
using PicSmaller.Models;
using PicSmaller.Services;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Assigns every operation property from the saved record while _isRestoringOperationSettings
    /// is true. The finally block clears the flag even if an assignment throws, so the flag cannot
    /// be left set after a failed restore.
    /// </summary>
    private void RestoreOperationSettings(SavedOperationSettings settings)
    {
        _isRestoringOperationSettings = true;
        try
        {
            // NormalizeChoice returns the allowed spelling, so a saved "compress" becomes
            // "Compress". An unknown or null name falls back to Compress.
            ActiveFunction = NormalizeChoice(settings.ActiveFunction, "Compress", "Compress", "Resize", "Crop", "Convert", "PixelArt", "Watermark", "RemoveWatermark", "RemoveBackground", "Upscale");
            // Out-of-range numbers are replaced by the default, not clamped: a stored JpegQuality
            // of 150 or NaN becomes 85, not 100.
            JpegQuality = NormalizeRange(settings.JpegQuality, 1, 100, 85);
            // Extreme modes and PNG speed are not taken from the file. Each restore resets them to
            // these fixed values, as it does the effort and optimize levels below.
            JpegExtremeMode = false;
            PngQuality = NormalizeRange(settings.PngQuality, 1, 100, 65);
            PngColors = NormalizeRange(settings.PngColors, 2, 256, 256);
            PngSpeed = 4;
            PngExtremeMode = false;
            GifColors = NormalizeRange(settings.GifColors, 2, 256, 128);
            GifLossy = NormalizeRange(settings.GifLossy, 0, 200, 20);
            GifOptimizeLevel = 2;
            WebpQuality = NormalizeRange(settings.WebpQuality, 1, 100, 80);
            WebpEffort = 4;
            WebpLossless = settings.WebpLossless;
            AvifQuality = NormalizeRange(settings.AvifQuality, 1, 100, 60);
            AvifEffort = 4;
            AvifLossless = settings.AvifLossless;
            HeifQuality = NormalizeRange(settings.HeifQuality, 1, 100, 45);
            JxlQuality = NormalizeRange(settings.JxlQuality, 1, 100, 65);
            TiffCompression = NormalizeChoice(settings.TiffCompression, "deflate", "deflate", "lzw", "jpeg");
            TiffQuality = NormalizeRange(settings.TiffQuality, 1, 100, 85);
            // PDF image quality has a narrower 30–95 window, so a saved 20 restores as 75.
            PdfImageQuality = NormalizeRange(settings.PdfImageQuality, 30, 95, 75);
            PngLossless = settings.PngLossless;
            GifLossless = settings.GifLossless;
            JpegChroma = NormalizeChoice(settings.JpegChroma, "Auto", "Auto", "Full");
            CompressionMetadata = NormalizeChoice(settings.CompressionMetadata, "ColorProfile", "All", "ColorProfile", "None");
            CompressionTargetSizeEnabled = settings.CompressionTargetSizeEnabled;
            // Target size is stored as text and checked with the same dimension rule as the resize
            // sizes. Invalid text restores as "500".
            CompressionTargetSizeKilobytes = NormalizeDimension(settings.CompressionTargetSizeKilobytes, "500");
            CompressionPreset = NormalizeChoice(settings.CompressionPreset, "Custom", CompressionPresets.ToArray());
            ResizeMethod = NormalizeChoice(settings.ResizeMethod, "SetLong", ResizeMethods.ToArray());
            ResizeWidth = NormalizeDimension(settings.ResizeWidth, "800");
            ResizeHeight = NormalizeDimension(settings.ResizeHeight, "600");
            ResizeShort = NormalizeDimension(settings.ResizeShort, "400");
            ResizeLong = NormalizeDimension(settings.ResizeLong, "800");
            ResizeRatioWidth = NormalizeDimension(settings.ResizeRatioWidth, "16");
            ResizeRatioHeight = NormalizeDimension(settings.ResizeRatioHeight, "9");
            ResizeOnlyShrink = settings.ResizeOnlyShrink;
            ResizePercent = NormalizeDimension(settings.ResizePercent, "50");
            ResizeFit = NormalizeChoice(settings.ResizeFit, "Cover", "Stretch", "Cover", "Contain");
            ResizeRatioFit = NormalizeChoice(settings.ResizeRatioFit, "Crop", "Crop", "Stretch");
            ResizePadColor = NormalizeHexColor(settings.ResizePadColor);
            ResizeResampling = NormalizeChoice(settings.ResizeResampling, "Auto", "Auto", "Smooth", "Sharp");
            ResizeQuality = NormalizeRange(settings.ResizeQuality, 1, 100, 92);
            ResizeMetadata = NormalizeChoice(settings.ResizeMetadata, "ColorProfile", "All", "ColorProfile", "None");
            CropPosition = NormalizeChoice(settings.CropPosition, "Center", CropPositions.ToArray());
            CropMode = NormalizeChoice(settings.CropMode, "Size", "Size", "Ratio");
            CropRatioPreset = NormalizeChoice(settings.CropRatioPreset, "1:1", CropRatioPresets.ToArray());
            CropRatioWidth = NormalizeDimension(settings.CropRatioWidth, "1");
            CropRatioHeight = NormalizeDimension(settings.CropRatioHeight, "1");
            CropWidth = NormalizeDimension(settings.CropWidth, "400");
            CropHeight = NormalizeDimension(settings.CropHeight, "300");
            CropPadWhenSmaller = settings.CropPadWhenSmaller;
            CropPadColor = NormalizeHexColor(settings.CropPadColor);
            CropQuality = NormalizeRange(settings.CropQuality, 1, 100, 92);
            CropMetadata = NormalizeChoice(settings.CropMetadata, "ColorProfile", "All", "ColorProfile", "None");
            TargetFormat = NormalizeChoice(settings.TargetFormat, "JPEG", ConvertFormats.ToArray());
            // A saved PDF target is kept only when the PDF conversion entitlement is allowed;
            // otherwise the format drops back to JPEG.
            if (TargetFormat == "PDF" && !AllowsEntitlement(LicenseEntitlement.PdfConversion))
            {
                TargetFormat = "JPEG";
            }
            ConvertJpegQuality = NormalizeRange(settings.ConvertJpegQuality, 1, 100, 85);
            ConvertPngCompressionLevel = NormalizeRange(settings.ConvertPngCompressionLevel, 0, 9, 6);
            ConvertGifColors = NormalizeRange(settings.ConvertGifColors, 2, 256, 256);
            ConvertGifDither = settings.ConvertGifDither;
            ConvertWebpQuality = NormalizeRange(settings.ConvertWebpQuality, 1, 100, 80);
            ConvertWebpEffort = 4;
            ConvertWebpLossless = settings.ConvertWebpLossless;
            ConvertAvifQuality = NormalizeRange(settings.ConvertAvifQuality, 1, 100, 60);
            ConvertAvifEffort = 4;
            ConvertAvifLossless = settings.ConvertAvifLossless;
            ConvertHeifQuality = NormalizeRange(settings.ConvertHeifQuality, 1, 100, 45);
            ConvertTiffCompression = NormalizeChoice(settings.ConvertTiffCompression, "deflate", "deflate", "lzw", "jpeg");
            ConvertTiffQuality = NormalizeRange(settings.ConvertTiffQuality, 1, 100, 85);
            ConvertJpeg2000Quality = NormalizeRange(settings.ConvertJpeg2000Quality, 1, 100, 90);
            ConvertJxlQuality = NormalizeRange(settings.ConvertJxlQuality, 1, 100, 90);
            ConvertMetadata = NormalizeChoice(settings.ConvertMetadata, "ColorProfile", "All", "ColorProfile", "None");
            ConvertBackgroundColor = NormalizeHexColor(settings.ConvertBackgroundColor);
            ConvertReencodeSameFormat = settings.ConvertReencodeSameFormat;
            WatermarkType = NormalizeChoice(settings.WatermarkType, "Text", "Text", "Image");
            // An image watermark needs its own entitlement. Without it the restored type becomes
            // Text, and the image path below is still restored.
            if (WatermarkType == "Image" && !AllowsEntitlement(LicenseEntitlement.ImageWatermark))
            {
                WatermarkType = "Text";
            }
            // Blank or whitespace-only text is replaced by the localized app title.
            WatermarkText = string.IsNullOrWhiteSpace(settings.WatermarkText) ? T("app.title") : settings.WatermarkText;
            // The font match ignores case but keeps the saved spelling. An unknown font falls to
            // the first system family, or to sans-serif when that list is empty.
            WatermarkFontFamily = SystemFontFamilies.Contains(settings.WatermarkFontFamily, StringComparer.OrdinalIgnoreCase)
                ? settings.WatermarkFontFamily
                : SystemFontFamilies.FirstOrDefault() ?? "sans-serif";
            WatermarkTextColor = NormalizeHexColor(settings.WatermarkTextColor);
            WatermarkImagePath = settings.WatermarkImagePath;
            WatermarkLayout = NormalizeChoice(settings.WatermarkLayout, "Single", "Single", "Tile");
            WatermarkPosition = NormalizeChoice(settings.WatermarkPosition, "BottomRight", "TopLeft", "TopRight", "Center", "BottomLeft", "BottomRight");
            // Opacity, size and spacing each have their own window. For example, a saved opacity
            // of 5 restores as 35.
            WatermarkOpacity = NormalizeRange(settings.WatermarkOpacity, 10, 90, 35);
            WatermarkSizePercent = NormalizeRange(settings.WatermarkSizePercent, 6, 24, 10);
            WatermarkTileSpacing = NormalizeRange(settings.WatermarkTileSpacing, 70, 160, 100);
            BackgroundRemovalMode = NormalizeChoice(settings.BackgroundRemovalMode, "Transparent", "Transparent", "Solid");
            BackgroundRemovalQualityMode = NormalizeChoice(settings.BackgroundRemovalQualityMode, "Standard", "Standard", "High");
            // Unlike the other colors, this one keeps the saved string when it parses rather than
            // rewriting it to #RRGGBB. It may therefore still hold alpha or a color name.
            BackgroundRemovalColor = Color.TryParse(settings.BackgroundRemovalColor, out _)
                ? settings.BackgroundRemovalColor
                : OptionSelectedForegroundColor;
            WatermarkRemovalQualityMode = NormalizeChoice(settings.WatermarkRemovalQualityMode, "Standard", "Standard", "Detailed");
            WatermarkRemovalCleanupStrength = NormalizeChoice(settings.WatermarkRemovalCleanupStrength, "Balanced", "Conservative", "Balanced", "Strong");
            // Only the listed discrete values survive. A saved scale of 3 becomes 2, and a
            // pixel-art color count of 100 further down becomes 32.
            UpscalingScale = settings.UpscalingScale is 2 or 4 ? settings.UpscalingScale : 2;
            UpscalingQualityMode = NormalizeChoice(settings.UpscalingQualityMode, "Standard", "Standard", "Detailed");
            PixelArtPixelSize = NormalizeRange(settings.PixelArtPixelSize, 1, 64, 8);
            PixelArtColorCount = settings.PixelArtColorCount is 4 or 8 or 16 or 32 or 64 or 128 or 256 ? settings.PixelArtColorCount : 32;
            PixelArtUseCustomColor = settings.PixelArtUseCustomColor;
            PixelArtCustomColor = NormalizeHexColor(settings.PixelArtCustomColor);
            PixelArtDetail = NormalizeRange(settings.PixelArtDetail, 0, 100, 50);
            PixelArtDithering = NormalizeChoice(settings.PixelArtDithering, "None", "None", "FloydSteinberg", "Atkinson", "Bayer", "BayerCoarse", "BayerFine", "BlueNoise");
            PixelArtDitheringStrength = NormalizeRange(settings.PixelArtDitheringStrength, 0, 100, 50);
            PixelArtOutline = NormalizeChoice(settings.PixelArtOutline, "None", "None", "Black", "Dark", "Colored");
            PixelArtOutlineWidth = settings.PixelArtOutlineWidth is 1 or 2 ? settings.PixelArtOutlineWidth : 1;
            PixelArtOutputFormat = NormalizeChoice(settings.PixelArtOutputFormat, "PNG", "PNG", "WEBP", "GIF", "JPEG");
            PixelArtOutputScale = NormalizeChoice(settings.PixelArtOutputScale, "Original", "Original", "Grid");
            PixelArtSampling = NormalizeChoice(settings.PixelArtSampling, "Dominant", "Average", "Dominant");
            // The outline scope is not restored from the file and is always reset to Both.
            PixelArtOutlineScope = "Both";
            PixelArtPalettePreset = PixelArtPalettes.TryGetPreset(settings.PixelArtPalettePreset, out _)
                ? settings.PixelArtPalettePreset
                : "Pico8";
            // Imported colors are assigned before the palette mode, because
            // NormalizePixelArtPaletteMode checks HasPixelArtImportedPalette to decide whether
            // Custom mode can be kept.
            PixelArtImportedPaletteColors = NormalizePaletteColors(settings.PixelArtPaletteColors);
            PixelArtPaletteName = settings.PixelArtPaletteName ?? string.Empty;
            PixelArtAlphaThreshold = NormalizeRange(settings.PixelArtAlphaThreshold, 1, 100, 50);
            PixelArtCleanupIsolatedPixels = settings.PixelArtCleanupIsolatedPixels;
            PixelArtProcessAllFrames = settings.PixelArtProcessAllFrames;
            PixelArtPaletteMode = NormalizePixelArtPaletteMode(settings);
        }
        finally
        {
            _isRestoringOperationSettings = false;
        }
    }

    /// <summary>
    /// Writes settings through the settings service. IO, access and not-supported failures are
    /// swallowed so that a locked or read-only settings file does not interrupt the caller. Any
    /// other exception still propagates.
    /// </summary>
    private void TryRestoreSettingsFile(AppSettings settings)
    {
        try
        {
            _appSettingsService.Save(settings);
        }
        catch (Exception exception) when (IsSettingsWriteException(exception))
        {
        }
    }

    /// <summary>
    /// Compares case-insensitively and returns the matching entry from allowedValues rather than
    /// the input, so callers get the canonical spelling. A null or unmatched value yields
    /// defaultValue. For TIFF compression, "LZW" returns "lzw".
    /// </summary>
    private static string NormalizeChoice(string value, string defaultValue, params string[] allowedValues)
    {
        return allowedValues.FirstOrDefault(candidate =>
            string.Equals(candidate, value, StringComparison.OrdinalIgnoreCase)) ?? defaultValue;
    }

    /// <summary>
    /// Null yields an empty list. Otherwise entries that fail IsHexColor are dropped, order is
    /// kept, and at most the first 256 valid colors remain.
    /// </summary>
    private static IReadOnlyList<string> NormalizePaletteColors(string[]? colors)
    {
        if (colors is null)
        {
            return Array.Empty<string>();
        }

        var normalized = colors
            .Where(PixelArtPalettes.IsHexColor)
            .Take(256)
            .ToArray();
        // Input where every entry is invalid maps to the cached empty array instead of a fresh
        // zero-length one.
        return normalized.Length > 0 ? normalized : Array.Empty<string>();
    }

    /// <summary>
    /// Makes two corrections after the choice check. Custom without an imported palette reverts to
    /// Auto. Auto is promoted to Theme when the saved record has the custom color switch on, so
    /// Auto with PixelArtUseCustomColor true returns Theme.
    /// </summary>
    private string NormalizePixelArtPaletteMode(SavedOperationSettings settings)
    {
        var mode = NormalizeChoice(settings.PixelArtPaletteMode, "Auto", "Auto", "Theme", "Preset", "Custom");
        if (mode == "Custom" && !HasPixelArtImportedPalette)
        {
            return "Auto";
        }
        if (mode == "Auto" && settings.PixelArtUseCustomColor)
        {
            return "Theme";
        }
        return mode;
    }

    /// <summary>
    /// Rewrites any color Avalonia can parse into #RRGGBB and drops the alpha channel, so
    /// "#80FF0000" and "red" both become "#FF0000". Input that does not parse falls back to
    /// OptionSelectedForegroundColor.
    /// </summary>
    private static string NormalizeHexColor(string value)
    {
        return Color.TryParse(value, out var parsedColor)
            ? $"#{parsedColor.R:X2}{parsedColor.G:X2}{parsedColor.B:X2}"
            : OptionSelectedForegroundColor;
    }

    /// <summary>
    /// Returns the saved text unchanged when IsDimensionValid accepts it. Null is rejected first,
    /// so the validator is never called with null.
    /// </summary>
    private static string NormalizeDimension(string value, string defaultValue)
    {
        return value is not null && IsDimensionValid(value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Bounds are inclusive, and double.IsFinite rules out NaN and infinities before the range
    /// comparisons.
    /// </summary>
    private static double NormalizeRange(double value, double minimum, double maximum, double defaultValue)
    {
        return double.IsFinite(value) && value >= minimum && value <= maximum
            ? value
            : defaultValue;
    }
    /// <summary>
    /// Treats argument errors as path problems, along with the same file-system failures as the
    /// write check below.
    /// </summary>
    private static bool IsPathValidationException(Exception exception) =>
        exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException;

    /// <summary>
    /// Limits the catch in TryRestoreSettingsFile to IO, permission and unsupported-operation
    /// failures.
    /// </summary>
    private static bool IsSettingsWriteException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or NotSupportedException;
}
