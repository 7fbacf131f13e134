/*
 * Resizes or crops one image file into a new temporary file in the same format, choosing a
 * pipeline by extension. HEIC/HEIF is rendered by ImageMagick to an intermediate PNG and then
 * encoded by the external heif-enc tool. GIF goes to gifsicle or to ImageMagick frame by frame,
 * and animated WebP goes to ImageMagick frame by frame. Other formats go through NetVips, with
 * ImageMagick as the fallback. Every pipeline measures the upright source, asks a callback for a
 * ResizeTarget (crop, resize, centred final crop, padding and a content mapping), and applies it
 * in that order. On any failure the partial output file is deleted before the exception is
 * rethrown.
 */
using System.Globalization;
using ImageMagick;
using NetVips;
using PicSmaller.Models;
using Enums = NetVips.Enums;
using Gravity = ImageMagick.Gravity;

namespace PicSmaller.Services;

public sealed class ImageResizeService
{
    private const int HeifTransformQuality = 90;
    /// <summary>
    /// Upper bound on width × height for any calculated output, checked by
    /// ValidateCalculatedDimensions; the product is taken as a long so it cannot overflow first.
    /// </summary>
    private const long MaximumOutputPixels = 67_108_864L;
    /// <summary>
    /// Supplies the temporary output paths; the caller owns these files once a result is returned.
    /// </summary>
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly ExternalToolLocator _toolLocator;
    private readonly ExternalProcessRunner _processRunner;

