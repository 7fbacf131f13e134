/*
 * Reads the format, pixel dimensions, file size and an animation flag for image and PDF files, and
 * decides by extension which paths are accepted as input. ReadMetadataAsync runs the blocking
 * ReadMetadata on the thread pool, retrying with growing delays. ReadMetadata measures PDFs from
 * their first page, sends HEIC, HEIF and JXL straight to Magick, and otherwise tries libvips first
 * with Magick as the fallback. FormatFileSize produces the display string stored next to the raw
 * byte count.
 */
using System.Globalization;
using ImageMagick;
using NetVips;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Path = System.IO.Path;

namespace PicSmaller.Services;

public sealed class ImageOperationService
{
    private const int MetadataReadAttemptCount = 3;
    private const int MetadataRetryDelayMilliseconds = 75;

    /// <summary>
    /// Path.GetExtension keeps the leading dot, so entries include it; the comparer lets ".JPG"
    /// match. Only the name is checked, never the content.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".gif",
        ".webp",
        ".avif",
        ".tif",
        ".tiff",
        ".heic",
        ".heif",
        ".bmp",
        ".svg",
        ".jp2",
        ".j2k",
        ".jxl"
    };

    public bool IsSupportedImagePath(string path)
    {
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// A ".pdf" path passes only when allowPdf is true.
    /// </summary>
    public bool IsSupportedInputPath(string path, bool allowPdf)
    {
        return IsSupportedImagePath(path)
            || (allowPdf && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ShouldUseMagickForMetadata(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".heic" or ".heif" or ".jxl";
    }

    /// <summary>
    /// A null loader means libvips cannot read the file; ReadMetadata then throws, which sends the
    /// path to the Magick fallback.
    /// </summary>
    private static bool CanLoadImagePath(string path)
    {
        return NetVips.Image.FindLoad(path) is not null;
    }

    public async Task<ImageFileMetadata> ReadMetadataAsync(string path)
    {
        // The short retry absorbs transient file-share conflicts; persistent failures
        // still surface the last exception once every attempt has been made.
        Exception? lastException = null;
        for (var attempt = 0; attempt < MetadataReadAttemptCount; attempt++)
        {
            try
            {
                // LibVips metadata calls can block natively. Keep them off the UI thread.
                return await Task.Run(() => ReadMetadata(path)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                lastException = exception;
                if (attempt < MetadataReadAttemptCount - 1)
                {
                    // The delay grows per attempt, 75 ms and then 150 ms, and is skipped after the
                    // final attempt.
                    await Task.Delay(MetadataRetryDelayMilliseconds * (attempt + 1)).ConfigureAwait(false);
                }
            }
        }

        // Every failed attempt sets lastException, so the new exception is reached only if the
        // attempt count were zero.
        throw lastException ?? new InvalidDataException("The image metadata could not be read.");
    }

    private static ImageFileMetadata ReadMetadata(string path)
    {
        var info = new FileInfo(path);
        // Lowercased extension without the dot, e.g. "Photo.JPG" gives "jpg"; it drives branching
        // and is also the reported format.
        var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        if (format == "pdf")
        {
            using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            if (pdf.PageCount == 0)
            {
                throw new InvalidDataException("The PDF contains no readable pages.");
            }

            var page = pdf.Pages[0];
            // Converts points (1/72 inch) to 96 DPI pixels: a 612-point page width gives 612 * 96
            // / 72 = 816. PDFs are never reported as animated.
            var width = Convert.ToInt32(Math.Round(page.Width.Point * 96 / 72.0), CultureInfo.InvariantCulture);
            var height = Convert.ToInt32(Math.Round(page.Height.Point * 96 / 72.0), CultureInfo.InvariantCulture);
            return new ImageFileMetadata(format, $"{width} x {height}", info.Length, FormatFileSize(info.Length), false);
        }

        // For the codecs known to be fragile in libvips, prefer Magick.
        // libvips remains first for everything else.
        if (ShouldUseMagickForMetadata(path))
        {
            return ReadMetadataWithMagick(path, format, info.Length);
        }

        try
        {
            if (!CanLoadImagePath(path))
            {
                throw new NotSupportedException($"No primary metadata loader is available for .{format}.");
            }

            using var image = NetVips.Image.NewFromFile(path, access: Enums.Access.Sequential);
            var dimensions = $"{image.Width} x {image.Height}";
            // AVIF uses the libvips page count, GIF and WebP go through DetectAnimation's Magick
            // ping, and every other format is reported as not animated.
            var isAnimated = format == "avif"
                ? GetPageCount(image) > 1
                : DetectAnimation(path, format);
            return new ImageFileMetadata(format, dimensions, info.Length, FormatFileSize(info.Length), isAnimated);
        }
        catch (Exception primaryException)
        {
            try
            {
                return ReadMetadataWithMagick(path, format, info.Length);
            }
            catch (Exception fallbackException)
            {
                throw new AggregateException(
                    "Both metadata readers failed.",
                    primaryException,
                    fallbackException);
            }
        }
    }

    private static int GetPageCount(NetVips.Image image)
    {
        try
        {
            // A type of 0 means the n-pages field is absent, so the image counts as one page; read
            // errors also fall back to 1.
            return image.GetTypeOf("n-pages") == 0
                ? 1
                : Convert.ToInt32(image.Get("n-pages"), CultureInfo.InvariantCulture);
        }
        catch
        {
            return 1;
        }
    }

    private static ImageFileMetadata ReadMetadataWithMagick(string path, string format, long fileSizeBytes)
    {
        using var images = new MagickImageCollection();
        // Ping loads each frame's attributes without decoding pixel data.
        images.Ping(path);
        if (images.Count == 0)
        {
            throw new InvalidDataException("The image contains no readable frames.");
        }

        var first = images[0];
        var dimensions = $"{first.Width} x {first.Height}";
        // Only GIF, WebP and AVIF can be flagged, so a multi-frame TIFF still reports false.
        var isAnimated = format is "gif" or "webp" or "avif" && images.Count > 1;
        return new ImageFileMetadata(format, dimensions, fileSizeBytes, FormatFileSize(fileSizeBytes), isAnimated);
    }

    private static bool DetectAnimation(string path, string format)
    {
        if (format is not ("gif" or "webp" or "avif"))
        {
            return false;
        }

        using var images = new MagickImageCollection();
        images.Ping(path);
        return images.Count > 1;
    }

    public static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var unitIndex = 0;
        // Divides by 1024 until below 1024 or GB is reached: 1536 gives "1.5 KB", 500 gives "500
        // B", and terabyte sizes stay in GB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{value:0} {units[unitIndex]}")
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.##} {units[unitIndex]}");
    }
}

/// <summary>
/// Dimensions is "width x height" text, and FileSize is the formatted string for FileSizeBytes.
/// </summary>
public sealed record ImageFileMetadata(
    string Format,
    string Dimensions,
    long FileSizeBytes,
    string FileSize,
    bool IsAnimated);
