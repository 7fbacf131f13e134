/*
 * Converts one source image file into a requested target format, writing to a fresh temporary path
 * and returning that path, the output's pixel size and whether more than one frame was kept.
 * ConvertAsync picks one route: a plain byte copy when the source already has the target encoding
 * and re-encoding is off; the external heif-enc tool for HEIC/HEIF; a hand-written SVG or a
 * PdfSharp PDF wrapping an encoded first frame; otherwise ConvertCore. ConvertCore handles
 * animated GIF/WebP with ImageMagick collections, tries libvips for static output and falls back
 * to single-image ImageMagick. Intermediate files are deleted in finally blocks, and the output
 * file is deleted when a route throws. Shared helpers apply orientation, the colour-profile policy
 * and background flattening for formats without alpha.
 */
using ImageMagick;
using ImageMagick.Formats;
using NetVips;
using PdfSharp.Drawing;
using PicSmaller.Models;
using System.IO;
using System.Text;
using System.Xml;
using MagickImage = ImageMagick.MagickImage;

namespace PicSmaller.Services;

/// <summary>
/// Converts images through an owned temporary file before the caller commits the result.
/// </summary>
public sealed class ImageConversionService
{
    /// <summary>
    /// Supplies the output path and every intermediate path; each intermediate is deleted again by
    /// the method that asked for it.
    /// </summary>
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    /// <summary>
    /// Used only by the HEIF route, to find the heif-enc executable.
    /// </summary>
    private readonly ExternalToolLocator _toolLocator;
    private readonly ExternalProcessRunner _processRunner;

