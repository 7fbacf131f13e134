/*
 * Stamps a text or image watermark onto every frame of a picture and writes the result to a
 * temporary file. It returns that path together with the upright source size. ApplyAsync checks
 * the options and then picks a route. Most formats go straight through ApplyCore on
 * ImageOperationThread. HEIC/HEIF is first written as a PNG intermediate and then re-encoded by
 * the external heif-enc tool. ApplyCore builds one watermark sized from the first frame and
 * composites it onto each frame, either as a staggered tile grid or as a single mark at a corner
 * or the centre. If anything fails, the partly written output is deleted before the exception
 * propagates.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using PicSmaller.Models;
using SkiaSharp;
namespace PicSmaller.Services;

public sealed class ImageWatermarkService(TemporaryImageWorkspace temporaryImageWorkspace)
{
    /// <summary>
    /// Floor for the watermark height in pixels. CreateWatermark lowers it to 24% of the short edge
    /// when that is smaller, so the floor never exceeds the cap.
    /// </summary>
    private const int MinimumWatermarkPixels = 18;
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace = temporaryImageWorkspace;
    private readonly ExternalToolLocator _toolLocator = new(null);
    private readonly ExternalProcessRunner _processRunner = new();

    public async Task<ImageWatermarkResult> ApplyAsync(
        string sourcePath,
        ImageWatermarkOptions options,
        CancellationToken cancellationToken)
    {
        ValidateOptions(options);

        // Lower-cased so ".HEIC" and ".heic" take the same branch. The temp output keeps the
        // source extension, so the result is written as the same kind of image.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);

        try
        {
            return extension is ".heic" or ".heif"
                ? await ApplyToHeifAsync(sourcePath, outputPath, options, cancellationToken).ConfigureAwait(false)
                : await ImageOperationThread.RunAsync(
                    () => ApplyCore(sourcePath, outputPath, extension, options, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Cleanup happens only on failure. On success the caller owns the file at OutputPath.
            DeleteOutput(outputPath);
            throw;
        }
    }

    private async Task<ImageWatermarkResult> ApplyToHeifAsync(
        string sourcePath,
        string outputPath,
        ImageWatermarkOptions options,
        CancellationToken cancellationToken)
    {
        // The watermark is first composited and written as PNG. Only then does heif-enc turn that
        // PNG into the HEIF output, using HEVC at quality 90.
        var intermediatePath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            var result = await ImageOperationThread.RunAsync(
                () => ApplyCore(sourcePath, intermediatePath, ".png", options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            var heifEncPath = _toolLocator.GetRequiredToolPath("libheif", "heif-enc");
            await _processRunner.RunAsync(
                heifEncPath,
                ["--hevc", "-q", "90", "-o", outputPath, intermediatePath],
                cancellationToken).ConfigureAwait(false);
            // Width and height still come from ApplyCore. Only the path is switched to the HEIF
            // file, and the result is marked as not animated.
            return result with { OutputPath = outputPath, IsAnimated = false };
        }
        finally
        {
            // The PNG intermediate is removed whether encoding succeeds or fails. The final output
            // is removed on failure by ApplyAsync.
            DeleteOutput(intermediatePath);
        }
    }

    private static ImageWatermarkResult ApplyCore(
        string sourcePath,
        string outputPath,
        string extension,
        ImageWatermarkOptions options,
        CancellationToken cancellationToken)
    {
        using var collection = MagickImageLoader.LoadCollection(sourcePath);
        if (collection.Count == 0)
            throw new InvalidDataException("The source image contains no readable frames.");

        // Several frames count as an animation only for GIF and WebP. Coalesce expands each frame
        // to the full canvas, so every frame gets the whole mark at the same place.
        var isAnimated = collection.Count > 1 && extension is ".gif" or ".webp";
        if (isAnimated)
            collection.Coalesce();

        foreach (var frame in collection)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Orientation is fixed before the sizes are read below, so the mark is sized and
            // placed for the upright image.
            frame.AutoOrient();
            // A grey source is widened to colour at 8 bits or more, so a coloured mark is not
            // written back into the source's grey levels.
            if (frame.ColorSpace == ColorSpace.Gray)
            {
                frame.ColorSpace = ColorSpace.sRGB;
                frame.Depth = Math.Max(frame.Depth, 8u);
            }
        }

        // The checked casts throw OverflowException instead of wrapping when a dimension is above
        // int.MaxValue. The first frame's size stands for all frames.
        var sourceWidth = checked((int)collection[0].Width);
        var sourceHeight = checked((int)collection[0].Height);
        using var watermark = CreateWatermark(options, sourceWidth, sourceHeight);
        foreach (var frame in collection)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ApplyWatermark(frame, watermark, options);
            ImageColorProfilePolicy.StripKeepingColorProfile(frame);
        }

        // A cancellation thrown here is caught by ApplyAsync, which then deletes the output path.
        cancellationToken.ThrowIfCancellationRequested();
        collection.Write(outputPath);
        return new ImageWatermarkResult(outputPath, sourceWidth, sourceHeight, isAnimated);
    }

    private static MagickImage CreateWatermark(
        ImageWatermarkOptions options,
        int sourceWidth,
        int sourceHeight)
    {
        var shortEdge = Math.Min(sourceWidth, sourceHeight);
        var percentMaximumHeight = Math.Max(1, (int)Math.Round(shortEdge * 0.24));
        var minimumHeight = Math.Min(MinimumWatermarkPixels, percentMaximumHeight);
        // The height is at most 24% of the short edge and at least 18 px, unless the cap itself is
        // below 18. For a 1000×800 image at 10%: short edge 800, cap 192, floor 18, target 80. For
        // 50×50 at 6%: cap 12, floor 12, and the raw 3 is raised to 12.
        var targetHeight = Math.Clamp(
            (int)Math.Round(shortEdge * options.SizePercent / 100d),
            minimumHeight,
            percentMaximumHeight);
        MagickImage watermark;
        if (options.Type == "Text")
            watermark = CreateTextWatermark(
                options.Text,
                options.FontFamily,
                options.TextColor,
                targetHeight);
        else
        {
            watermark = MagickImageLoader.Load(options.ImagePath);
            watermark.AutoOrient();
            // A width of 0 keeps the aspect ratio while the image is scaled to the target height.
            watermark.Resize(new MagickGeometry(0, (uint)targetHeight));
        }

        // Alpha is switched on so that an opaque image has a channel to scale. With Opacity 40,
        // every pixel's alpha is multiplied by 0.4.
        watermark.Alpha(AlphaOption.On);
        watermark.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, options.Opacity / 100d);
        if (options.Layout == "Tile")
        {
            watermark.BackgroundColor = MagickColors.Transparent;
            // For tiling, the mark is tilted with transparent fill in the new corners. Trim then
            // removes the transparent border the rotation added, so the tile steps follow the
            // visible mark.
            watermark.Rotate(-28);
            watermark.Trim();
        }
        return watermark;
    }

    private static MagickImage CreateTextWatermark(
        string text,
        string fontFamily,
        string color,
        int targetHeight)
    {
        // The text is drawn at a fixed size of 100 with an extra-black weight. An unknown family
        // falls back to the default typeface. The bitmap is later rescaled to targetHeight, so
        // this size affects only drawing quality.
        using var typeface = SKTypeface.FromFamilyName(
                                 fontFamily,
                                 new SKFontStyle(
                                     SKFontStyleWeight.ExtraBlack,
                                     SKFontStyleWidth.Normal,
                                     SKFontStyleSlant.Upright))
                             ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 100, 1, 0);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColor.Parse(color),
            Style = SKPaintStyle.Fill
        };
        font.MeasureText(text, out var bounds, paint);

        const int padding = 12;
        using var bitmap = new SKBitmap(
            Math.Max(1, (int)Math.Ceiling(bounds.Width) + padding * 2),
            Math.Max(1, (int)Math.Ceiling(bounds.Height) + padding * 2),
            SKColorType.Rgba8888,
            SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            // Offsetting by -Left and -Top puts the glyph box exactly 12 px inside each edge. For
            // example, a Top of -72 puts the baseline at y 84.
            canvas.DrawText(
                text,
                padding - bounds.Left,
                padding - bounds.Top,
                SKTextAlign.Left,
                font,
                paint);
        }

        using var image = SKImage.FromBitmap(bitmap);
        // The Skia bitmap reaches ImageMagick as an in-memory PNG, which keeps its transparency.
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var watermark = new MagickImage(png.ToArray());
        watermark.Resize(new MagickGeometry(0, (uint)targetHeight));
        return watermark;
    }

    private static void ApplyWatermark(
        IMagickImage<byte> frame,
        MagickImage watermark,
        ImageWatermarkOptions options)
    {
        if (options.Layout == "Tile")
        {
            // Example at 100% spacing with a 200×80 mark: the steps are 230 and 100. Rows start at
            // y -50, and odd rows shift right by 115, so the grid overfills every edge.
            var spacing = options.TileSpacingPercent / 100d;
            var stepX = Math.Max(1, checked((int)Math.Round(watermark.Width * 1.15 * spacing)));
            var stepY = Math.Max(1, checked((int)Math.Round(watermark.Height * 1.25 * spacing)));
            var row = 0;
            for (var tileY = -stepY / 2; tileY < (int)frame.Height + stepY; tileY += stepY)
            {
                // 错开半格并让超出区域的水印沿图像边缘截断，避免九宫格
                // 边角被形状完整的水印角落抢走视线。
                var offset = row % 2 == 0 ? 0 : stepX / 2;
                for (var tileX = -stepX + offset; tileX < (int)frame.Width + stepX; tileX += stepX)
                    frame.Composite(watermark, tileX, tileY, CompositeOperator.Over);
                row++;
            }
            return;
        }

        // The margin is 4% of the short edge, but at least 4 px. For a 1000×800 frame and a 200×80
        // mark: margin 32, right x 768, bottom y 688, centre (400, 360).
        var margin = Math.Max(
            4,
            (int)Math.Round(Math.Min(frame.Width, frame.Height) * 0.04));
        // Clamping to the margin keeps a mark that is larger than the frame anchored at the
        // margin, so the value never goes negative.
        var maximumX = Math.Max(margin, checked((int)frame.Width - (int)watermark.Width - margin));
        var maximumY = Math.Max(margin, checked((int)frame.Height - (int)watermark.Height - margin));
        // Any position not listed here, including TopLeft, lands at the top-left margin. Center
        // can go negative for a large mark, and the Math.Max(0, …) below pulls it back to the
        // edge.
        var x = options.Position switch
        {
            "TopRight" or "BottomRight" => maximumX,
            "Center" => checked((int)frame.Width - (int)watermark.Width) / 2,
            _ => margin
        };
        var y = options.Position switch
        {
            "BottomLeft" or "BottomRight" => maximumY,
            "Center" => checked((int)frame.Height - (int)watermark.Height) / 2,
            _ => margin
        };
        frame.Composite(watermark, Math.Max(0, x), Math.Max(0, y), CompositeOperator.Over);
    }

    private static void ValidateOptions(ImageWatermarkOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Type is not ("Text" or "Image"))
            throw new ArgumentException("Unsupported watermark type.", nameof(options));
        if (options.Type == "Text" && string.IsNullOrWhiteSpace(options.Text))
            throw new ArgumentException("Watermark text is required.", nameof(options));
        if (options.Type == "Image" &&
            (string.IsNullOrWhiteSpace(options.ImagePath) || !File.Exists(options.ImagePath)))
        {
            throw new FileNotFoundException("Watermark image was not found.", options.ImagePath);
        }
        // Accepted ranges: opacity 10–90, size 6–24 (which matches the 24% cap in
        // CreateWatermark), and tile spacing 70–160.
        if (options.Opacity is < 10 or > 90 ||
            options.SizePercent is < 6 or > 24 ||
            options.TileSpacingPercent is < 70 or > 160)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }

    private static void DeleteOutput(string path)
    {
        try
        {
            // Every exception is swallowed, so a cleanup problem never replaces the exception that
            // ApplyAsync is rethrowing.
            File.Delete(path);
        }
        catch
        {
        }
    }
}
