using ImageMagick;
using ImageMagick.Formats;

namespace PicSmaller.Services;

/// <summary>
/// Turns an image, or every frame of an animated GIF or WebP, into pixel art in a temporary file;
/// the caller owns the returned output path, and on any failure that file is deleted before the
/// exception propagates.
/// </summary>
public sealed class ImagePixelArtService(TemporaryImageWorkspace temporaryImageWorkspace)
{
    /// <summary>
    /// With Shapes, a cell is outlined when a neighbour is this much brighter (luma, 0..255).
    /// </summary>
    private const double ShapeEdgeContrast = 64;
    private const int OpaqueBlack = unchecked((int)0xFF000000);
    private static readonly (int X, int Y, double Weight)[] FloydSteinberg =
        [(1, 0, 7 / 16d), (-1, 1, 3 / 16d), (0, 1, 5 / 16d), (1, 1, 1 / 16d)];
    /// <summary>
    /// Atkinson passes on only 6/8 of the error, which keeps flat areas clean.
    /// </summary>
    private static readonly (int X, int Y, double Weight)[] Atkinson =
        [(1, 0, 1 / 8d), (2, 0, 1 / 8d), (-1, 1, 1 / 8d), (0, 1, 1 / 8d), (1, 1, 1 / 8d), (0, 2, 1 / 8d)];

    private readonly TemporaryImageWorkspace _temporaryImageWorkspace = temporaryImageWorkspace;

    public static bool SupportsAnimation(string outputFormat) => outputFormat is "GIF" or "WEBP";

    /// <summary>
    /// Partial cells at the right and bottom edges count as whole cells, so 1000x750 with 8-pixel
    /// cells gives 125x94.
    /// </summary>
    public static (int Width, int Height) CalculateGridSize(int width, int height, int pixelSize)
    {
        var cellSize = Math.Max(1, pixelSize);
        return ((width + cellSize - 1) / cellSize, (height + cellSize - 1) / cellSize);
    }