    /// <summary>
    /// Only the workspace is injected; the tool locator and process runner are built here.
    /// </summary>
    public ImageConversionService(TemporaryImageWorkspace temporaryImageWorkspace)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _toolLocator = new ExternalToolLocator(null);
        _processRunner = new ExternalProcessRunner();
    }

    /// <summary>
    /// The order of checks matters: the same-format test runs first, so a HEIC source with a HEIC
    /// target and ReencodeSameFormat off is copied rather than passed to heif-enc.
    /// </summary>
    public async Task<ImageConversionResult> ConvertAsync(
        string sourcePath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        // An unknown target format throws here, before any temporary path exists, so nothing needs
        // deleting.
        var extension = GetExtension(options.TargetFormat);
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);
        try
        {
            // IsSameEncodingFormat pings the source synchronously on the caller's thread, not on
            // ImageOperationThread.
            if (IsSameEncodingFormat(sourcePath, options.TargetFormat) && !options.ReencodeSameFormat)
                return await CopyWithoutEncodingAsync(sourcePath, outputPath, cancellationToken)
                    .ConfigureAwait(false);
            if (options.TargetFormat is "HEIC" or "HEIF")
                return await ConvertToHeifAsync(sourcePath, outputPath, options, cancellationToken)
                    .ConfigureAwait(false);
            if (options.TargetFormat == "SVG")
                return await ConvertToSvgAsync(sourcePath, outputPath, options, cancellationToken)
                    .ConfigureAwait(false);
            if (options.TargetFormat == "PDF")
                return await ConvertToPdfAsync(sourcePath, outputPath, options, cancellationToken)
                    .ConfigureAwait(false);

            // GetMagickFormat has no HEIC, HEIF or PDF entry, so those targets must be routed off
            // above; BMP, for example, only reaches this point.
            var format = GetMagickFormat(options.TargetFormat);
            return await ImageOperationThread.RunAsync(
                () => ConvertCore(sourcePath, outputPath, format, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Runs for cancellation as well as failure, so a partial output never survives; the
            // bare throw keeps the original exception and stack.
            DeleteOutput(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Streams the bytes unchanged with an 80 KiB buffer, then pings the copy to report its size
    /// and frame count.
    /// </summary>
    private static async Task<ImageConversionResult> CopyWithoutEncodingAsync(
        string sourcePath,
        string outputPath,
        CancellationToken cancellationToken)
    {
        await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, useAsync: true))
        await using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write,
            FileShare.None, 81920, useAsync: true))
        {
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        // Both streams are disposed by this point, so the copy is complete and closed before
        // ImageMagick reads it.
        return await ImageOperationThread.RunAsync(() =>
        {
            using var collection = new MagickImageCollection();
            // Ping reads headers and frame count without decoding pixels, which is enough for the
            // dimensions.
            collection.Ping(outputPath);
            if (collection.Count == 0)
                throw new InvalidDataException("The source image contains no readable frames.");
            var first = collection[0];
            // The checked casts raise an OverflowException rather than wrapping if a dimension
            // exceeds int.MaxValue; a multi-frame file of any format, such as a multi-page TIFF,
            // is reported as animated.
            return new ImageConversionResult(outputPath, checked((int)first.Width),
                checked((int)first.Height), collection.Count > 1);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the first frame's detected format with the target label. Example: a file detected
    /// as MagickFormat.Jpg becomes "JPG", GetEncodingFormat folds both it and a target "JPEG" to
    /// "JPEG", so the result is true.
    /// </summary>
    private static bool IsSameEncodingFormat(string sourcePath, string targetFormat)
    {
        using var collection = new MagickImageCollection();
        collection.Ping(sourcePath);
        // An empty collection counts as different, which sends the file down an encoding route
        // instead of the copy.
        if (collection.Count == 0)
            return false;
        var rawFormat = collection[0].Format;
        // Enum values without an explicit arm fall back to their upper-cased name, for example
        // MagickFormat.Png becomes "PNG".
        var sourceFormat = rawFormat switch
        {
            MagickFormat.Jpeg => "JPEG",
            MagickFormat.Tiff => "TIFF",
            MagickFormat.WebP => "WEBP",
            MagickFormat.Avif => "AVIF",
            MagickFormat.Heic => "HEIC",
            MagickFormat.Jp2 => "JP2",
            MagickFormat.Jxl => "JXL",
            _ => rawFormat.ToString().ToUpperInvariant()
        };
        return GetEncodingFormat(sourceFormat) == GetEncodingFormat(targetFormat);
    }

    /// <summary>
    /// Only the JPG/JPEG and TIF/TIFF aliases are folded; every other name is just upper-cased, so
    /// "JP2" and "J2K" stay distinct.
    /// </summary>
    private static string GetEncodingFormat(string format)
    {
        var normalized = format.ToUpperInvariant();
        return normalized switch
        {
            "JPG" or "JPEG" => "JPEG",
            "TIF" or "TIFF" => "TIFF",
            _ => normalized
        };
    }

    /// <summary>
    /// Renders the first frame to a PNG intermediate, encodes it with heif-enc, and reports the
    /// PNG's dimensions with the animation flag false.
    /// </summary>
    private async Task<ImageConversionResult> ConvertToHeifAsync(
        string sourcePath,
        string outputPath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            var dimensions = await ImageOperationThread.RunAsync(
                () => WriteFirstFrameAsPng(
                    sourcePath,
                    intermediatePath,
                    options,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
            var toolPath = _toolLocator.GetRequiredToolPath("libheif", "heif-enc");
            // Out-of-range qualities are pulled into 1–100, for example 0 becomes 1 and 150
            // becomes 100.
            var quality = Math.Clamp(options.HeifQuality, 1, 100);
            // The argument array is passed whole to the process runner, so the output and
            // intermediate paths are separate elements rather than parts of one command string.
            string[] arguments = ["--hevc", "-q", quality.ToString(), "-o", outputPath, intermediatePath];
            await _processRunner.RunAsync(toolPath, arguments, cancellationToken).ConfigureAwait(false);
            return new ImageConversionResult(outputPath, dimensions.Width, dimensions.Height, false);
        }
        finally
        {
            // The intermediate is removed whether the encoder succeeded, failed or was cancelled.
            DeleteOutput(intermediatePath);
        }
    }

    /// <summary>
    /// Shared by the HEIF and PDF routes; returns the width and height after orientation, so a
    /// portrait photo stored sideways reports its upright size.
    /// </summary>
    private static (int Width, int Height) WriteFirstFrameAsPng(
        string sourcePath,
        string outputPath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        // Cancellation is checked once after the slow load; the later steps run to completion.
        cancellationToken.ThrowIfCancellationRequested();
        image.AutoOrient();
        ApplyOutputPolicy(image, options);
        // With metadata kept, all PNG chunks and the iCCP profile are written so the next encoder
        // can still read the colour profile.
        if (options.Metadata != "None")
        {
            image.Settings.SetDefines(new PngWriteDefines
            {
                IncludeChunks = PngChunkFlags.All,
                PreserveiCCP = true
            });
        }

        image.Write(outputPath, MagickFormat.Png);
        return (checked((int)image.Width), checked((int)image.Height));
    }

    /// <summary>
    /// All of the work, including the PNG step and the PDF save, runs inside one
    /// ImageOperationThread call.
    /// </summary>
    private async Task<ImageConversionResult> ConvertToPdfAsync(
        string sourcePath,
        string outputPath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            return await ImageOperationThread.RunAsync(() =>
            {
                var dimensions = WriteFirstFrameAsPng(sourcePath, intermediatePath, options, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                using var document = new PdfSharp.Pdf.PdfDocument();
                var page = document.AddPage();
                // Size the page to the image at 0.75 points per pixel, capped at 14400 points on the long side.
                var pagePixelsPerPoint = Math.Min(0.75, 14400d / Math.Max(dimensions.Width, dimensions.Height));
                // Example: 4000×3000 pixels gives min(0.75, 14400/4000 = 3.6) = 0.75, so a
                // 3000×2250 point page; 30000×1000 gives 14400/30000 = 0.48, so 14400×480 points.
                page.Width = XUnit.FromPoint(dimensions.Width * pagePixelsPerPoint);
                page.Height = XUnit.FromPoint(dimensions.Height * pagePixelsPerPoint);
                using var pageImage = XImage.FromFile(intermediatePath);
                using var graphics = XGraphics.FromPdfPage(page);
                // The image is stretched from the page origin to the full page, so it fills the
                // page exactly with no margin.
                graphics.DrawImage(pageImage, 0, 0, page.Width.Point, page.Height.Point);
                cancellationToken.ThrowIfCancellationRequested();
                document.Save(outputPath);
                // The result carries pixel dimensions, not the page size in points.
                return new ImageConversionResult(outputPath, dimensions.Width, dimensions.Height, false);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DeleteOutput(intermediatePath);
        }
    }

    /// <summary>
    /// Writes an svg root whose width, height and viewBox equal the pixel size, holding one image
    /// element with the encoded frame as a base64 data URI.
    /// </summary>
    private async Task<ImageConversionResult> ConvertToSvgAsync(
        string sourcePath,
        string outputPath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            var embedded = await ImageOperationThread.RunAsync(
                () => WriteFirstFrameForSvg(sourcePath, intermediatePath, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            var pngBytes = await File.ReadAllBytesAsync(intermediatePath, cancellationToken).ConfigureAwait(false);
            // UTF-8 without a byte-order mark and no indentation keep the file compact; Async must
            // be true for the writer's async methods.
            var writerSettings = new XmlWriterSettings
            {
                Async = true,
                Encoding = new UTF8Encoding(false),
                Indent = false
            };
            await using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write,
                FileShare.None, 81920, useAsync: true);
            // Declared after the stream, the writer is disposed before it, so the XML is flushed
            // into a still-open file.
            await using var writer = XmlWriter.Create(stream, writerSettings);
            await writer.WriteStartElementAsync(null, "svg", "http://www.w3.org/2000/svg").ConfigureAwait(false);
            await writer.WriteAttributeStringAsync("xmlns", "xlink", null,
                "http://www.w3.org/1999/xlink").ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "width", null,
                embedded.Width.ToString()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "height", null,
                embedded.Height.ToString()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "viewBox", null,
                $"0 0 {embedded.Width} {embedded.Height}").ConfigureAwait(false);
            await writer.WriteStartElementAsync(null, "image", null).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "width", null,
                embedded.Width.ToString()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "height", null,
                embedded.Height.ToString()).ConfigureAwait(false);
            // The media type comes from WriteFirstFrameForSvg, because the intermediate path ends
            // in .png even when JPEG bytes were written to it.
            var imageData = "data:" + embedded.MediaType + ";base64," + Convert.ToBase64String(pngBytes);
            await writer.WriteAttributeStringAsync(null, "href", null, imageData).ConfigureAwait(false);
            // The same data URI is written both as plain href and as xlink:href, using the xlink
            // namespace declared on the root.
            await writer.WriteAttributeStringAsync("xlink", "href", "http://www.w3.org/1999/xlink",
                imageData).ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
            return new ImageConversionResult(outputPath, embedded.Width, embedded.Height, false);
        }
        finally
        {
            // The writer and stream are disposed when the try block ends, before this cleanup
            // runs.
            DeleteOutput(intermediatePath);
        }
    }

    /// <summary>
    /// Opaque images are written as JPEG at quality 92 and others as PNG; the explicit format, not
    /// the .png extension, decides the encoding.
    /// </summary>
    private static (int Width, int Height, string MediaType) WriteFirstFrameForSvg(
        string sourcePath,
        string outputPath,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        image.AutoOrient();
        ApplyOutputPolicy(image, options);
        // Opacity is read after ApplyOutputPolicy; SVG counts as supporting transparency, so alpha
        // is not removed here.
        var opaque = image.IsOpaque;
        if (opaque)
        {
            image.Quality = 92;
            image.Write(outputPath, MagickFormat.Jpeg);
        }
        else
        {
            image.Write(outputPath, MagickFormat.Png);
        }

        return (checked((int)image.Width), checked((int)image.Height),
            opaque ? "image/jpeg" : "image/png");
    }

    /// <summary>
    /// Three stages: animated GIF/WebP output through an ImageMagick collection, static output
    /// through libvips, then single-image ImageMagick as the fallback.
    /// </summary>
    private static ImageConversionResult ConvertCore(
        string sourcePath,
        string outputPath,
        MagickFormat format,
        ImageConversionOptions options,
        CancellationToken cancellationToken)
    {
        var targetFormat = options.TargetFormat;
        // The cheap extension test runs before the ping. Example: an animated .gif to WEBP takes
        // this branch, while the same file to PNG does not and yields one frame.
        if ((targetFormat == "GIF" || targetFormat == "WEBP")
            && CanContainAnimation(sourcePath)
            && IsAnimated(sourcePath))
        {
            // Animated output must preserve frame order across every render-affecting operation.
            using var frames = new MagickImageCollection(sourcePath);
            if (frames.Count == 0)
                throw new InvalidDataException("The source image contains no readable frames.");
            // Coalesce turns each frame into a full canvas so later per-frame changes don't act on
            // partial frame deltas.
            if (frames.Count > 1)
                frames.Coalesce();
            foreach (var frame in frames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                frame.AutoOrient();
                ApplyOutputPolicy(frame, options);
                if (format == MagickFormat.WebP)
                {
                    // Quality and encoder defines are set on each frame, because the collection
                    // writer encodes frames individually.
                    frame.Quality = (uint)Math.Clamp(options.WebpQuality, 1, 100);
                    frame.Settings.SetDefines(new WebPWriteDefines
                    {
                        Lossless = options.WebpLossless,
                        Method = Math.Clamp(options.WebpEffort, 0, 6),
                        ThreadLevel = true
                    });
                }
            }

            if (format == MagickFormat.Gif)
            {
                // Quantizing runs on the whole collection after the per-frame policy, so the
                // palette reflects final pixels; colours are held between 2 and 256.
                frames.Quantize(new QuantizeSettings
                {
                    Colors = (uint)Math.Clamp(options.GifColors, 2, 256),
                    DitherMethod = options.GifDither ? DitherMethod.FloydSteinberg : DitherMethod.No
                });
            }

            frames.Write(outputPath, format);
            var first = frames[0];
            // Dimensions come from the first frame after coalescing.
            return new ImageConversionResult(outputPath, checked((int)first.Width),
                checked((int)first.Height), frames.Count > 1);
        }

        // Static conversions go through libvips. Metadata or quantized formats keep the
        // more specific ImageMagick path below.
        try
        {
            // libvips is skipped for GIF targets and for PNG with metadata kept, since those need
            // ImageMagick's quantizing or PNG chunk defines.
            var requiresPngMetadataDefines = targetFormat == "PNG"
                && options.Metadata != "None";
            // An exception from libvips is caught only if cancellation was not requested; after
            // cancellation it propagates and ConvertAsync deletes the output.
            if (format != MagickFormat.Gif && !requiresPngMetadataDefines)
                return ConvertStaticWithVips(sourcePath, outputPath, options, cancellationToken);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // Fall back to ImageMagick when libvips cannot convert the source.
            DeleteOutput(outputPath);
        }

        // Reached by every GIF and metadata-keeping PNG target, or after a libvips failure; this
        // path always reports a single frame.
        using var image = MagickImageLoader.Load(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        image.AutoOrient();
        ApplyOutputPolicy(image, options);
        // Policy runs before format options, so a GIF palette is built from pixels already
        // flattened or profile-adjusted.
        ApplyMagickOptions(image, options);
        image.Write(outputPath, format);

        return new ImageConversionResult(outputPath, checked((int)image.Width),
            checked((int)image.Height), false);
    }

    /// <summary>
    /// Sequential access streams the source once from top to bottom; cancellation is checked only
    /// before and after the write, not during it.
    /// </summary>
    private static ImageConversionResult ConvertStaticWithVips(
        string sourcePath,
        string outputPath,
        ImageConversionOptions conversionOptions,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var source = NetVips.Image.NewFromFile(sourcePath, access: NetVips.Enums.Access.Sequential);
        using var oriented = source.Autorot();
        using var sourceImage = FlattenForOpaqueTarget(oriented, conversionOptions);
        // libvips picks the saver from the output path's extension; the save options use the
        // flattened image's size.
        sourceImage.WriteToFile(outputPath, CreateVipsSaveOptions(conversionOptions, sourceImage.Width, sourceImage.Height));
        cancellationToken.ThrowIfCancellationRequested();
        return new ImageConversionResult(outputPath, sourceImage.Width, sourceImage.Height, false);
    }

    /// <summary>
    /// Every format gets the keep setting from ImageColorProfilePolicy; formats with no case here,
    /// such as BMP, get nothing more.
    /// </summary>
    private static NetVips.VOption CreateVipsSaveOptions(
        ImageConversionOptions conversionOptions,
        int width,
        int height)
    {
        var options = new NetVips.VOption
        {
            { "keep", ImageColorProfilePolicy.ToVipsKeep(conversionOptions.Metadata) }
        };
        switch (conversionOptions.TargetFormat)
        {
            case "JPEG" or "JPG":
                options.Add("Q", Math.Clamp(conversionOptions.JpegQuality, 1, 100));
                options.Add("optimize_coding", true);
                // The progressive decision is made from the final image size.
                if (JpegProgressivePolicy.ShouldUseProgressive(width, height))
                    options.Add("interlace", true);
                break;
            case "PNG":
                options.Add("compression", Math.Clamp(conversionOptions.PngCompressionLevel, 0, 9));
                break;
            case "WEBP":
                options.Add("Q", Math.Clamp(conversionOptions.WebpQuality, 1, 100));
                options.Add("effort", Math.Clamp(conversionOptions.WebpEffort, 0, 6));
                options.Add("lossless", conversionOptions.WebpLossless);
                break;
            case "AVIF":
                options.Add("Q", Math.Clamp(conversionOptions.AvifQuality, 1, 100));
                options.Add("effort", Math.Clamp(conversionOptions.AvifEffort, 0, 9));
                options.Add("lossless", conversionOptions.AvifLossless);
                break;
            case "TIFF" or "TIF":
                // The compression name is passed through exactly as given; the quality is added
                // only for JPEG compression, compared without regard to case.
                options.Add("compression", conversionOptions.TiffCompression);
                if (string.Equals(conversionOptions.TiffCompression, "jpeg", StringComparison.OrdinalIgnoreCase))
                    options.Add("Q", Math.Clamp(conversionOptions.TiffQuality, 1, 100));
                break;
            case "JP2" or "J2K":
                options.Add("Q", Math.Clamp(conversionOptions.Jpeg2000Quality, 1, 100));
                break;
            case "JXL":
                options.Add("Q", Math.Clamp(conversionOptions.JxlQuality, 1, 100));
                break;
        }

        return options;
    }

    /// <summary>
    /// Sets per-format encoder settings for the ImageMagick fallback; formats without a case keep
    /// ImageMagick's defaults.
    /// </summary>
    private static void ApplyMagickOptions(IMagickImage<byte> image, ImageConversionOptions options)
    {
        switch (options.TargetFormat)
        {
            case "JPEG" or "JPG":
                image.Quality = (uint)Math.Clamp(options.JpegQuality, 1, 100);
                break;
            case "PNG":
                image.Settings.SetDefines(new PngWriteDefines
                {
                    CompressionLevel = (uint)Math.Clamp(options.PngCompressionLevel, 0, 9),
                    IncludeChunks = options.Metadata != "None" ? PngChunkFlags.All : null,
                    PreserveiCCP = options.Metadata != "None"
                });
                break;
            case "GIF":
                // Static GIF output reaches only this path, because ConvertCore skips libvips for
                // GIF.
                image.Quantize(new QuantizeSettings
                {
                    Colors = (uint)Math.Clamp(options.GifColors, 2, 256),
                    DitherMethod = options.GifDither ? DitherMethod.FloydSteinberg : DitherMethod.No
                });
                break;
            case "WEBP":
                image.Quality = (uint)Math.Clamp(options.WebpQuality, 1, 100);
                image.Settings.SetDefines(new WebPWriteDefines
                {
                    Lossless = options.WebpLossless,
                    Method = Math.Clamp(options.WebpEffort, 0, 6),
                    ThreadLevel = true
                });
                break;
            case "AVIF":
                // Thrown only on the fallback path; ConvertAsync then deletes the output and
                // rethrows.
                if (options.AvifLossless)
                    throw new NotSupportedException("The fallback encoder cannot guarantee lossless AVIF output.");
                image.Quality = (uint)Math.Clamp(options.AvifQuality, 1, 100);
                break;
            case "TIFF" or "TIF":
                // Depths other than 8 or 16 are reduced to 8, so a 32-bit image is written at 8
                // bits.
                var depth = image.Depth;
                if (depth != 8 && depth != 16)
                    image.Depth = 8;
                // The match ignores case, as the JPEG check below does; an unrecognised value falls
                // back to Zip.
                image.Settings.Compression = options.TiffCompression.ToLowerInvariant() switch
                {
                    "lzw" => CompressionMethod.LZW,
                    "jpeg" => CompressionMethod.JPEG,
                    _ => CompressionMethod.Zip
                };
                // JPEG-compressed TIFF needs 8-bit RGB truecolor, so colour space, depth, type and
                // photometric are all forced before the quality is set.
                if (string.Equals(options.TiffCompression, "jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    image.ColorSpace = ColorSpace.sRGB;
                    image.Depth = 8;
                    image.ColorType = ColorType.TrueColor;
                    image.Settings.SetDefine(MagickFormat.Tiff, "photometric", "rgb");
                    image.Quality = (uint)Math.Clamp(options.TiffQuality, 1, 100);
                }
                break;
            case "JP2" or "J2K":
                image.Quality = (uint)Math.Clamp(options.Jpeg2000Quality, 1, 100);
                break;
            case "JXL":
                image.Quality = (uint)Math.Clamp(options.JxlQuality, 1, 100);
                break;
        }
    }

    /// <summary>
    /// Applies the metadata/profile policy, then flattens onto the background colour when the
    /// target cannot hold alpha. Example: a transparent PNG to JPEG with "#000" ends up on black.
    /// </summary>
    private static void ApplyOutputPolicy(IMagickImage<byte> image, ImageConversionOptions options)
    {
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        if (!TargetSupportsTransparency(options.TargetFormat, options.TiffCompression) && image.HasAlpha)
        {
            image.BackgroundColor = CreateBackgroundColor(options.BackgroundColor);
            image.Alpha(AlphaOption.Remove);
        }
    }

    /// <summary>
    /// Returns a new image in both branches, so the caller owns and disposes it separately from its
    /// input.
    /// </summary>
    private static NetVips.Image FlattenForOpaqueTarget(
        NetVips.Image image,
        ImageConversionOptions options)
    {
        if (TargetSupportsTransparency(options.TargetFormat, options.TiffCompression)
            || !image.HasAlpha())
        {
            return image.Copy();
        }

        var (red, green, blue) = ParseBackgroundColor(options.BackgroundColor);
        // Flatten composites onto the parsed RGB background and drops the alpha band.
        return image.Flatten(new double[] { red, green, blue });
    }

    /// <summary>Returns whether the output codec can retain an alpha channel.</summary>
    public static bool TargetSupportsTransparency(string targetFormat, string? tiffCompression = null)
        => targetFormat switch
        {
            // JPEG-compressed TIFF cannot carry an alpha channel.
            "TIFF" or "TIF" => !string.Equals(tiffCompression, "jpeg", StringComparison.OrdinalIgnoreCase),
            "WEBP" or "AVIF" or "HEIC" or "HEIF" or "PNG" or "GIF" or "SVG" or "JXL" => true,
            _ => false
        };

    /// <summary>
    /// Wraps the parsed RGB bytes in an ImageMagick colour for ApplyOutputPolicy.
    /// </summary>
    private static MagickColor CreateBackgroundColor(string color)
    {
        var (red, green, blue) = ParseBackgroundColor(color);
        return new MagickColor(red, green, blue);
    }

    /// <summary>
    /// Example: "#0f8" expands to "00ff88", giving (0, 255, 136). Only the first six hex digits are
    /// read, so "11223344" gives (17, 34, 51).
    /// </summary>
    private static (byte Red, byte Green, byte Blue) ParseBackgroundColor(string color)
    {
        var hex = color?.Trim().TrimStart('#') ?? string.Empty;
        if (hex.Length == 3)
            hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
        if (hex.Length < 6
            || !byte.TryParse(hex.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var red)
            || !byte.TryParse(hex.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var green)
            || !byte.TryParse(hex.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var blue))
        {
            // Null, short or non-hex input falls back to white rather than failing the conversion.
            return (255, 255, 255);
        }

        return (red, green, blue);
    }

    /// <summary>
    /// Counts frames from headers only; more than one frame means animated.
    /// </summary>
    private static bool IsAnimated(string sourcePath)
    {
        using var collection = new MagickImageCollection();
        collection.Ping(sourcePath);
        return collection.Count > 1;
    }

    /// <summary>
    /// Decides by extension alone, ignoring case; the file content is not inspected.
    /// </summary>
    private static bool CanContainAnimation(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        return extension is ".gif" or ".webp" or ".avif";
    }

    /// <summary>
    /// Swallows any failure so cleanup never hides the original exception; deleting a file that
    /// does not exist does not throw.
    /// </summary>
    private static void DeleteOutput(string outputPath)
    {
        try
        {
            File.Delete(outputPath);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// SVG maps to a format here even though ConvertAsync handles SVG before calling this.
    /// </summary>
    private static MagickFormat GetMagickFormat(string targetFormat)
        => targetFormat switch
        {
            "JPEG" or "JPG" => MagickFormat.Jpeg,
            "PNG" => MagickFormat.Png,
            "GIF" => MagickFormat.Gif,
            "WEBP" => MagickFormat.WebP,
            "AVIF" => MagickFormat.Avif,
            "TIFF" or "TIF" => MagickFormat.Tiff,
            "BMP" => MagickFormat.Bmp,
            "SVG" => MagickFormat.Svg,
            "JP2" or "J2K" => MagickFormat.Jp2,
            "JXL" => MagickFormat.Jxl,
            _ => throw new NotSupportedException("Unsupported target format: " + targetFormat)
        };

    /// <summary>
    /// TIFF and TIF, like JP2 and J2K, keep their own extensions; HEIC, HEIF and PDF have one here
    /// although GetMagickFormat has none.
    /// </summary>
    private static string GetExtension(string targetFormat)
        => targetFormat switch
        {
            "JPEG" or "JPG" => ".jpg",
            "PNG" => ".png",
            "GIF" => ".gif",
            "WEBP" => ".webp",
            "AVIF" => ".avif",
            "HEIC" => ".heic",
            "HEIF" => ".heif",
            "TIFF" => ".tiff",
            "TIF" => ".tif",
            "BMP" => ".bmp",
            "SVG" => ".svg",
            "JP2" => ".jp2",
            "J2K" => ".j2k",
            "JXL" => ".jxl",
            "PDF" => ".pdf",
            _ => throw new NotSupportedException("Unsupported target format: " + targetFormat)
        };
}
