/*
 * Compresses one image or PDF into a temporary file chosen by its lowercased extension, using
 * libvips, Magick.NET or external tools (cjpeg, pngquant, oxipng, gifsicle, heif-enc, qpdf)
 * started through the process runner. CompressAsync either binary-searches a quality level against
 * a byte budget or runs a single format-specific pass, then measures the result and copies the
 * source over it when the result is not smaller. Static semaphores shared by every instance cap
 * how many of the heaviest encoders run at once. Intermediate files are deleted in finally blocks,
 * and the output file is deleted whenever compression throws. Metadata handling goes through
 * ImageColorProfilePolicy.
 */
using ImageMagick;
using ImageMagick.Formats;
using NetVips;
using static NetVips.Enums;
using PicSmaller.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.Services;

/// <summary>
/// Each instance owns its tool locator, its process runner and a workspace that supplies temporary
/// paths. The concurrency gates are static, so their limits hold across all instances in the
/// process.
/// </summary>
public sealed class ImageCompressionService
{
    /// <summary>
    /// Seven probes are enough to narrow the 10..95 range (86 values) down to a single quality,
    /// because 2^7 = 128. The loop also stops early once low passes high.
    /// </summary>
    private const int TargetSearchIterations = 7;
    private const int MinimumSearchQuality = 10;
    /// <summary>
    /// Also used as the upper clamp for the PDF image quality.
    /// </summary>
    private const int MaximumSearchQuality = 95;
    /// <summary>
    /// These keys are stored on the result. The key stays empty when a plain, non-target
    /// compression produces a smaller file.
    /// </summary>
    public const string OutcomeAlreadyOptimized = "alreadyOptimized";
    public const string OutcomeTargetReached = "targetReached";
    public const string OutcomeTargetMissed = "targetMissed";

    /// <summary>
    /// Allows one oxipng run at a time.
    /// </summary>
    private static readonly SemaphoreSlim OxiPngGate = new(1, 1);
    /// <summary>
    /// ProcessorCount / 4 is kept between 1 and 2. Two cores give 0, raised to 1. Eight cores give
    /// 2. Sixteen cores give 4, capped at 2.
    /// </summary>
    private static readonly SemaphoreSlim MozJpegGate = new(Math.Max(1, Math.Min(2, Environment.ProcessorCount / 4)));
    private static readonly SemaphoreSlim AnimatedWebpGate = new(Math.Max(1, Math.Min(2, Environment.ProcessorCount / 4)));
    /// <summary>
    /// A fixed limit of two concurrent AVIF encodes, whatever the core count.
    /// </summary>
    private static readonly SemaphoreSlim AvifGate = new(2, 2);
    private readonly ExternalToolLocator _toolLocator;
    private readonly ExternalProcessRunner _processRunner;
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;