    public async Task<ImagePixelArtResult> GenerateAsync(
        string sourcePath,
        ImagePixelArtOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var extension = options.OutputFormat switch
        {
            "PNG" => ".png",
            "WEBP" => ".webp",
            "GIF" => ".gif",
            "JPEG" => ".jpg",
            _ => throw new ArgumentException($"Unsupported pixel art output format: {options.OutputFormat}.", nameof(options))
        };

        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, extension);
        try
        {
            return await ImageOperationThread.RunAsync(
                () => GenerateCore(sourcePath, outputPath, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            DeleteOutput(outputPath);
            throw;
        }
    }

    private static ImagePixelArtResult GenerateCore(
        string sourcePath,
        string outputPath,
        ImagePixelArtOptions options,
        CancellationToken cancellationToken)
    {
        using var collection = MagickImageLoader.LoadCollection(sourcePath);
        if (collection.Count == 0)
            throw new InvalidDataException("The source image contains no readable frames.");

        // Only multi-frame GIF and WebP sources written to an animated format keep their frames;
        // otherwise the first frame alone is converted.
        var isAnimated = options.ProcessAllFrames && SupportsAnimation(options.OutputFormat) && collection.Count > 1 &&
            Path.GetExtension(sourcePath).ToLowerInvariant() is ".gif" or ".webp";
        if (isAnimated)
            collection.Coalesce();

        var frames = isAnimated ? collection.ToList() : [collection[0]];
        var pixelSize = Math.Max(1, options.PixelSize);
        var grids = new List<int[]>();
        int width = 0, height = 0;
        foreach (var frame in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            frame.AutoOrient();
            frame.ColorSpace = ColorSpace.sRGB;
            width = checked((int)frame.Width);
            height = checked((int)frame.Height);
            var pixels = frame.GetPixels().ToByteArray(PixelMapping.RGBA)
                ?? throw new InvalidDataException("The source image has no readable pixel data.");
            grids.Add(SampleGrid(pixels, width, height, pixelSize, options));
        }

        var (gridWidth, gridHeight) = CalculateGridSize(width, height, pixelSize);
        // One palette serves every frame, so an Auto palette does not flicker between frames.
        var palette = (options.PaletteMode switch
        {
            "Theme" => PixelArtPalettes.CreateThemeRamp(options.CustomColor, options.ColorCount),
            "Preset" => PixelArtPalettes.GetPreset(options.PalettePreset).Colors,
            "Custom" => options.PaletteColors is { Count: > 0 } colors
                ? colors
                : throw new ArgumentException("A custom palette needs at least one color.", nameof(options)),
            _ => QuantizePalette(grids, options.ColorCount)
        }).Where(PixelArtPalettes.IsHexColor).Select(static hex => Pack(PixelArtPalettes.ToRgb(hex))).ToArray();

        using var outputs = new MagickImageCollection();
        for (var index = 0; index < grids.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var grid = grids[index];
            MapToPalette(grid, gridWidth, gridHeight, palette, options.Dithering, options.DitheringStrength);
            if (options.CleanupIsolatedPixels)
                RemoveIsolatedPixels(grid, gridWidth, gridHeight);
            DrawOutline(grid, gridWidth, gridHeight, palette, options);

            var output = CreateOutputImage(grid, gridWidth, gridHeight, pixelSize, width, height, options.OutputScale);
            if (isAnimated)
            {
                // Coalesced frames are whole canvases, so each one replaces the previous one.
                output.AnimationDelay = frames[index].AnimationDelay;
                output.AnimationTicksPerSecond = frames[index].AnimationTicksPerSecond;
                output.AnimationIterations = frames[index].AnimationIterations;
                output.GifDisposeMethod = GifDisposeMethod.Background;
            }

            outputs.Add(output);
        }

        WriteOutput(outputs, outputPath, options.OutputFormat);
        var usedColors = grids.SelectMany(static grid => grid).Where(static color => color != 0).Distinct()
            .Select(static color => $"#{color & 0xFFFFFF:X6}").ToArray();
        return new ImagePixelArtResult(outputPath, checked((int)outputs[0].Width), checked((int)outputs[0].Height))
        {
            IsAnimated = isAnimated,
            PaletteColors = usedColors
        };
    }

    /// <summary>
    /// Reduces each cell to one packed ARGB color, or 0 when its mean alpha is below the threshold.
    /// Detail (0..10) weights pixels by their distance from the cell's mean, so thin lines and
    /// small features survive instead of being averaged away. Average takes the weighted mean;
    /// Dominant takes the mean of the heaviest 4-bit-per-channel color bucket.
    /// </summary>
    private static int[] SampleGrid(byte[] pixels, int width, int height, int pixelSize, ImagePixelArtOptions options)
    {
        var (gridWidth, gridHeight) = CalculateGridSize(width, height, pixelSize);
        var grid = new int[gridWidth * gridHeight];
        var detailWeight = Math.Clamp(options.Detail, 0, 10) * 0.4;
        var dominant = options.Sampling != "Average";
        var bucketWeights = new double[4096];
        var bucketSums = new double[4096 * 3];
        var usedBuckets = new List<int>();
        for (var gridY = 0; gridY < gridHeight; gridY++)
        {
            for (var gridX = 0; gridX < gridWidth; gridX++)
            {
                int left = gridX * pixelSize, top = gridY * pixelSize;
                int right = Math.Min(left + pixelSize, width), bottom = Math.Min(top + pixelSize, height);
                double alpha = 0, red = 0, green = 0, blue = 0;
                for (var y = top; y < bottom; y++)
                {
                    for (var offset = (y * width + left) * 4; offset < (y * width + right) * 4; offset += 4)
                    {
                        alpha += pixels[offset + 3];
                        red += pixels[offset] * pixels[offset + 3];
                        green += pixels[offset + 1] * pixels[offset + 3];
                        blue += pixels[offset + 2] * pixels[offset + 3];
                    }
                }

                if (alpha / ((right - left) * (bottom - top)) < options.AlphaThreshold || alpha == 0)
                    continue;

                (double Red, double Green, double Blue) mean = (red / alpha, green / alpha, blue / alpha);
                red = green = blue = 0;
                for (var y = top; y < bottom; y++)
                {
                    for (var offset = (y * width + left) * 4; offset < (y * width + right) * 4; offset += 4)
                    {
                        var weight = pixels[offset + 3] *
                            (1 + detailWeight * Math.Sqrt(Distance(pixels[offset], pixels[offset + 1], pixels[offset + 2], mean)) / 765);
                        var bucket = dominant
                            ? (pixels[offset] >> 4 << 8) | (pixels[offset + 1] >> 4 << 4) | (pixels[offset + 2] >> 4)
                            : 0;
                        if (bucketWeights[bucket] == 0)
                            usedBuckets.Add(bucket);
                        bucketWeights[bucket] += weight;
                        bucketSums[bucket * 3] += pixels[offset] * weight;
                        bucketSums[bucket * 3 + 1] += pixels[offset + 1] * weight;
                        bucketSums[bucket * 3 + 2] += pixels[offset + 2] * weight;
                    }
                }

                var best = usedBuckets.MaxBy(bucket => bucketWeights[bucket]);
                grid[gridY * gridWidth + gridX] = Pack(
                    (byte)Math.Round(bucketSums[best * 3] / bucketWeights[best]),
                    (byte)Math.Round(bucketSums[best * 3 + 1] / bucketWeights[best]),
                    (byte)Math.Round(bucketSums[best * 3 + 2] / bucketWeights[best]));
                foreach (var bucket in usedBuckets)
                {
                    bucketWeights[bucket] = bucketSums[bucket * 3] = bucketSums[bucket * 3 + 1] = bucketSums[bucket * 3 + 2] = 0;
                }

                usedBuckets.Clear();
            }
        }

        return grid;
    }

    /// <summary>
    /// Quantizes the opaque cells of every frame together to at most colorCount colors.
    /// </summary>
    private static IReadOnlyList<string> QuantizePalette(List<int[]> grids, int colorCount)
    {
        var opaque = grids.SelectMany(static grid => grid).Where(static color => color != 0)
            .SelectMany(static color => new[] { (byte)(color >> 16), (byte)(color >> 8), (byte)color }).ToArray();
        if (opaque.Length == 0)
            return [];

        using var image = new MagickImage();
        image.ReadPixels(opaque, new PixelReadSettings((uint)(opaque.Length / 3), 1, StorageType.Char, PixelMapping.RGB));
        image.Quantize(new QuantizeSettings { Colors = (uint)Math.Clamp(colorCount, 2, PixelArtPalettes.MaximumColors), DitherMethod = DitherMethod.No });
        return image.Histogram().Keys.Select(static color => $"#{color.R:X2}{color.G:X2}{color.B:X2}").ToArray();
    }

    /// <summary>
    /// Maps every opaque cell to its nearest palette color. Error diffusion passes the scaled error
    /// of the clamped color on to opaque neighbours, so colors the palette cannot reach do not bleed; ordered dithering shifts each cell by a threshold map scaled to the
    /// palette's spacing. Strength (0..10) scales both.
    /// </summary>
    private static void MapToPalette(int[] grid, int gridWidth, int gridHeight, int[] palette, string dithering, int strength)
    {
        var amount = Math.Clamp(strength, 0, 10) / 10d;
        var spread = 255 / Math.Cbrt(Math.Max(2, palette.Length)) * amount;
        var kernel = dithering switch { "FloydSteinberg" => FloydSteinberg, "Atkinson" => Atkinson, _ => null };
        var bayerBits = dithering switch { "BayerCoarse" => 1, "Bayer" => 2, "BayerFine" => 3, _ => 0 };
        var errors = new double[grid.Length * 3];
        var nearest = new Dictionary<int, int>();
        for (var y = 0; y < gridHeight; y++)
        {
            for (var x = 0; x < gridWidth; x++)
            {
                var index = y * gridWidth + x;
                if (grid[index] == 0)
                    continue;

                var threshold = bayerBits > 0 ? BayerThreshold(x, y, bayerBits)
                    : dithering == "BlueNoise" ? BlueNoiseThreshold(x, y)
                    : 0;
                var red = (grid[index] >> 16 & 0xFF) + errors[index * 3] + threshold * spread;
                var green = (grid[index] >> 8 & 0xFF) + errors[index * 3 + 1] + threshold * spread;
                var blue = (grid[index] & 0xFF) + errors[index * 3 + 2] + threshold * spread;
                var key = Pack(ClampByte(red), ClampByte(green), ClampByte(blue));
                if (!nearest.TryGetValue(key, out var color))
                {
                    color = palette.MinBy(candidate => Distance(
                        (byte)(candidate >> 16), (byte)(candidate >> 8), (byte)candidate,
                        (key >> 16 & 0xFF, key >> 8 & 0xFF, key & 0xFF)));
                    nearest[key] = color;
                }

                grid[index] = color;
                foreach (var (offsetX, offsetY, weight) in kernel ?? [])
                {
                    int targetX = x + offsetX, targetY = y + offsetY;
                    if (targetX < 0 || targetX >= gridWidth || targetY >= gridHeight || grid[targetY * gridWidth + targetX] == 0)
                        continue;

                    var target = (targetY * gridWidth + targetX) * 3;
                    errors[target] += ((key >> 16 & 0xFF) - (color >> 16 & 0xFF)) * weight * amount;
                    errors[target + 1] += ((key >> 8 & 0xFF) - (color >> 8 & 0xFF)) * weight * amount;
                    errors[target + 2] += ((key & 0xFF) - (color & 0xFF)) * weight * amount;
                }
            }
        }
    }

    /// <summary>
    /// A cell with no 8-neighbour of its own color (transparency counts as a color) takes the
    /// color most of its neighbours share.
    /// </summary>
    private static void RemoveIsolatedPixels(int[] grid, int gridWidth, int gridHeight)
    {
        var source = (int[])grid.Clone();
        for (var y = 0; y < gridHeight; y++)
        {
            for (var x = 0; x < gridWidth; x++)
            {
                var neighbours = Neighbours(source, gridWidth, gridHeight, x, y, 1).ToList();
                if (neighbours.Count > 0 && !neighbours.Contains(source[y * gridWidth + x]))
                    grid[y * gridWidth + x] = neighbours.GroupBy(static color => color).MaxBy(static group => group.Count())!.Key;
            }
        }
    }

    /// <summary>
    /// Subject outlines transparent cells within OutlineWidth of the opaque subject; Shapes
    /// outlines opaque cells within OutlineWidth of a much brighter cell. Black uses black, Dark the
    /// darkest palette color, Colored a darkened copy of the outlined color.
    /// </summary>
    private static void DrawOutline(int[] grid, int gridWidth, int gridHeight, int[] palette, ImagePixelArtOptions options)
    {
        if (options.Outline is not ("Black" or "Dark" or "Colored"))
            return;

        var subject = options.OutlineScope is "Subject" or "Both";
        var shapes = options.OutlineScope is "Shapes" or "Both";
        var darkest = palette.Length == 0 ? OpaqueBlack : palette.MinBy(Luma);
        var source = (int[])grid.Clone();
        for (var y = 0; y < gridHeight; y++)
        {
            for (var x = 0; x < gridWidth; x++)
            {
                var own = source[y * gridWidth + x];
                var edge = Neighbours(source, gridWidth, gridHeight, x, y, Math.Clamp(options.OutlineWidth, 1, 2))
                    .FirstOrDefault(other => other != 0 && (own == 0 ? subject : shapes && Luma(other) - Luma(own) > ShapeEdgeContrast));
                if (edge == 0)
                    continue;

                var outlined = own == 0 ? edge : own;
                grid[y * gridWidth + x] = options.Outline switch
                {
                    "Black" => OpaqueBlack,
                    "Dark" => darkest,
                    _ => Pack((byte)((outlined >> 16 & 0xFF) * 0.45), (byte)((outlined >> 8 & 0xFF) * 0.45), (byte)((outlined & 0xFF) * 0.45))
                };
            }
        }
    }

    /// <summary>
    /// Original scales each cell back to PixelSize and crops the partial edge cells to the source
    /// size; Grid keeps one pixel a cell.
    /// </summary>
    private static MagickImage CreateOutputImage(
        int[] grid,
        int gridWidth,
        int gridHeight,
        int pixelSize,
        int width,
        int height,
        string outputScale)
    {
        var bytes = new byte[grid.Length * 4];
        for (var index = 0; index < grid.Length; index++)
        {
            bytes[index * 4] = (byte)(grid[index] >> 16);
            bytes[index * 4 + 1] = (byte)(grid[index] >> 8);
            bytes[index * 4 + 2] = (byte)grid[index];
            bytes[index * 4 + 3] = (byte)(grid[index] >> 24);
        }

        var image = new MagickImage();
        image.ReadPixels(bytes, new PixelReadSettings((uint)gridWidth, (uint)gridHeight, StorageType.Char, PixelMapping.RGBA));
        if (outputScale != "Grid")
        {
            image.Sample(new MagickGeometry((uint)(gridWidth * pixelSize), (uint)(gridHeight * pixelSize)) { IgnoreAspectRatio = true });
            image.Crop(new MagickGeometry(0, 0, (uint)width, (uint)height));
            image.ResetPage();
        }

        return image;
    }

    /// <summary>
    /// WebP is written lossless and JPEG without chroma subsampling, so cell edges stay crisp;
    /// JPEG has no alpha, so transparent cells turn white.
    /// </summary>
    private static void WriteOutput(MagickImageCollection outputs, string outputPath, string outputFormat)
    {
        foreach (var output in outputs)
        {
            if (outputFormat == "WEBP")
            {
                output.Settings.SetDefines(new WebPWriteDefines { Lossless = true });
            }
            else if (outputFormat == "JPEG")
            {
                output.BackgroundColor = MagickColors.White;
                output.Alpha(AlphaOption.Remove);
                output.Quality = 95;
                output.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "4:4:4");
            }
        }

        var format = outputFormat switch { "WEBP" => MagickFormat.WebP, "GIF" => MagickFormat.Gif, "JPEG" => MagickFormat.Jpeg, _ => MagickFormat.Png };
        if (outputs.Count > 1)
            outputs.Write(outputPath, format);
        else
            outputs[0].Write(outputPath, format);
    }