    public ImageResizeService(TemporaryImageWorkspace temporaryImageWorkspace)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        // The tool locator and process runner are created here rather than passed in, so every
        // instance shares the same external-tool lookup behaviour.
        _toolLocator = new ExternalToolLocator();
        _processRunner = new ExternalProcessRunner();
    }

    /// <summary>
    /// Validates the options before any file is created, then dispatches by extension. HEIF is
    /// tested first, then GIF, then animated WebP; everything else, including single-frame WebP,
    /// takes the static path. Image work runs through ImageOperationThread, and the returned result
    /// names the temporary file.
    /// </summary>
    public async Task<ImageResizeResult> ResizeAsync(
        string sourcePath,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        ValidateResizeOptions(options);
        // Lowercasing lets ".JPG" and ".jpg" take the same branches; the output path keeps the
        // source extension, so the output format always matches the input format.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The output path is created before the try block so the catch below can delete whatever
        // partial file a failed pipeline leaves behind.
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);

        try
        {
            if (extension is ".heic" or ".heif")
            {
                return await ResizeHeifAsync(sourcePath, outputPath, options, cancellationToken).ConfigureAwait(false);
            }
            if (extension == ".gif")
            {
                return await ResizeGifAsync(sourcePath, outputPath, options, cancellationToken).ConfigureAwait(false);
            }

            // The && short-circuits, so only .webp files pay for the frame-count probe; a WebP
            // with one frame falls through to the static pipeline.
            var animated = extension == ".webp" &&
                await ImageOperationThread.RunAsync(() => IsAnimated(sourcePath), cancellationToken).ConfigureAwait(false);
            if (animated)
            {
                return await ImageOperationThread.RunAsync(
                    () => TransformAnimatedWebp(
                        sourcePath,
                        outputPath,
                        (width, height) => CalculateTarget(width, height, options),
                        options,
                        cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            return await ImageOperationThread.RunAsync(
                () => ResizeStatic(sourcePath, outputPath, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Also runs on cancellation, so a cancelled job leaves no half-written file; the
            // original exception is rethrown unchanged.
            DeleteOutput(outputPath);
            throw;
        }
    }

    /// <summary>
    /// ImageMagick writes the transformed image as a lossless PNG intermediate, and heif-enc then
    /// encodes that PNG into HEVC at the requested quality. The intermediate is always deleted in
    /// the finally block, even when encoding fails or is cancelled.
    /// </summary>
    private async Task<ImageResizeResult> ResizeHeifAsync(
        string sourcePath,
        string outputPath,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            var result = await ImageOperationThread.RunAsync(
                () => ResizeCore(sourcePath, intermediatePath, options),
                cancellationToken).ConfigureAwait(false);
            // When the target keeps the original, ResizeCore has copied the source bytes to the
            // intermediate path. The source is copied again straight to the real output so no
            // re-encode happens.
            if (result.KeptOriginal)
            {
                await ImageOperationThread.RunAsync(() => File.Copy(sourcePath, outputPath, overwrite: true), cancellationToken)
                    .ConfigureAwait(false);
                // ResizeCore reported the intermediate PNG path, so the record copy swaps in the
                // final output path while keeping the measured sizes.
                return result with { OutputPath = outputPath };
            }
            var encoderPath = _toolLocator.GetRequiredToolPath("libheif", "heif-enc");
            // Quality is clamped to 1–100 to stay in heif-enc's range; the argument order is
            // flags, then -o with the output, then the input file last.
            string[] arguments = ["--hevc", "-q", Math.Clamp(options.Quality, 1, 100).ToString(), "-o", outputPath, intermediatePath];
            await _processRunner.RunAsync(encoderPath, arguments, cancellationToken).ConfigureAwait(false);
            return result with { OutputPath = outputPath };
        }
        finally
        {
            DeleteOutput(intermediatePath);
        }
    }

    /// <summary>
    /// Crops keep the source format and reuse the resize pipelines. The crop options are turned
    /// into resize options that carry only pad colour, quality and metadata. The crop geometry
    /// comes from a callback evaluated against the upright source dimensions.
    /// </summary>
    public async Task<ImageResizeResult> CropAsync(
        string sourcePath,
        ImageCropOptions options,
        CancellationToken cancellationToken)
    {
        ValidateCropOptions(options);
        var outputOptions = ToCropOutputOptions(options);
        return await CropAsync(
            sourcePath,
            (sourceWidth, sourceHeight) => CalculateCropTarget(sourcePath, sourceWidth, sourceHeight, options),
            outputOptions,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Predicts the crop output size without reading a file. Example: a 400×300 source in Size mode
    /// asking 500×200 with padding gives a box of 400×200 and a padded result of 500×200.
    /// </summary>
    public static (int Width, int Height) PreviewCropSize(int sourceWidth, int sourceHeight, ImageCropOptions options)
    {
        ValidateCropOptions(options);
        var (cropWidth, cropHeight) = MeasureCropBox(sourceWidth, sourceHeight, options);
        // Padding applies only in Size mode; Ratio mode always stays within the source.
        if (options.PadWhenSmaller && options.Mode == "Size")
        {
            return (Math.Max(cropWidth, Math.Min(options.Width, 100_000)), Math.Max(cropHeight, Math.Min(options.Height, 100_000)));
        }
        return (cropWidth, cropHeight);
    }

    /// <summary>
    /// Only PadColor, Quality and Metadata are taken from the crop options. The crop paths get
    /// their geometry from the target callback and never pass these options to CalculateTarget, so
    /// the method and size fields here do not shape the output.
    /// </summary>
    private static ImageResizeOptions ToCropOutputOptions(ImageCropOptions options) => new(
        Method: "SetLong",
        Width: 800,
        Height: 600,
        LongSide: 800,
        ShortSide: 400,
        OnlyShrink: true)
    {
        PadColor = options.PadColor,
        Quality = options.Quality,
        Metadata = options.Metadata
    };

    /// <summary>
    /// Finds the crop box size. Ratio mode takes the largest box of that ratio that fits the
    /// source, flooring so it never exceeds it. Example: 4000×3000 at 1:1 gives 3000×3000. Size
    /// mode caps each requested side at the source side.
    /// </summary>
    private static (int Width, int Height) MeasureCropBox(int sourceWidth, int sourceHeight, ImageCropOptions options)
    {
        if (options.Mode == "Ratio")
        {
            var target = (double)ClampDimension(options.RatioWidth) / ClampDimension(options.RatioHeight);
            // A zero source height would make this ratio infinite or NaN; callers pass measured
            // image sizes, and PreviewCropSize passes its inputs unchanged.
            var source = (double)sourceWidth / sourceHeight;
            // A source wider than the target ratio loses width, a taller one loses height, and an
            // exact match keeps the whole image; each trimmed side is at least 1 pixel.
            if (source > target)
            {
                return (Math.Max(1, Math.Min(sourceWidth, (int)Math.Floor(sourceHeight * target))), sourceHeight);
            }
            return source < target
                ? (sourceWidth, Math.Max(1, Math.Min(sourceHeight, (int)Math.Floor(sourceWidth / target))))
                : (sourceWidth, sourceHeight);
        }

        return (Math.Min(sourceWidth, ClampDimension(options.Width)), Math.Min(sourceHeight, ClampDimension(options.Height)));
    }

    /// <summary>
    /// Builds the crop target from the upright source size: box size, then placement, then optional
    /// padding up to the requested size.
    /// </summary>
    private static ResizeTarget CalculateCropTarget(
        string sourcePath,
        int sourceWidth,
        int sourceHeight,
        ImageCropOptions options)
    {
        var (cropWidth, cropHeight) = MeasureCropBox(sourceWidth, sourceHeight, options);
        var (x, y) = ResolveCropOrigin(sourcePath, sourceWidth, sourceHeight, cropWidth, cropHeight, options.Position);
        var padWidth = 0;
        var padHeight = 0;
        // Padding only applies in Size mode, and only when the source was too small on at least
        // one side. The canvas takes the larger of the requested and cropped size on each side.
        // Example: a 400×200 box with 500×200 requested pads to 500×200.
        if (options.PadWhenSmaller && options.Mode == "Size")
        {
            var requestedWidth = ClampDimension(options.Width);
            var requestedHeight = ClampDimension(options.Height);
            if (requestedWidth > cropWidth || requestedHeight > cropHeight)
            {
                padWidth = Math.Max(requestedWidth, cropWidth);
                padHeight = Math.Max(requestedHeight, cropHeight);
            }
        }
        // The source can be copied unchanged only when the box covers it entirely and no padding
        // is needed. The padded branch never keeps the original.
        var keepOriginal = cropWidth == sourceWidth && cropHeight == sourceHeight && padWidth == 0;
        return padWidth > 0
            ? ResizeTarget.CropThenPad(x, y, cropWidth, cropHeight, padWidth, padHeight)
            : ResizeTarget.Crop(x, y, cropWidth, cropHeight, keepOriginal);
    }

    /// <summary>
    /// Returns the top-left corner of the crop box. "Auto" centres the box on the detected subject
    /// and clamps it inside the image. Any other value is matched by substring, so a combined name
    /// such as "TopLeft" sets both axes. Values without Left/Right or Top/Bottom centre that axis.
    /// </summary>
    private static (int X, int Y) ResolveCropOrigin(
        string sourcePath,
        int sourceWidth,
        int sourceHeight,
        int cropWidth,
        int cropHeight,
        string position)
    {
        // If subject detection fails, "Auto" contains none of the side names and so falls through
        // to a centred box.
        if (position == "Auto" && TryFindSubjectCentre(sourcePath, cropWidth, cropHeight, out var centreX, out var centreY))
        {
            return (
                Math.Clamp(centreX - cropWidth / 2, 0, Math.Max(0, sourceWidth - cropWidth)),
                Math.Clamp(centreY - cropHeight / 2, 0, Math.Max(0, sourceHeight - cropHeight)));
        }

        var x = position.Contains("Left", StringComparison.Ordinal) ? 0
            : position.Contains("Right", StringComparison.Ordinal) ? sourceWidth - cropWidth
            : (sourceWidth - cropWidth) / 2;
        var y = position.Contains("Top", StringComparison.Ordinal) ? 0
            : position.Contains("Bottom", StringComparison.Ordinal) ? sourceHeight - cropHeight
            : (sourceHeight - cropHeight) / 2;
        // Guards against a negative origin if the box were ever larger than the source.
        return (Math.Max(0, x), Math.Max(0, y));
    }

    /// <summary>
    /// Uses libvips smart crop to locate the most salient point, reported in the upright image's
    /// coordinates. The cropped image itself is discarded; only the attention centre is used.
    /// Returns false when the box already covers the whole image, since there is nothing to choose,
    /// and on any load or processing error, so the caller can fall back to centring.
    /// </summary>
    private static bool TryFindSubjectCentre(string sourcePath, int cropWidth, int cropHeight, out int centreX, out int centreY)
    {
        centreX = 0;
        centreY = 0;
        try
        {
            using var loaded = Image.NewFromFile(sourcePath, access: Enums.Access.Sequential);
            // The crop box is placed on the upright image, so the subject is found on it too.
            using var image = loaded.Autorot();
            if (cropWidth >= image.Width && cropHeight >= image.Height)
            {
                return false;
            }
            // The Min calls keep the requested smart crop within the image when only one side of
            // the box is smaller.
            using var cropped = image.Smartcrop(Math.Min(cropWidth, image.Width), Math.Min(cropHeight, image.Height), out centreX, out centreY);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only the fields the chosen mode reads; any mode other than "Ratio" is treated as Size
    /// mode, matching MeasureCropBox.
    /// </summary>
    private static void ValidateCropOptions(ImageCropOptions options)
    {
        if (options.Mode == "Ratio")
        {
            ValidateDimension(options.RatioWidth, nameof(options.RatioWidth));
            ValidateDimension(options.RatioHeight, nameof(options.RatioHeight));
            return;
        }
        ValidateDimension(options.Width, nameof(options.Width));
        ValidateDimension(options.Height, nameof(options.Height));
    }

    /// <summary>
    /// Same dispatch and cleanup rules as ResizeAsync, but every pipeline takes its geometry from
    /// createTarget instead of CalculateTarget. GIF and HEIF extensions never overlap, so testing
    /// GIF first changes nothing.
    /// </summary>
    private async Task<ImageResizeResult> CropAsync(
        string sourcePath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);
        try
        {
            if (extension == ".gif")
            {
                return await CropGifAsync(sourcePath, outputPath, createTarget, options, cancellationToken).ConfigureAwait(false);
            }
            if (extension is ".heic" or ".heif")
            {
                return await CropHeifAsync(sourcePath, outputPath, createTarget, options, cancellationToken).ConfigureAwait(false);
            }
            var animated = extension == ".webp" &&
                await ImageOperationThread.RunAsync(() => IsAnimated(sourcePath), cancellationToken).ConfigureAwait(false);
            if (animated)
            {
                return await ImageOperationThread.RunAsync(
                    () => TransformAnimatedWebp(sourcePath, outputPath, createTarget, options, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            return await ImageOperationThread.RunAsync(
                () => CropStatic(sourcePath, outputPath, createTarget, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            DeleteOutput(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Mirrors ResizeHeifAsync with CropCore producing the PNG intermediate; the intermediate is
    /// deleted whether or not encoding succeeds.
    /// </summary>
    private async Task<ImageResizeResult> CropHeifAsync(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            var result = await ImageOperationThread.RunAsync(
                () => CropCore(sourcePath, intermediatePath, createTarget, options),
                cancellationToken).ConfigureAwait(false);
            if (result.KeptOriginal)
            {
                await ImageOperationThread.RunAsync(() => File.Copy(sourcePath, outputPath, overwrite: true), cancellationToken)
                    .ConfigureAwait(false);
                return result with { OutputPath = outputPath };
            }

            var encoderPath = _toolLocator.GetRequiredToolPath("libheif", "heif-enc");
            string[] arguments = ["--hevc", "-q", Math.Clamp(options.Quality, 1, 100).ToString(), "-o", outputPath, intermediatePath];
            await _processRunner.RunAsync(encoderPath, arguments, cancellationToken).ConfigureAwait(false);
            return result with { OutputPath = outputPath };
        }
        finally
        {
            DeleteOutput(intermediatePath);
        }
    }

    /// <summary>
    /// Tries NetVips first. If that throws for any reason other than cancellation, the partial
    /// output is removed and the job is redone with ImageMagick. Once cancellation is requested,
    /// the filter lets the exception escape to ResizeAsync, which deletes the output.
    /// </summary>
    private static ImageResizeResult ResizeStatic(
        string sourcePath,
        string outputPath,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            return TransformStaticWithVips(
                sourcePath,
                outputPath,
                (width, height) => CalculateTarget(width, height, options),
                options,
                cancellationToken);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            DeleteOutput(outputPath);
            return ResizeCore(sourcePath, outputPath, options);
        }
    }

    /// <summary>
    /// Crop counterpart of ResizeStatic, with the same rule of falling back to ImageMagick unless
    /// cancellation was requested.
    /// </summary>
    private static ImageResizeResult CropStatic(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            return TransformStaticWithVips(sourcePath, outputPath, createTarget, options, cancellationToken);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            DeleteOutput(outputPath);
            return CropCore(sourcePath, outputPath, createTarget, options);
        }
    }

    /// <summary>
    /// Applies a ResizeTarget with libvips in the same order as ApplyTarget: crop, resize, centred
    /// final crop, padding. Sequential access lets libvips stream the file top to bottom. The
    /// target is computed from the auto-rotated size, so orientation tags are already applied to
    /// the geometry.
    /// </summary>
    private static ImageResizeResult TransformStaticWithVips(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var source = Image.NewFromFile(sourcePath, access: Enums.Access.Sequential);
        using var orientedSource = source.Autorot();
        var originalWidth = orientedSource.Width;
        var originalHeight = orientedSource.Height;

        var target = createTarget(originalWidth, originalHeight);
        // A kept original is a byte copy of the source, so orientation tags and metadata stay as
        // they were, while the reported sizes are the upright ones.
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(
                outputPath,
                originalWidth,
                originalHeight,
                originalWidth,
                originalHeight,
                KeptOriginal: true,
                ContentMapping: target.ContentMapping);
        }

        // transformed always points at the latest stage; each stage's image is kept in its own
        // variable so the finally block can dispose it, while orientedSource is disposed by its
        // using.
        Image transformed = orientedSource;
        Image? cropped = null;
        Image? resized = null;
        Image? finalCropped = null;
        Image? padded = null;
        try
        {
            if (target.CropWidth > 0 && target.CropHeight > 0)
            {
                cropped = transformed.Crop(target.CropX, target.CropY, target.CropWidth, target.CropHeight);
                transformed = cropped;
            }
            // Crop-only targets set Width and Height to the crop size, so no resampling happens
            // for them.
            if (target.Width != transformed.Width || target.Height != transformed.Height)
            {
                var kernel = ResolveVipsKernel(
                    options.Resampling,
                    transformed.Width,
                    transformed.Height,
                    target.Width,
                    target.Height);
                // Horizontal and vertical scales are passed separately, which allows the
                // non-uniform stretch used by exact-size and ratio-stretch targets.
                resized = transformed.Resize(
                    (double)target.Width / transformed.Width,
                    kernel,
                    vscale: (double)target.Height / transformed.Height);
                transformed = resized;
            }
            if (target.FinalCropWidth > 0 && target.FinalCropHeight > 0)
            {
                // The final crop is always centred; integer division puts the extra pixel on the
                // right or bottom when the margin is odd.
                var cropX = Math.Max(0, (transformed.Width - target.FinalCropWidth) / 2);
                var cropY = Math.Max(0, (transformed.Height - target.FinalCropHeight) / 2);
                finalCropped = transformed.Crop(cropX, cropY, target.FinalCropWidth, target.FinalCropHeight);
                transformed = finalCropped;
            }
            if (target.PadWidth > 0 && target.PadHeight > 0)
            {
                // Padding centres the image on a canvas of PadWidth×PadHeight filled with the pad
                // colour. The background array must match the image's band count.
                var embedX = Math.Max(0, (target.PadWidth - transformed.Width) / 2);
                var embedY = Math.Max(0, (target.PadHeight - transformed.Height) / 2);
                padded = transformed.Embed(
                    embedX,
                    embedY,
                    target.PadWidth,
                    target.PadHeight,
                    extend: Enums.Extend.Background,
                    background: ToVipsBackground(options.PadColor, transformed.Bands));
                transformed = padded;
            }

            // Cancellation is checked before the write and again after it. A late cancellation
            // still throws, so the caller deletes the finished file.
            cancellationToken.ThrowIfCancellationRequested();
            transformed.WriteToFile(
                outputPath,
                CreateVipsSaveOptions(Path.GetExtension(outputPath), options, transformed.Width, transformed.Height));
            cancellationToken.ThrowIfCancellationRequested();
            return new ImageResizeResult(
                outputPath,
                originalWidth,
                originalHeight,
                transformed.Width,
                transformed.Height,
                KeptOriginal: false,
                ContentMapping: target.ContentMapping);
        }
        finally
        {
            // Intermediates are disposed in reverse order of creation, after the write has pulled
            // pixels through the whole chain.
            padded?.Dispose();
            finalCropped?.Dispose();
            resized?.Dispose();
            cropped?.Dispose();
        }
    }

    /// <summary>
    /// "Sharp" uses Lanczos3 when either side shrinks and nearest-neighbour when only enlarging,
    /// which keeps pixel edges crisp. "Smooth" uses Mitchell, and any other value uses Lanczos3.
    /// Example: Sharp from 100×100 to 400×400 gives Nearest.
    /// </summary>
    private static Enums.Kernel ResolveVipsKernel(
        string resampling,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        if (resampling == "Sharp")
        {
            return targetWidth < sourceWidth || targetHeight < sourceHeight
                ? Enums.Kernel.Lanczos3
                : Enums.Kernel.Nearest;
        }
        return resampling == "Smooth" ? Enums.Kernel.Mitchell : Enums.Kernel.Lanczos3;
    }

    /// <summary>
    /// Four or more bands get the colour plus an opaque 255 alpha; three bands get plain RGB. Fewer
    /// bands get just the red component.
    /// </summary>
    private static double[] ToVipsBackground(string padColor, int bands)
    {
        var (red, green, blue) = ParsePadColor(padColor);
        return bands switch
        {
            >= 4 => [red, green, blue, 255],
            3 => [red, green, blue],
            _ => [red]
        };
    }

    /// <summary>
    /// Accepts "RRGGBB" or "RGB", with or without a leading '#', trimmed of whitespace. "#1a2b3c"
    /// gives (26, 43, 60), and "f80" expands to "ff8800". Only the first six digits are read, so
    /// any extra characters are ignored. Null, short or non-hex input yields white.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) ParsePadColor(string padColor)
    {
        var hex = padColor?.Trim() ?? string.Empty;
        if (hex.StartsWith('#'))
        {
            hex = hex.Substring(1);
        }
        if (hex.Length == 3)
        {
            hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
        }
        return hex.Length >= 6 &&
               byte.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) &&
               byte.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) &&
               byte.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue)
            ? (red, green, blue)
            : ((byte)255, (byte)255, (byte)255);
    }

    /// <summary>
    /// Always sets libvips "keep" from the metadata policy. Quality Q, clamped to 1–100, is added
    /// only for JPEG, WebP, AVIF and JPEG XL. Any other extension, such as PNG, gets no quality
    /// setting.
    /// </summary>
    private static VOption CreateVipsSaveOptions(string extension, ImageResizeOptions options, int width, int height)
    {
        var saveOptions = new VOption
        {
            { "keep", ImageColorProfilePolicy.ToVipsKeep(options.Metadata) }
        };
        var quality = Math.Clamp(options.Quality, 1, 100);
        switch (extension.ToLowerInvariant())
        {
            case ".jpg":
            case ".jpeg":
                saveOptions.Add("Q", quality);
                saveOptions.Add("optimize_coding", true);
                // JPEG output also gets Huffman table optimisation, and progressive interlacing
                // when the policy accepts the final width and height.
                if (JpegProgressivePolicy.ShouldUseProgressive(width, height))
                {
                    saveOptions.Add("interlace", true);
                }
                break;
            case ".webp":
                saveOptions.Add("Q", quality);
                break;
            case ".avif":
                saveOptions.Add("Q", quality);
                break;
            case ".jxl":
                saveOptions.Add("Q", quality);
                break;
        }
        return saveOptions;
    }

    /// <summary>
    /// Computes the target from the GIF's size as ImageMagick reads it. Targets that need a centred
    /// final crop or padding are processed frame by frame in ImageMagick. Everything else is passed
    /// to gifsicle, which keeps the GIF's own frame encoding.
    /// </summary>
    private async Task<ImageResizeResult> ResizeGifAsync(
        string sourcePath,
        string outputPath,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        using var sourceImage = new MagickImage(sourcePath);
        var originalWidth = checked((int)sourceImage.Width);
        var originalHeight = checked((int)sourceImage.Height);
        var target = CalculateTarget(originalWidth, originalHeight, options);
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(outputPath, originalWidth, originalHeight, originalWidth, originalHeight, KeptOriginal: true, ContentMapping: target.ContentMapping);
        }

        if (RequiresFrameByFrameGif(target))
        {
            return await ImageOperationThread.RunAsync(
                () => TransformGifFrames(sourcePath, outputPath, target, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // GetRequiredToolPath is used here, so a missing gifsicle fails the job; ResizeAsync then
        // deletes the output.
        var gifsiclePath = _toolLocator.GetRequiredToolPath("gifsicle");
        var arguments = CreateGifsicleArguments(sourcePath, outputPath, target);
        await _processRunner.RunAsync(gifsiclePath, arguments, cancellationToken).ConfigureAwait(false);
        // The output is read back so the reported size is what gifsicle actually wrote.
        using var resultImage = new MagickImage(outputPath);
        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)resultImage.Width),
            checked((int)resultImage.Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// True when the target has a centred final crop or a padding canvas; these two steps are
    /// always routed to ImageMagick rather than gifsicle.
    /// </summary>
    private static bool RequiresFrameByFrameGif(ResizeTarget target) =>
        (target.FinalCropWidth > 0 && target.FinalCropHeight > 0) ||
        (target.PadWidth > 0 && target.PadHeight > 0);

    /// <summary>
    /// Coalesce turns every frame into a full-canvas image, so one crop, resize and pad apply the
    /// same way to each. Sizes are read from the first coalesced frame before and after.
    /// Cancellation is checked between frames.
    /// </summary>
    private static ImageResizeResult TransformGifFrames(
        string sourcePath,
        string outputPath,
        ResizeTarget target,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        using var frames = new MagickImageCollection(sourcePath);
        frames.Coalesce();
        var originalWidth = checked((int)frames[0].Width);
        var originalHeight = checked((int)frames[0].Height);
        foreach (var frame in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImageColorProfilePolicy.Apply(frame, options.Metadata);
            ApplyTarget(frame, target, options);
        }
        frames.Write(outputPath, MagickFormat.Gif);
        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)frames[0].Width),
            checked((int)frames[0].Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// Crop targets never resize, so gifsicle can do a plain crop. Only targets with padding are
    /// sent to the frame-by-frame ImageMagick path.
    /// </summary>
    private async Task<ImageResizeResult> CropGifAsync(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        using var sourceImage = new MagickImage(sourcePath);
        var originalWidth = checked((int)sourceImage.Width);
        var originalHeight = checked((int)sourceImage.Height);
        var target = createTarget(originalWidth, originalHeight);
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(outputPath, originalWidth, originalHeight, originalWidth, originalHeight, KeptOriginal: true, ContentMapping: target.ContentMapping);
        }

        if (target.PadWidth > 0 && target.PadHeight > 0)
        {
            return await ImageOperationThread.RunAsync(
                () => TransformGifFrames(sourcePath, outputPath, target, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        var gifsiclePath = _toolLocator.GetRequiredToolPath("gifsicle");
        var arguments = CreateGifsicleArguments(sourcePath, outputPath, target);
        await _processRunner.RunAsync(gifsiclePath, arguments, cancellationToken).ConfigureAwait(false);
        using var resultImage = new MagickImage(outputPath);
        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)resultImage.Width),
            checked((int)resultImage.Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// Performs the ImageMagick version of a resize. It serves both as the NetVips fallback and as
    /// the renderer for the HEIF intermediate. Auto-orientation comes before measuring, so the
    /// geometry matches the NetVips path, and the colour-profile policy is applied before any
    /// pixels change.
    /// </summary>
    private static ImageResizeResult ResizeCore(string sourcePath, string outputPath, ImageResizeOptions options)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        image.AutoOrient();
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        var originalWidth = checked((int)image.Width);
        var originalHeight = checked((int)image.Height);
        var target = CalculateTarget(originalWidth, originalHeight, options);
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(outputPath, originalWidth, originalHeight, originalWidth, originalHeight, KeptOriginal: true, ContentMapping: target.ContentMapping);
        }

        ApplyTarget(image, target, options);
        // The quality setting depends on the output extension, so a ".png" intermediate for HEIF
        // gets none. ImageMagick chooses the output format from the file extension.
        ApplyMagickQuality(image, outputPath, options);
        image.Write(outputPath);
        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)image.Width),
            checked((int)image.Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// Same as ResizeCore, except that the target comes from the crop callback measured on the
    /// auto-oriented image.
    /// </summary>
    private static ImageResizeResult CropCore(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        image.AutoOrient();
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        var originalWidth = checked((int)image.Width);
        var originalHeight = checked((int)image.Height);
        var target = createTarget(originalWidth, originalHeight);
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(outputPath, originalWidth, originalHeight, originalWidth, originalHeight, KeptOriginal: true, ContentMapping: target.ContentMapping);
        }

        ApplyTarget(image, target, options);
        ApplyMagickQuality(image, outputPath, options);
        image.Write(outputPath);
        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)image.Width),
            checked((int)image.Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// Coalesces every frame to full canvas, computes one target from the first frame's size and
    /// applies it to all frames. The frames are then written back as WebP. Cancellation is checked
    /// before each frame is transformed.
    /// </summary>
    private static ImageResizeResult TransformAnimatedWebp(
        string sourcePath,
        string outputPath,
        Func<int, int, ResizeTarget> createTarget,
        ImageResizeOptions options,
        CancellationToken cancellationToken)
    {
        using var frames = new MagickImageCollection(sourcePath);
        frames.Coalesce();
        var originalWidth = checked((int)frames.First()!.Width);
        var originalHeight = checked((int)frames.First()!.Height);
        var target = createTarget(originalWidth, originalHeight);
        if (target.KeepOriginal)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new ImageResizeResult(
                outputPath,
                originalWidth,
                originalHeight,
                originalWidth,
                originalHeight,
                KeptOriginal: true,
                ContentMapping: target.ContentMapping);
        }

        foreach (var image in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImageColorProfilePolicy.Apply(image, options.Metadata);
            ApplyTarget(image, target, options);
        }

        // Quality is set on every frame after all of them are transformed; the WebP writer reads
        // it per frame.
        foreach (var image in frames)
        {
            image.Quality = (uint)Math.Clamp(options.Quality, 1, 100);
        }
        frames.Write(outputPath, MagickFormat.WebP);

        return new ImageResizeResult(
            outputPath,
            originalWidth,
            originalHeight,
            checked((int)frames.First()!.Width),
            checked((int)frames.First()!.Height),
            KeptOriginal: false,
            ContentMapping: target.ContentMapping);
    }

    /// <summary>
    /// Sets ImageMagick quality, clamped to 1–100, only for lossy-capable extensions; other formats
    /// keep ImageMagick's defaults.
    /// </summary>
    private static void ApplyMagickQuality(IMagickImage<byte> image, string outputPath, ImageResizeOptions options)
    {
        var extension = Path.GetExtension(outputPath).ToLowerInvariant();
        if (extension is ".jpg" or ".jxl" or ".jpeg" or ".webp" or ".avif" or ".heic" or ".heif")
        {
            image.Quality = (uint)Math.Clamp(options.Quality, 1, 100);
        }
    }

    /// <summary>
    /// Applies the four target stages to one ImageMagick image in the same order as the NetVips
    /// pipeline. Each stage is skipped when its size fields are zero or, for the resize, when the
    /// size already matches.
    /// </summary>
    private static void ApplyTarget(IMagickImage<byte> image, ResizeTarget target, ImageResizeOptions options)
    {
        if (target.CropWidth > 0 && target.CropHeight > 0)
        {
            image.Crop(new MagickGeometry(target.CropX, target.CropY, (uint)target.CropWidth, (uint)target.CropHeight));
            // Crop leaves the old canvas offset on the image. ResetPage clears it so the later
            // resize and centring work from the new origin and GIF frames are not misplaced.
            image.ResetPage();
        }

        if (target.Width != image.Width || target.Height != image.Height)
        {
            image.FilterType = ResolveMagickFilter(
                options.Resampling,
                (int)image.Width,
                (int)image.Height,
                target.Width,
                target.Height);
            // IgnoreAspectRatio makes ImageMagick hit the exact width and height computed by the
            // target, including non-uniform stretches.
            image.Resize(new MagickGeometry((uint)target.Width, (uint)target.Height) { IgnoreAspectRatio = true });
        }

        if (target.FinalCropWidth > 0 && target.FinalCropHeight > 0)
        {
            var cropX = Math.Max(0, ((int)image.Width - target.FinalCropWidth) / 2);
            var cropY = Math.Max(0, ((int)image.Height - target.FinalCropHeight) / 2);
            image.Crop(new MagickGeometry(cropX, cropY, (uint)target.FinalCropWidth, (uint)target.FinalCropHeight));
            image.ResetPage();
        }

        if (target.PadWidth > 0 && target.PadHeight > 0)
        {
            image.BackgroundColor = CreatePadColor(options.PadColor);
            // Extent with centre gravity enlarges the canvas around the image, filling the new
            // area with BackgroundColor.
            image.Extent(new MagickGeometry((uint)target.PadWidth, (uint)target.PadHeight), Gravity.Center);
        }
    }

    /// <summary>
    /// Builds an opaque ImageMagick colour from the parsed pad colour, falling back to white as
    /// ParsePadColor does.
    /// </summary>
    private static MagickColor CreatePadColor(string padColor)
    {
        var (red, green, blue) = ParsePadColor(padColor);
        return new MagickColor(red, green, blue);
    }

    /// <summary>
    /// ImageMagick counterpart of ResolveVipsKernel. Point plays the role of Nearest, so both
    /// pipelines resample the same way.
    /// </summary>
    private static FilterType ResolveMagickFilter(
        string resampling,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        if (resampling == "Sharp")
        {
            return targetWidth < sourceWidth || targetHeight < sourceHeight
                ? FilterType.Lanczos
                : FilterType.Point;
        }
        return resampling == "Smooth" ? FilterType.Mitchell : FilterType.Lanczos;
    }

    /// <summary>
    /// Ping reads only frame headers, not pixels, so this stays cheap for large files; more than
    /// one frame counts as animated.
    /// </summary>
    private static bool IsAnimated(string sourcePath)
    {
        using var collection = new MagickImageCollection();
        collection.Ping(sourcePath);
        return collection.Count > 1;
    }

    /// <summary>
    /// Predicts the final output size from the same target calculation without touching any file.
    /// Zero sizes are raised to 1 to avoid division by zero. The canvas size wins, then the final
    /// crop size, then the plain resize size. Example: 4000×3000 with "SetLong" 800 gives 800×600.
    /// </summary>
    public static (int Width, int Height) PreviewOutputSize(int sourceWidth, int sourceHeight, ImageResizeOptions options)
    {
        var target = CalculateTarget(Math.Max(1, sourceWidth), Math.Max(1, sourceHeight), options);
        if (target.KeepOriginal)
        {
            return (sourceWidth, sourceHeight);
        }
        return target.PadWidth > 0 && target.PadHeight > 0
            ? (target.PadWidth, target.PadHeight)
            : target.FinalCropWidth > 0 && target.FinalCropHeight > 0
                ? (target.FinalCropWidth, target.FinalCropHeight)
                : (target.Width, target.Height);
    }

    /// <summary>
    /// Maps the method name to a geometry rule. ResizeAsync rejects unknown methods first, so the
    /// default arm is reached only from callers that skip ValidateResizeOptions, such as
    /// PreviewOutputSize.
    /// </summary>
    private static ResizeTarget CalculateTarget(int originalWidth, int originalHeight, ImageResizeOptions options) =>
        options.Method switch
        {
            "FitWidth" => ScaleByWidth(originalWidth, originalHeight, options.Width, options.OnlyShrink),
            "FitHeight" => ScaleByHeight(originalWidth, originalHeight, options.Height, options.OnlyShrink),
            "SetShort" => ScaleByShortSide(originalWidth, originalHeight, options.ShortSide, options.OnlyShrink),
            "SetLong" => ScaleByLongSide(originalWidth, originalHeight, options.LongSide, options.OnlyShrink),
            "SetPercent" => ScaleByPercent(originalWidth, originalHeight, options.Percent),
            "SetRatio" => ReshapeToRatio(originalWidth, originalHeight, options.Width, options.Height, options.RatioFit),
            "SetSize" => FitToSize(originalWidth, originalHeight, options.Width, options.Height, options.Fit),
            _ => ScaleByLongSide(originalWidth, originalHeight, options.LongSide, options.OnlyShrink)
        };

    /// <summary>
    /// The percentage is clamped to 1–400 and OnlyShrink is ignored. Each side rounds to the
    /// nearest pixel with a minimum of 1. Example: 1000×750 at 50% gives 500×375; at 100% the sizes
    /// match and the original is kept.
    /// </summary>
    private static ResizeTarget ScaleByPercent(int originalWidth, int originalHeight, int percent)
    {
        var scale = Math.Clamp(percent, 1, 400) / 100.0;
        var width = Math.Max(1, (int)Math.Round(originalWidth * scale));
        var height = Math.Max(1, (int)Math.Round(originalHeight * scale));
        ValidateCalculatedDimensions(width, height);
        return ResizeTarget.Resize(originalWidth, originalHeight, width, height, width == originalWidth && height == originalHeight);
    }

    /// <summary>
    /// "Stretch" keeps the width and recomputes the height from the ratio, distorting the image:
    /// 1200×800 at 1:1 becomes 1200×1200. Any other fit crops to the ratio instead.
    /// </summary>
    private static ResizeTarget ReshapeToRatio(int originalWidth, int originalHeight, int ratioWidth, int ratioHeight, string ratioFit)
    {
        if (ratioFit == "Stretch")
        {
            var width = ClampDimension(ratioWidth);
            var height = ClampDimension(ratioHeight);
            var resultHeight = Math.Max(1, (int)Math.Round((double)(originalWidth * height) / width));
            ValidateCalculatedDimensions(originalWidth, resultHeight);
            return ResizeTarget.Resize(originalWidth, originalHeight, originalWidth, resultHeight, resultHeight == originalHeight);
        }
        return CropToRatio(originalWidth, originalHeight, ratioWidth, ratioHeight);
    }

    /// <summary>
    /// "Cover" fills the box and trims the overflow, "Contain" fits inside and pads, and any other
    /// value resizes to the exact size, ignoring aspect ratio.
    /// </summary>
    private static ResizeTarget FitToSize(int originalWidth, int originalHeight, int width, int height, string fit) =>
        fit switch
        {
            "Cover" => ResizeAndCropToSize(originalWidth, originalHeight, width, height),
            "Contain" => ResizeAndPadToSize(originalWidth, originalHeight, width, height),
            _ => ResizeToSize(originalWidth, originalHeight, width, height)
        };

    /// <summary>
    /// Uses the smaller scale so the whole image fits, then pads to the requested box. Example:
    /// 1600×900 into 800×800 scales by 0.5 to 800×450 and pads to 800×800, leaving 175 pixels above
    /// and below. The Clamp keeps rounding from overshooting the box.
    /// </summary>
    private static ResizeTarget ResizeAndPadToSize(int originalWidth, int originalHeight, int width, int height)
    {
        var requestedWidth = ClampDimension(width);
        var requestedHeight = ClampDimension(height);
        ValidateCalculatedDimensions(requestedWidth, requestedHeight);
        var scale = Math.Min((double)requestedWidth / originalWidth, (double)requestedHeight / originalHeight);
        var resizedWidth = Math.Clamp((int)Math.Round(originalWidth * scale), 1, requestedWidth);
        var resizedHeight = Math.Clamp((int)Math.Round(originalHeight * scale), 1, requestedHeight);
        return ResizeTarget.ResizeAndPad(
            originalWidth,
            originalHeight,
            resizedWidth,
            resizedHeight,
            requestedWidth,
            requestedHeight,
            requestedWidth == originalWidth && requestedHeight == originalHeight);
    }

    /// <summary>
    /// Resizes to the requested size exactly; the aspect ratio is not preserved.
    /// </summary>
    private static ResizeTarget ResizeToSize(int originalWidth, int originalHeight, int width, int height)
    {
        var requestedWidth = ClampDimension(width);
        var requestedHeight = ClampDimension(height);
        ValidateCalculatedDimensions(requestedWidth, requestedHeight);
        return ResizeTarget.Resize(
            originalWidth,
            originalHeight,
            requestedWidth,
            requestedHeight,
            requestedWidth == originalWidth && requestedHeight == originalHeight);
    }

    /// <summary>
    /// With OnlyShrink, a target at or above the source width keeps the original untouched.
    /// Otherwise the height follows proportionally: 4000×3000 to width 1000 gives 1000×750.
    /// </summary>
    private static ResizeTarget ScaleByWidth(int originalWidth, int originalHeight, int width, bool onlyShrink)
    {
        var target = ClampDimension(width);
        if (onlyShrink && target >= originalWidth)
        {
            return ResizeTarget.Resize(originalWidth, originalHeight, originalWidth, originalHeight, true);
        }
        var scaledHeight = ScaleProportionally(originalHeight, target, originalWidth);
        ValidateCalculatedDimensions(target, scaledHeight);
        return ResizeTarget.Resize(originalWidth, originalHeight, target, scaledHeight, target == originalWidth && scaledHeight == originalHeight);
    }

    private static ResizeTarget ScaleByHeight(int originalWidth, int originalHeight, int height, bool onlyShrink)
    {
        var target = ClampDimension(height);
        if (onlyShrink && target >= originalHeight)
        {
            return ResizeTarget.Resize(originalWidth, originalHeight, originalWidth, originalHeight, true);
        }
        var scaledWidth = ScaleProportionally(originalWidth, target, originalHeight);
        ValidateCalculatedDimensions(scaledWidth, target);
        return ResizeTarget.Resize(originalWidth, originalHeight, scaledWidth, target, scaledWidth == originalWidth && target == originalHeight);
    }

    /// <summary>
    /// A landscape image's short side is its height; squares and portraits scale by width.
    /// </summary>
    private static ResizeTarget ScaleByShortSide(int originalWidth, int originalHeight, int shortSide, bool onlyShrink) =>
        originalWidth > originalHeight
            ? ScaleByHeight(originalWidth, originalHeight, shortSide, onlyShrink)
            : ScaleByWidth(originalWidth, originalHeight, shortSide, onlyShrink);

    /// <summary>
    /// A portrait image's long side is its height; squares and landscapes scale by width, so
    /// "SetLong" on a square sets its width.
    /// </summary>
    private static ResizeTarget ScaleByLongSide(int originalWidth, int originalHeight, int longSide, bool onlyShrink) =>
        originalWidth < originalHeight
            ? ScaleByHeight(originalWidth, originalHeight, longSide, onlyShrink)
            : ScaleByWidth(originalWidth, originalHeight, longSide, onlyShrink);

    /// <summary>
    /// Cuts the largest centred box of the requested ratio, rounding to the nearest pixel. Example:
    /// 1920×1080 at 1:1 gives a 1080×1080 box at x 420. When the ratios are equal, the full image
    /// is kept.
    /// </summary>
    private static ResizeTarget CropToRatio(int originalWidth, int originalHeight, int ratioWidth, int ratioHeight)
    {
        var targetWidth = ClampDimension(ratioWidth);
        var targetHeight = ClampDimension(ratioHeight);
        var targetRatio = (double)targetWidth / targetHeight;
        var sourceRatio = (double)originalWidth / originalHeight;
        var cropWidth = originalWidth;
        var cropHeight = originalHeight;

        if (sourceRatio > targetRatio)
        {
            cropWidth = Math.Max(1, (int)Math.Round(originalHeight * targetRatio));
        }
        else if (sourceRatio < targetRatio)
        {
            cropHeight = Math.Max(1, (int)Math.Round(originalWidth / targetRatio));
        }

        var x = Math.Max(0, (originalWidth - cropWidth) / 2);
        var y = Math.Max(0, (originalHeight - cropHeight) / 2);
        return ResizeTarget.Crop(x, y, cropWidth, cropHeight, cropWidth == originalWidth && cropHeight == originalHeight);
    }

    /// <summary>
    /// Uses the larger scale so the image covers the box. Ceiling ensures neither side falls a
    /// pixel short, and a centred final crop then trims to size. Example: 2000×1000 to 500×500
    /// scales by 0.5 to 1000×500, then crops 500×500 starting at x 250.
    /// </summary>
    private static ResizeTarget ResizeAndCropToSize(int originalWidth, int originalHeight, int width, int height)
    {
        var requestedWidth = ClampDimension(width);
        var requestedHeight = ClampDimension(height);
        var scale = Math.Max((double)requestedWidth / originalWidth, (double)requestedHeight / originalHeight);
        var resizedWidth = Math.Max(requestedWidth, (int)Math.Ceiling(originalWidth * scale));
        var resizedHeight = Math.Max(requestedHeight, (int)Math.Ceiling(originalHeight * scale));
        ValidateCalculatedDimensions(resizedWidth, resizedHeight);
        return ResizeTarget.ResizeAndFinalCrop(
            originalWidth,
            originalHeight,
            resizedWidth,
            resizedHeight,
            requestedWidth,
            requestedHeight,
            requestedWidth == originalWidth && requestedHeight == originalHeight);
    }

    private static ResizeTarget CalculateFixedCrop(
        int originalWidth,
        int originalHeight,
        int width,
        int height,
        string position)
    {
        var cropWidth = Math.Min(originalWidth, ClampDimension(width));
        var cropHeight = Math.Min(originalHeight, ClampDimension(height));
        return PositionCrop(originalWidth, originalHeight, cropWidth, cropHeight, position);
    }

    private static ResizeTarget CalculateRatioCrop(
        int originalWidth,
        int originalHeight,
        int ratioWidth,
        int ratioHeight,
        string position)
    {
        var targetRatio = (double)ClampDimension(ratioWidth) / ClampDimension(ratioHeight);
        var sourceRatio = (double)originalWidth / originalHeight;
        var cropWidth = originalWidth;
        var cropHeight = originalHeight;
        if (sourceRatio > targetRatio)
        {
            cropWidth = Math.Max(1, Math.Min(originalWidth, (int)Math.Floor(originalHeight * targetRatio)));
        }
        else if (sourceRatio < targetRatio)
        {
            cropHeight = Math.Max(1, Math.Min(originalHeight, (int)Math.Floor(originalWidth / targetRatio)));
        }
        return PositionCrop(originalWidth, originalHeight, cropWidth, cropHeight, position);
    }

    private static ResizeTarget PositionCrop(
        int originalWidth,
        int originalHeight,
        int cropWidth,
        int cropHeight,
        string position)
    {
        var x = position.Contains("Left", StringComparison.Ordinal) ? 0
            : position.Contains("Right", StringComparison.Ordinal) ? originalWidth - cropWidth
            : (originalWidth - cropWidth) / 2;
        var y = position.Contains("Top", StringComparison.Ordinal) ? 0
            : position.Contains("Bottom", StringComparison.Ordinal) ? originalHeight - cropHeight
            : (originalHeight - cropHeight) / 2;
        return ResizeTarget.Crop(x, y, cropWidth, cropHeight, cropWidth == originalWidth && cropHeight == originalHeight);
    }

    /// <summary>
    /// Scales value by target/source and rounds, with a floor of 1: a 3000 height with a width
    /// going from 4000 to 1000 becomes 750.
    /// </summary>
    private static int ScaleProportionally(int value, int target, int source) =>
        Math.Max(1, (int)Math.Round(value * ((double)target / source)));

    /// <summary>
    /// Keeps requested sizes in 1–100000 so zero or negative input cannot reach a division.
    /// </summary>
    private static int ClampDimension(int value) => Math.Clamp(value, 1, 100_000);

    /// <summary>
    /// Rejects any side over 100000 with ArgumentOutOfRangeException, and a total area over
    /// MaximumOutputPixels with InvalidOperationException. The long cast matters because 100000 ×
    /// 100000 overflows an int.
    /// </summary>
    private static void ValidateCalculatedDimensions(int width, int height)
    {
        if (width > 100_000 || height > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Calculated dimensions cannot exceed 100000 pixels.");
        }
        if ((long)width * height > MaximumOutputPixels)
        {
            throw new InvalidOperationException("The requested output size is too large.");
        }
    }

    /// <summary>
    /// Checks only the fields the chosen method reads, so unrelated fields may hold any value. The
    /// percent range matches the clamp in ScaleByPercent, and unknown methods fail here rather than
    /// silently falling back to the long side.
    /// </summary>
    private static void ValidateResizeOptions(ImageResizeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        switch (options.Method)
        {
            case "FitWidth":
                ValidateDimension(options.Width, nameof(options.Width));
                break;
            case "FitHeight":
                ValidateDimension(options.Height, nameof(options.Height));
                break;
            case "SetShort":
                ValidateDimension(options.ShortSide, nameof(options.ShortSide));
                break;
            case "SetLong":
                ValidateDimension(options.LongSide, nameof(options.LongSide));
                break;
            case "SetPercent":
                if (options.Percent is < 1 or > 400)
                {
                    throw new ArgumentOutOfRangeException(nameof(options), options.Percent, "Scale must be between 1 and 400 percent.");
                }
                break;
            case "SetRatio":
            case "SetSize":
                ValidateDimension(options.Width, nameof(options.Width));
                ValidateDimension(options.Height, nameof(options.Height));
                break;
            default:
                throw new ArgumentException("Unsupported resize method.", nameof(options));
        }
    }

    /// <summary>
    /// Shared 1–100000 bound for every user-supplied size; the same limit is enforced by
    /// ClampDimension and ValidateCalculatedDimensions.
    /// </summary>
    private static void ValidateDimension(int value, string parameterName)
    {
        if (value is < 1 or > 100_000)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "Dimension must be between 1 and 100000.");
        }
    }

    /// <summary>
    /// Runs during cleanup, so any deletion error is swallowed and never masks the exception being
    /// rethrown. File.Delete does nothing when the file does not exist.
    /// </summary>
    private static void DeleteOutput(string outputPath)
    {
        try
        {
            File.Delete(outputPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the gifsicle command line in processing order: crop, resize, centred final crop, then
    /// the input file, then -o with the output. The resize flag is omitted when the size equals the
    /// crop size, as it does for every crop-only target. Example: a 300×200 crop at (10, 20) yields
    /// "--crop" "10,20+300x200".
    /// </summary>
    private static IReadOnlyList<string> CreateGifsicleArguments(string sourcePath, string outputPath, ResizeTarget target)
    {
        var arguments = new List<string>();
        if (target.CropWidth > 0 && target.CropHeight > 0)
        {
            arguments.Add("--crop");
            arguments.Add($"{target.CropX},{target.CropY}+{target.CropWidth}x{target.CropHeight}");
        }
        if (target.Width > 0 && target.Height > 0 &&
            (target.CropWidth == 0 || target.Width != target.CropWidth || target.Height != target.CropHeight))
        {
            arguments.Add("--resize");
            arguments.Add($"{target.Width}x{target.Height}");
        }
        if (target.FinalCropWidth > 0 && target.FinalCropHeight > 0)
        {
            var x = Math.Max(0, (target.Width - target.FinalCropWidth) / 2);
            var y = Math.Max(0, (target.Height - target.FinalCropHeight) / 2);
            arguments.Add("--crop");
            arguments.Add($"{x},{y}+{target.FinalCropWidth}x{target.FinalCropHeight}");
        }
        arguments.Add(sourcePath);
        arguments.Add("-o");
        arguments.Add(outputPath);
        return arguments;
    }

    /// <summary>
    /// Describes one transformation. The Crop fields select a source region first, and zero crop
    /// sizes mean no crop. Width and Height are the size after cropping and resizing. The FinalCrop
    /// fields trim a centred region after resizing, and PadWidth and PadHeight give the centred
    /// canvas, with zero meaning none. ContentMapping records, in source coordinates, the rectangle
    /// that the output frame covers.
    /// </summary>
    private sealed record ResizeTarget(
        int Width,
        int Height,
        int CropX,
        int CropY,
        int CropWidth,
        int CropHeight,
        int FinalCropWidth,
        int FinalCropHeight,
        bool KeepOriginal,
        ImageContentMapping ContentMapping)
    {
        public int PadWidth { get; init; }

        public int PadHeight { get; init; }

        /// <summary>
        /// Resizes the whole image, so the mapping is always the full source rectangle.
        /// </summary>
        public static ResizeTarget Resize(
            int originalWidth,
            int originalHeight,
            int width,
            int height,
            bool keepOriginal) =>
            new(width, height, 0, 0, 0, 0, 0, 0, keepOriginal, new ImageContentMapping(0, 0, originalWidth, originalHeight));

        /// <summary>
        /// Width and Height equal the crop size, so the pipelines skip resampling and only cut the
        /// region.
        /// </summary>
        public static ResizeTarget Crop(int x, int y, int width, int height, bool keepOriginal) =>
            new(width, height, x, y, width, height, 0, 0, keepOriginal, new ImageContentMapping(x, y, width, height));

        public static ResizeTarget CropThenResize(
            int cropX,
            int cropY,
            int cropWidth,
            int cropHeight,
            int width,
            int height,
            bool keepOriginal) =>
            new(
                width,
                height,
                cropX,
                cropY,
                cropWidth,
                cropHeight,
                0,
                0,
                KeepOriginal: keepOriginal,
                ContentMapping: new ImageContentMapping(cropX, cropY, cropWidth, cropHeight));

        /// <summary>
        /// Keeps the crop size and adds a centred canvas. The mapping extends the crop box by the
        /// padding offsets. Example: a 400×200 crop at (0, 50) padded to 500×200 maps to (-50, 50,
        /// 500, 200). The original is never kept.
        /// </summary>
        public static ResizeTarget CropThenPad(int cropX, int cropY, int cropWidth, int cropHeight, int padWidth, int padHeight)
        {
            var embedX = Math.Max(0, (padWidth - cropWidth) / 2);
            var embedY = Math.Max(0, (padHeight - cropHeight) / 2);
            var mapping = new ImageContentMapping(cropX - embedX, cropY - embedY, padWidth, padHeight);
            return new ResizeTarget(cropWidth, cropHeight, cropX, cropY, cropWidth, cropHeight, 0, 0, false, mapping)
            {
                PadWidth = padWidth,
                PadHeight = padHeight
            };
        }

        /// <summary>
        /// The mapping divides the padded canvas by the scale to express it in source pixels.
        /// Example: 1600×900 resized to 800×450 and padded to 800×800 has scale 0.5 and offset 175,
        /// giving (0, -350, 1600, 1600).
        /// </summary>
        public static ResizeTarget ResizeAndPad(
            int originalWidth,
            int originalHeight,
            int width,
            int height,
            int padWidth,
            int padHeight,
            bool keepOriginal)
        {
            var scaleX = (double)width / originalWidth;
            var scaleY = (double)height / originalHeight;
            var embedX = Math.Max(0d, (padWidth - width) / 2d);
            var embedY = Math.Max(0d, (padHeight - height) / 2d);
            var mapping = new ImageContentMapping(
                -embedX / scaleX,
                -embedY / scaleY,
                padWidth / scaleX,
                padHeight / scaleY);
            return new ResizeTarget(width, height, 0, 0, 0, 0, 0, 0, keepOriginal, mapping)
            {
                PadWidth = padWidth,
                PadHeight = padHeight
            };
        }

        /// <summary>
        /// The mapping converts the centred final-crop window back through the scale. Example:
        /// 2000×1000 resized to 1000×500 with a 500×500 crop has offset 250 and scale 0.5, giving
        /// (500, 0, 1000, 1000).
        /// </summary>
        public static ResizeTarget ResizeAndFinalCrop(
            int originalWidth,
            int originalHeight,
            int width,
            int height,
            int cropWidth,
            int cropHeight,
            bool keepOriginal)
        {
            var scaleX = (double)width / originalWidth;
            var scaleY = (double)height / originalHeight;
            var cropX = Math.Max(0d, (width - cropWidth) / 2d);
            var cropY = Math.Max(0d, (height - cropHeight) / 2d);
            var mapping = new ImageContentMapping(cropX / scaleX, cropY / scaleY, cropWidth / scaleX, cropHeight / scaleY);
            return new ResizeTarget(width, height, 0, 0, 0, 0, cropWidth, cropHeight, keepOriginal, mapping);
        }
    }
}