    public ImageCompressionService(TemporaryImageWorkspace temporaryImageWorkspace)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _toolLocator = new ExternalToolLocator();
        _processRunner = new ExternalProcessRunner();
    }

    /// <summary>
    /// Expects the extension with its leading dot and compares case-insensitively. These are the
    /// formats whose quality setting the target-size search can vary.
    /// </summary>
    public static bool SupportsTargetSize(string extension)
    {
        var normalized = extension.ToLowerInvariant();
        return normalized is ".jpg" or ".jpeg" or ".webp" or ".avif" or ".heic" or ".heif";
    }

    /// <summary>
    /// Reports the extensions that have a lossless switch in this service. .jpg, .jxl and .pdf are
    /// not among them.
    /// </summary>
    public static bool SupportsLosslessMode(string extension)
    {
        var normalized = extension.ToLowerInvariant();
        return normalized is ".png" or ".gif" or ".webp" or ".avif" or ".tif" or ".tiff";
    }

    public async Task<ImageCompressionResult> CompressAsync(
        string sourcePath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        // Lowercasing here lets every later switch match ".JPG" as ".jpg".
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);

        try
        {
            // This stays empty on the plain path and is only filled by the target search or the
            // already-optimized check below.
            var outcomeKey = string.Empty;
            string engineName;
            // Target size applies only to formats with a searchable quality. A PNG with target
            // size enabled, for example, falls through to the normal engine.
            if (options.TargetSizeEnabled && SupportsTargetSize(extension))
            {
                // Lossless modes have no notion of a target size, so the lossless
                // flags are ignored here even if the caller left them enabled.
                (engineName, outcomeKey) = await CompressToTargetSizeAsync(
                    sourcePath, outputPath, extension, options, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                engineName = await CompressWithFormatEngineAsync(
                    sourcePath, outputPath, extension, options, cancellationToken).ConfigureAwait(false);
            }

            // The size comparison and the possible copy run through ImageOperationThread.RunAsync,
            // under the same cancellation token.
            return await ImageOperationThread.RunAsync(() =>
            {
                var originalSize = new FileInfo(sourcePath).Length;
                var compressedSize = new FileInfo(outputPath).Length;
                // Equal size counts as already optimized as well. Example: a 500 KB source that
                // compresses to 520 KB is replaced by a copy of itself and reported as 500 KB.
                // That outcome key overrides targetReached or targetMissed.
                var alreadyOptimized = compressedSize >= originalSize;
                if (alreadyOptimized)
                {
                    File.Copy(sourcePath, outputPath, overwrite: true);
                    compressedSize = originalSize;
                    outcomeKey = OutcomeAlreadyOptimized;
                }

                return new ImageCompressionResult(
                    outputPath,
                    originalSize,
                    compressedSize,
                    alreadyOptimized,
                    engineName)
                { OutcomeKey = outcomeKey };
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // This covers failures and cancellation alike, so a partially written output is never
            // left behind. DeleteOutput swallows its own errors, so the original exception is the
            // one rethrown.
            DeleteOutput(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Dispatches on the lowercased extension and returns the engine name for the result. Unlisted
    /// extensions such as .bmp go to the generic libvips path, which then falls back to Magick.NET
    /// with only the metadata "keep" option set.
    /// </summary>
    private Task<string> CompressWithFormatEngineAsync(
        string sourcePath,
        string outputPath,
        string extension,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        return extension switch
        {
            ".jpg" or ".jpeg" => CompressJpegAsync(sourcePath, outputPath, options, cancellationToken),
            ".png" => CompressPngAsync(sourcePath, outputPath, options, cancellationToken),
            ".gif" => CompressGifAsync(sourcePath, outputPath, options, cancellationToken),
            ".webp" => CompressWebpAsync(sourcePath, outputPath, options, cancellationToken),
            ".heic" or ".heif" => CompressHeifAsync(sourcePath, outputPath, options, cancellationToken),
            ".jxl" => CompressJxlAsync(sourcePath, outputPath, options, cancellationToken),
            ".tif" or ".tiff" => CompressTiffAsync(sourcePath, outputPath, options, cancellationToken),
            ".avif" => CompressAvifAsync(sourcePath, outputPath, options, cancellationToken),
            ".pdf" => CompressPdfAsync(sourcePath, outputPath, options, cancellationToken),
            _ => CompressWithVipsThenMagickAsync(
                sourcePath,
                outputPath,
                extension,
                options,
                cancellationToken)
        };
    }

    /// <summary>
    /// Binary search over quality. Each probe is written to a candidate file, and every probe that
    /// fits is copied to the output, so the output ends up holding the highest quality that fitted.
    /// Example: with a 200 KB budget and JpegQuality 80 the search starts at low 10, high 80. It
    /// tries 45; if that fits, it tries 63. The returned engine name comes from the last probe, not
    /// necessarily from the probe that was kept.
    /// </summary>
    private async Task<(string EngineName, string OutcomeKey)> CompressToTargetSizeAsync(
        string sourcePath,
        string outputPath,
        string extension,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        // A target of zero or less is raised to 1 KB (1024 bytes). Multiplying by 1024L keeps the
        // arithmetic in long.
        var targetBytes = Math.Max(1, options.TargetSizeKilobytes) * 1024L;
        // Probes write to their own path, so a probe that is too large never overwrites the best
        // output found so far.
        var candidatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);
        var engineName = string.Empty;
        var bestQuality = -1;
        var low = MinimumSearchQuality;
        // The user's quality is the ceiling, capped at 95. If it is below 10, low exceeds high,
        // the loop never runs, and the method goes straight to the minimum-quality fallback.
        var high = Math.Min(MaximumSearchQuality, GetQualityForTargetSearch(extension, options));

        try
        {
            for (var iteration = 0; iteration < TargetSearchIterations && low <= high; iteration++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Integer midpoint, for example (10 + 80) / 2 = 45.
                var quality = (low + high) / 2;
                engineName = await CompressWithFormatEngineAsync(
                    sourcePath,
                    candidatePath,
                    extension,
                    WithQualityForTargetSearch(extension, options, quality),
                    cancellationToken).ConfigureAwait(false);

                // A candidate exactly equal to the budget counts as fitting.
                if (new FileInfo(candidatePath).Length <= targetBytes)
                {
                    bestQuality = quality;
                    File.Copy(candidatePath, outputPath, overwrite: true);
                    low = quality + 1;
                }
                else
                {
                    high = quality - 1;
                }
            }

            // A non-negative bestQuality means at least one probe fitted, and its file is already
            // at outputPath.
            if (bestQuality >= 0)
            {
                return (engineName, OutcomeTargetReached);
            }

            // No probe fitted, so the smallest setting (quality 10) is written directly to the
            // output and reported as missed. CompressAsync may still relabel it as
            // alreadyOptimized.
            engineName = await CompressWithFormatEngineAsync(
                sourcePath,
                outputPath,
                extension,
                WithQualityForTargetSearch(extension, options, MinimumSearchQuality),
                cancellationToken).ConfigureAwait(false);
            return (engineName, OutcomeTargetMissed);
        }
        finally
        {
            // The candidate is removed on success, failure and cancellation alike.
            DeleteOutput(candidatePath);
        }
    }

    /// <summary>
    /// Picks the user's quality for the format as the search ceiling. Any extension not listed uses
    /// JpegQuality.
    /// </summary>
    private static int GetQualityForTargetSearch(string extension, ImageCompressionOptions options)
    {
        return extension switch
        {
            ".webp" => options.WebpQuality,
            ".avif" => options.AvifQuality,
            ".heic" or ".heif" => options.HeifQuality,
            _ => options.JpegQuality
        };
    }

    /// <summary>
    /// Builds a copy of the options with the probe quality set. For WebP and AVIF it also turns
    /// lossless off, since a lossless encode would not respond to quality. HEIF has no lossless
    /// flag here.
    /// </summary>
    private static ImageCompressionOptions WithQualityForTargetSearch(
        string extension,
        ImageCompressionOptions options,
        int quality)
    {
        return extension switch
        {
            ".webp" => options with { WebpQuality = quality, WebpLossless = false },
            ".avif" => options with { AvifQuality = quality, AvifLossless = false },
            ".heic" or ".heif" => options with { HeifQuality = quality },
            _ => options with { JpegQuality = quality }
        };
    }

    /// <summary>
    /// Delete errors are swallowed so that cleanup in catch and finally blocks cannot mask the
    /// exception in flight. A missing file is not an error for File.Delete.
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
    /// Extreme mode decodes with Magick.NET into a stripped PPM, saves any ICC profile to its own
    /// file, and hands both to cjpeg. Otherwise the generic libvips-then-Magick path is used.
    /// </summary>
    private async Task<string> CompressJpegAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        if (!options.JpegExtremeMode)
        {
            return await CompressWithVipsThenMagickAsync(
                sourcePath,
                outputPath,
                ".jpg",
                options,
                cancellationToken).ConfigureAwait(false);
        }

        var mozjpegPath = _toolLocator.GetRequiredToolPath("mozjpeg", "cjpeg");
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".ppm");
        var profilePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".icc");

        // The wait is outside the try, so a cancelled wait, which holds no slot, never reaches
        // Release. The gate also covers the decode and the PPM write, not just cjpeg.
        await MozJpegGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var hasProfile = await ImageOperationThread.RunAsync(() =>
            {
                using var image = MagickImageLoader.Load(sourcePath);
                // The pixels are turned upright, since the orientation tag is stripped below.
                image.AutoOrient();
                // Only "None" drops the profile. Both "All" and "ColorProfile" keep just the ICC
                // profile here, because Strip removes everything else and PPM holds no metadata.
                var profile = options.Metadata == ImageColorProfilePolicy.KeepNone
                    ? null : image.GetColorProfile();
                if (profile is not null)
                    File.WriteAllBytes(profilePath, profile.ToByteArray());
                image.Strip();
                image.Write(intermediatePath, MagickFormat.Ppm);
                return profile is not null;
            }, cancellationToken).ConfigureAwait(false);

            // Clamp rounds before clamping, so a quality of 80.6 becomes 81.
            var arguments = new List<string>
            {
                "-quality", Clamp(options.JpegQuality, 1, 100).ToString()
            };
            // "Full" sets 1x1 sampling on all three components, which means no chroma subsampling.
            // Any other value leaves cjpeg's default sampling.
            if (options.JpegChroma == "Full")
            {
                arguments.Add("-sample");
                arguments.Add("1x1,1x1,1x1");
            }

            // -icc is passed only when a profile file was actually written.
            if (hasProfile)
            {
                arguments.Add("-icc");
                arguments.Add(profilePath);
            }

            // The options come first, and the input file is the last positional argument.
            arguments.Add("-outfile");
            arguments.Add(outputPath);
            arguments.Add(intermediatePath);
            await _processRunner.RunAsync(mozjpegPath, arguments, cancellationToken)
                .ConfigureAwait(false);
            return "mozjpeg";
        }
        finally
        {
            // Both temporary files are removed and the gate slot is returned even if decoding or
            // cjpeg fails.
            DeleteOutput(intermediatePath);
            DeleteOutput(profilePath);
            MozJpegGate.Release();
        }
    }

    /// <summary>
    /// This is the same generic encode as other formats, but limited to two concurrent AVIF jobs by
    /// AvifGate.
    /// </summary>
    private async Task<string> CompressAvifAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        await AvifGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await CompressWithVipsThenMagickAsync(
                sourcePath,
                outputPath,
                ".avif",
                options,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            AvifGate.Release();
        }
    }

    /// <summary>
    /// The lossless path copies the source and runs oxipng on it. The lossy path runs pngquant, and
    /// in extreme mode runs oxipng on pngquant's output afterwards.
    /// </summary>
    private async Task<string> CompressPngAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        // "None" maps to oxipng's "all", while every other mode maps to "safe".
        var strip = ImageColorProfilePolicy.ToOxipngStrip(options.Metadata);

        if (options.PngLossless)
        {
            // oxipng rewrites its target in place, so the source is copied first and stays
            // untouched.
            File.Copy(sourcePath, outputPath, overwrite: true);
            await RunOxiPngAsync(outputPath, options.PngSpeed, strip, cancellationToken)
                .ConfigureAwait(false);
            return "oxipng";
        }

        var pngquantPath = _toolLocator.GetRequiredToolPath("pngquant");
        var quality = Clamp(options.PngQuality, 1, 100);
        // The allowed range spans 20 points below the requested quality. Quality 80 gives
        // "--quality=60-80", and quality 10 gives "0-10".
        var qualityMinimum = Math.Max(0, quality - 20);
        // The colour count is passed as a positional argument just before the source path.
        var colors = Clamp(options.PngColors, 2, 256);
        var speed = Clamp(options.PngSpeed, 1, 11);
        var arguments = new List<string>
        {
            $"--quality={qualityMinimum}-{quality}",
            $"--speed={speed}"
        };
        // Only "All" keeps the metadata. "ColorProfile" and "None" both pass --strip to pngquant.
        if (options.Metadata != ImageColorProfilePolicy.KeepAll)
            arguments.Add("--strip");
        arguments.AddRange(
        [
            "--force",
            "--output",
            outputPath,
            colors.ToString(),
            sourcePath
        ]);

        try
        {
            await _processRunner.RunAsync(pngquantPath, arguments, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ExternalProcessException ex) when (ex.ExitCode == 99)
        {
            // Exit 99: the minimum quality is out of reach and nothing was written, so the
            // original is kept.
            File.Copy(sourcePath, outputPath, overwrite: true);
        }

        // Without extreme mode, pngquant's output (or the copied source after exit 99) is the
        // result.
        if (!options.PngExtremeMode)
            return "pngquant";

        await RunOxiPngAsync(outputPath, options.PngSpeed, strip, cancellationToken)
            .ConfigureAwait(false);
        return "pngquant + oxipng";
    }

    /// <summary>
    /// Maps the 1..11 speed onto an oxipng optimisation level and runs it in place on the target
    /// under OxiPngGate.
    /// </summary>
    private async Task RunOxiPngAsync(
        string targetPath,
        int speed,
        string strip,
        CancellationToken cancellationToken)
    {
        var oxipngPath = _toolLocator.GetRequiredToolPath("oxipng");
        // Slower speeds choose higher levels: speed 1–3 gives "-o 6", 4–7 gives "4", and 8–11
        // gives "2". For example, speed 5 gives "4".
        string level = Clamp(speed, 1, 11) switch
        {
            <= 3 => "6",
            <= 7 => "4",
            _ => "2"
        };

        // A single oxipng process already uses all cores, so runs are serialised.
        await OxiPngGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // "--" ends the option list, so a target path that begins with "-" is still read as a
            // file. The timeout is 60 seconds.
            string[] arguments =
            [
                "-o",
                level,
                "--timeout",
                "60",
                "--strip",
                strip,
                "--quiet",
                "--",
                targetPath
            ];

            await _processRunner.RunAsync(oxipngPath, arguments, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            OxiPngGate.Release();
        }
    }

    /// <summary>
    /// Rewrites the PDF with qpdf, recompressing images at a quality clamped to 30..95 and packing
    /// objects into object streams.
    /// </summary>
    private async Task<string> CompressPdfAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        var qpdfPath = _toolLocator.GetRequiredToolPath("qpdf");
        var imageQuality = Clamp(options.PdfImageQuality, 30, MaximumSearchQuality);
        // --warning-exit-0 makes qpdf exit with 0 when it has only warnings.
        string[] arguments =
        [
            sourcePath,
            "--optimize-images",
            $"--jpeg-quality={imageQuality}",
            "--object-streams=generate",
            "--warning-exit-0",
            outputPath
        ];

        await _processRunner.RunAsync(qpdfPath, arguments, cancellationToken).ConfigureAwait(false);
        return "qpdf";
    }

    /// <summary>
    /// Runs gifsicle at optimisation level 1..3. In lossless mode the colour reduction and lossy
    /// options are left out.
    /// </summary>
    private async Task<string> CompressGifAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        var gifsiclePath = _toolLocator.GetRequiredToolPath("gifsicle");
        var level = Clamp(options.GifOptimizeLevel, 1, 3);
        var arguments = new List<string> { $"-O{level}" };

        if (!options.GifLossless)
        {
            // The palette is clamped to 2..256 colours and the lossy amount to 0..200.
            arguments.AddRange(
            [
                "--colors",
                Clamp(options.GifColors, 2, 256).ToString(),
                $"--lossy={Clamp(options.GifLossy, 0, 200)}"
            ]);
        }

        arguments.AddRange([sourcePath, "-o", outputPath]);
        await _processRunner.RunAsync(gifsiclePath, arguments, cancellationToken).ConfigureAwait(false);
        return "gifsicle";
    }

    /// <summary>
    /// A ping decides whether the WebP is animated. Still images take the generic path. Animated
    /// ones are encoded under AnimatedWebpGate, first with libvips and then with Magick.NET if that
    /// throws.
    /// </summary>
    private async Task<string> CompressWebpAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        var isAnimated = await ImageOperationThread.RunAsync(
            () => IsAnimatedImage(sourcePath),
            cancellationToken).ConfigureAwait(false);
        if (!isAnimated)
        {
            return await CompressWithVipsThenMagickAsync(
                sourcePath,
                outputPath,
                ".webp",
                options,
                cancellationToken).ConfigureAwait(false);
        }

        await AnimatedWebpGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ImageOperationThread.RunAsync(() =>
            {
                CompressAnimatedWebpWithVips(sourcePath, outputPath, options);
                return;
            }, cancellationToken).ConfigureAwait(false);
            return "libvips";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // The fallback runs while the gate slot is still held and uses the same cancellation
            // token.
            await ImageOperationThread.RunAsync(() =>
            {
                CompressAnimatedWebpWithMagick(sourcePath, outputPath, options);
                return;
            }, cancellationToken).ConfigureAwait(false);
            return "Magick.NET";
        }
        finally
        {
            AnimatedWebpGate.Release();
        }
    }

    /// <summary>
    /// A file with one frame, or a still image, counts as not animated.
    /// </summary>
    private static bool IsAnimatedImage(string sourcePath)
    {
        using var images = new MagickImageCollection();
        // Ping reads dimensions and frame metadata without rasterising pixels.
        images.Ping(sourcePath);
        return images.Count > 1;
    }

    /// <summary>
    /// "n" = -1 loads every page as one tall image. "page-height" then tells webpsave where each
    /// frame ends, so the frames are written separately.
    /// </summary>
    private static void CompressAnimatedWebpWithVips(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options)
    {
        var loadOptions = new VOption
        {
            { "n", -1 }
        };
        using var source = Image.NewFromFile(sourcePath, access: Access.Sequential, kwargs: loadOptions);
        var pageHeight = Convert.ToInt32(source.Get("page-height"));
        source.Webpsave(
            outputPath,
            q: Clamp(options.WebpQuality, 0, 100),
            lossless: options.WebpLossless,
            minSize: false,
            effort: Clamp(options.WebpEffort, 0, 6),
            mixed: false,
            passes: 1,
            keep: ImageColorProfilePolicy.ToVipsKeep(options.Metadata),
            pageHeight: pageHeight);
    }

    private static void CompressAnimatedWebpWithMagick(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options)
    {
        // Fallback path when libvips animated WebP save fails: the whole collection
        // is written so that every frame is kept.
        using var frames = new MagickImageCollection(sourcePath);
        // Coalesce turns each frame into a full-size composited image before re-encoding.
        frames.Coalesce();
        // Quality is clamped to 1..100 here, while the libvips path allows 0..100.
        var quality = (uint)Clamp(options.WebpQuality, 1, 100);
        var method = Clamp(options.WebpEffort, 0, 6);

        foreach (var frame in frames)
        {
            // The metadata policy is applied to every frame, not just the first.
            ImageColorProfilePolicy.Apply(frame, options.Metadata);
            frame.Quality = quality;
            frame.Settings.SetDefines(new WebPWriteDefines
            {
                Lossless = options.WebpLossless,
                Method = method,
                ThreadLevel = true
            });
        }

        frames.Write(outputPath, MagickFormat.WebP);
    }

    /// <summary>
    /// Decodes with Magick.NET into a PNG with the metadata policy applied, then encodes HEVC with
    /// heif-enc. The intermediate is deleted whether or not encoding succeeds.
    /// </summary>
    private async Task<string> CompressHeifAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        var heifEncPath = _toolLocator.GetRequiredToolPath("libheif", "heif-enc");
        var quality = Clamp(options.HeifQuality, 1, 100);
        // heif-enc reads only JPEG, PNG or Y4M, so the source is decoded to a PNG first.
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        string[] arguments =
        [
            "--hevc",
            "-q",
            quality.ToString(),
            "-o",
            outputPath,
            intermediatePath
        ];

        try
        {
            await ImageOperationThread.RunAsync(() =>
            {
                using var image = MagickImageLoader.Load(sourcePath);
                ImageColorProfilePolicy.Apply(image, options.Metadata);
                image.Write(intermediatePath, MagickFormat.Png);
            }, cancellationToken).ConfigureAwait(false);
            await _processRunner.RunAsync(heifEncPath, arguments, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DeleteOutput(intermediatePath);
        }

        return "libheif";
    }

    /// <summary>
    /// TIFF goes only through Magick.NET, with no libvips attempt.
    /// </summary>
    private static async Task<string> CompressTiffAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        await ImageOperationThread.RunAsync(() =>
        {
            CompressTiffWithMagick(sourcePath, outputPath, options);
            return;
        }, cancellationToken).ConfigureAwait(false);

        return "Magick.NET";
    }

    /// <summary>
    /// JPEG XL goes only through Magick.NET, at JxlQuality clamped to 1..100.
    /// </summary>
    private static async Task<string> CompressJxlAsync(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        await ImageOperationThread.RunAsync(() =>
        {
            CompressJxlWithMagick(sourcePath, outputPath, options);
            return;
        }, cancellationToken).ConfigureAwait(false);

        return "Magick.NET";
    }

    /// <summary>
    /// libvips is tried first. Any non-cancellation failure falls back to Magick.NET, except
    /// lossless AVIF, because the Magick.NET path sets no lossless option for AVIF.
    /// </summary>
    private async Task<string> CompressWithVipsThenMagickAsync(
        string sourcePath,
        string outputPath,
        string extension,
        ImageCompressionOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await ImageOperationThread.RunAsync(() =>
            {
                CompressWithVips(sourcePath, outputPath, extension, options);
                return;
            }, cancellationToken).ConfigureAwait(false);

            return "libvips";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            if (extension == ".avif" && options.AvifLossless)
            {
                throw new InvalidOperationException(
                    "Lossless AVIF compression requires libvips support.");
            }

            await ImageOperationThread.RunAsync(() =>
            {
                CompressWithMagick(sourcePath, outputPath, extension, options);
                return;
            }, cancellationToken).ConfigureAwait(false);

            return "Magick.NET";
        }
    }

    private static void CompressWithVips(
        string sourcePath,
        string outputPath,
        string extension,
        ImageCompressionOptions options)
    {
        // The source is opened for sequential access, so pixels are streamed top to bottom as the
        // save consumes them.
        using var source = Image.NewFromFile(sourcePath, access: Access.Sequential);
        // Autorot turns the pixels upright and drops the orientation tag, which "keep" may strip.
        using var image = source.Autorot();
        // The dimensions come from the rotated image, so the progressive decision uses the upright
        // size.
        var saveOptions = CreateVipsSaveOptions(extension, options, image.Width, image.Height);
        image.WriteToFile(outputPath, saveOptions);
    }

    private static VOption CreateVipsSaveOptions(
        string extension,
        ImageCompressionOptions options,
        int width,
        int height)
    {
        // The metadata mode is always set. Extensions without a case below, such as .bmp, get only
        // this option.
        var saveOptions = new VOption
        {
            { "keep", ImageColorProfilePolicy.ToVipsKeep(options.Metadata) }
        };

        switch (extension)
        {
            case ".jpg" or ".jpeg":
                saveOptions.Add("Q", Clamp(options.JpegQuality, 1, 100));
                // optimize_coding asks for optimised Huffman tables.
                saveOptions.Add("optimize_coding", true);
                if (options.JpegChroma == "Full")
                    saveOptions.Add("subsample_mode", ForeignSubsample.Off);
                // Whether to use progressive JPEG is decided by JpegProgressivePolicy from the
                // width and height.
                if (JpegProgressivePolicy.ShouldUseProgressive(width, height))
                    saveOptions.Add("interlace", true);
                break;
            case ".png":
                // 9 is the highest zlib compression level for PNG.
                saveOptions.Add("compression", 9);
                break;
            case ".webp":
                saveOptions.Add("Q", Clamp(options.WebpQuality, 0, 100));
                saveOptions.Add("effort", Clamp(options.WebpEffort, 0, 6));
                saveOptions.Add("lossless", options.WebpLossless);
                break;
            case ".avif":
                saveOptions.Add("Q", Clamp(options.AvifQuality, 1, 100));
                saveOptions.Add("effort", Clamp(options.AvifEffort, 0, 9));
                saveOptions.Add("lossless", options.AvifLossless);
                break;
            case ".tif" or ".tiff":
                // The TiffCompression string is passed to libvips as given, whereas the Magick.NET
                // path maps it through GetTiffCompressionMethod.
                saveOptions.Add("compression", options.TiffCompression);
                saveOptions.Add("Q", Clamp(options.TiffQuality, 1, 100));
                break;
        }

        return saveOptions;
    }

    private static void CompressWithMagick(
        string sourcePath,
        string outputPath,
        string extension,
        ImageCompressionOptions options)
    {
        // The pixels are turned upright before the policy runs, so stripping the orientation tag
        // does not change how the image appears.
        using var image = MagickImageLoader.Load(sourcePath);
        image.AutoOrient();
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        // Quality is taken from the setting for the extension, rounded and clamped to 1..100.
        image.Quality = (uint)Clamp(GetMagickQuality(extension, options), 1, 100);

        // This matches cjpeg's "-sample" and libvips' "subsample_mode" for "Full" chroma, giving
        // no chroma subsampling.
        if ((extension == ".jpg" || extension == ".jpeg") && options.JpegChroma == "Full")
            image.Settings.SetDefine(ImageMagick.MagickFormat.Jpeg, "sampling-factor",
                "1x1,1x1,1x1");

        if (extension == ".webp")
        {
            image.Settings.SetDefines(new WebPWriteDefines
            {
                Lossless = options.WebpLossless,
                Method = Clamp(options.WebpEffort, 0, 6)
            });
        }

        // The output format follows the extension of outputPath.
        image.Write(outputPath);
    }

    private static void CompressTiffWithMagick(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        var compressionMethod = GetTiffCompressionMethod(options.TiffCompression);
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        // PreserveCompression = false makes the chosen method replace the source's compression.
        // Predictor 2 (horizontal differencing) is set only for LZW and Zip; other methods get
        // none.
        image.Settings.SetDefines(new TiffWriteDefines
        {
            PreserveCompression = false,
            Predictor = compressionMethod is
                CompressionMethod.LZW or CompressionMethod.Zip
                ? 2
                : null
        });
        image.Settings.Compression = compressionMethod;
        image.Quality = (uint)Clamp(options.TiffQuality, 1, 100);
        image.Write(outputPath, MagickFormat.Tiff);
    }

    private static void CompressJxlWithMagick(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        ImageColorProfilePolicy.Apply(image, options.Metadata);
        image.Quality = (uint)Clamp(options.JxlQuality, 1, 100);
        image.Write(outputPath, MagickFormat.Jxl);
    }

    /// <summary>
    /// Matches case-insensitively. Any unrecognised value, for example "deflate", becomes Zip.
    /// </summary>
    private static CompressionMethod GetTiffCompressionMethod(string compression)
    {
        return compression.ToLowerInvariant() switch
        {
            "lzw" => CompressionMethod.LZW,
            "jpeg" => CompressionMethod.JPEG,
            _ => CompressionMethod.Zip
        };
    }

    /// <summary>
    /// .png and any other unlisted extension fall back to JpegQuality.
    /// </summary>
    private static int GetMagickQuality(string extension, ImageCompressionOptions options)
    {
        return extension switch
        {
            ".jpg" or ".jpeg" => options.JpegQuality,
            ".webp" => options.WebpQuality,
            ".avif" => options.AvifQuality,
            ".heic" or ".heif" => options.HeifQuality,
            ".tif" or ".tiff" => options.TiffQuality,
            _ => options.JpegQuality
        };
    }

    /// <summary>
    /// Rounds to the nearest integer, with halves going to the even number (2.5 becomes 2), and
    /// then clamps. For example, Clamp(120, 1, 100) gives 100.
    /// </summary>
    private static int Clamp(double value, int min, int max)
    {
        return Math.Clamp((int)Math.Round(value), min, max);
    }
}