    private static IEnumerable<int> Neighbours(int[] grid, int gridWidth, int gridHeight, int x, int y, int radius)
    {
        for (var neighbourY = Math.Max(0, y - radius); neighbourY <= Math.Min(gridHeight - 1, y + radius); neighbourY++)
        {
            for (var neighbourX = Math.Max(0, x - radius); neighbourX <= Math.Min(gridWidth - 1, x + radius); neighbourX++)
            {
                if (neighbourX != x || neighbourY != y)
                    yield return grid[neighbourY * gridWidth + neighbourX];
            }
        }
    }

    /// <summary>
    /// Bayer matrices of 2x2, 4x4 or 8x8 (bits 1..3), as thresholds in -0.5..0.5.
    /// </summary>
    private static double BayerThreshold(int x, int y, int bits)
    {
        var value = 0;
        for (var bit = 0; bit < bits; bit++)
        {
            int xBit = x >> bit & 1, yBit = y >> bit & 1;
            value = value * 4 + ((xBit ^ yBit) << 1 | yBit);
        }

        return (value + 0.5) / (1 << (2 * bits)) - 0.5;
    }

    /// <summary>
    /// The R2 low-discrepancy sequence gives an even threshold field with the high-frequency,
    /// pattern-free look of blue noise, without a stored noise texture.
    /// </summary>
    private static double BlueNoiseThreshold(int x, int y)
    {
        var value = x * 0.7548776662466927 + y * 0.5698402909980532;
        return value - Math.Floor(value) - 0.5;
    }

    /// <summary>
    /// The "redmean" weighted RGB distance, squared; it follows perceived differences more closely
    /// than plain RGB distance at no extra cost.
    /// </summary>
    private static double Distance(byte red, byte green, byte blue, (double Red, double Green, double Blue) other)
    {
        var redMean = (red + other.Red) / 2;
        double redDelta = red - other.Red, greenDelta = green - other.Green, blueDelta = blue - other.Blue;
        return (2 + redMean / 256) * redDelta * redDelta + 4 * greenDelta * greenDelta + (2 + (255 - redMean) / 256) * blueDelta * blueDelta;
    }

    private static double Luma(int color) =>
        0.299 * (color >> 16 & 0xFF) + 0.587 * (color >> 8 & 0xFF) + 0.114 * (color & 0xFF);

    private static int Pack((byte Red, byte Green, byte Blue) color) => Pack(color.Red, color.Green, color.Blue);

    private static int Pack(byte red, byte green, byte blue) => OpaqueBlack | red << 16 | green << 8 | blue;

    private static byte ClampByte(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);

    private static void DeleteOutput(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
