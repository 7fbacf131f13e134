/*
 * Enlarges images with an ONNX model that always outputs four times the input size, working
 * through the picture in padded square tiles and writing a PNG to the temporary workspace.
 * UpscaleAsync validates the scale, serializes calls through a single-slot gate and runs
 * UpscaleCore on the image operation thread. UpscaleCore normalizes the image with Magick and
 * builds a 4x canvas that carries alpha. ProcessTile then writes the model's RGB into that
 * canvas's byte buffer, and scale 2 is produced by resampling the 4x result down. The standard and
 * detailed sessions are created on first use, cached, and guarded by _sessionSync.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PicSmaller.Models;

namespace PicSmaller.Services;

public sealed class ImageUpscalingService : IDisposable
{
    /// <summary>
    /// Fixed enlargement factor of the model; a requested scale of 2 is derived from this 4x
    /// output.
    /// </summary>
    private const int ModelScale = 4;
    /// <summary>
    /// Source pixels of context added on each side of a tile before inference and cropped away
    /// afterwards, so a tile's edge pixels are predicted with neighbouring content.
    /// </summary>
    private const int TilePadding = 16;
    /// <summary>
    /// Tile edge lengths in source pixels; detailed mode uses smaller tiles and therefore more
    /// model runs.
    /// </summary>
    private const int StandardTileSize = 192;
    private const int DetailedTileSize = 96;
    /// <summary>
    /// Upper limit on pixels in the 4x output. A 3000x2700 source would give 12000x10800 = 129.6
    /// million, so it is rejected.
    /// </summary>
    private const long MaximumModelOutputPixels = 128_000_000;

    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly ModelAssetService _modelAssetService;
    /// <summary>
    /// True only when the constructor created the asset service itself, so Dispose never disposes a
    /// caller-supplied instance.
    /// </summary>
    private readonly bool _ownsModelAssetService;
    private InferenceSession? _standardSession;
    private InferenceSession? _detailedSession;
    // The two ORT sessions are mutable native resources shared by every queued tile. Serialize both
    // first-use loading and inference use.
    private readonly SemaphoreSlim _inferenceGate = new(1, 1);
    /// <summary>
    /// Lock for the two session fields, taken by both GetSession and Dispose.
    /// </summary>
    private readonly object _sessionSync = new();

    public ImageUpscalingService(
        TemporaryImageWorkspace temporaryImageWorkspace,
        ModelAssetService? modelAssetService = null)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _modelAssetService = modelAssetService ?? new ModelAssetService();
        _ownsModelAssetService = modelAssetService is null;
    }

    public async Task<ImageUpscalingResult> UpscaleAsync(
        string sourcePath,
        ImageUpscalingOptions options,
        CancellationToken cancellationToken,
        IProgress<ImageUpscalingProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Any other scale throws before a temp path is reserved or the gate is entered.
        if (options.Scale is not 2 and not 4)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Upscaling scale must be 2 or 4.");
        }

        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ImageOperationThread.RunAsync(
                () => UpscaleCore(sourcePath, outputPath, options, cancellationToken, progress),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Deletes whatever part of the output was written before rethrowing; errors from the
            // delete are ignored.
            DeleteOutput(outputPath);
            throw;
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    public void Dispose()
    {
        lock (_sessionSync)
        {
            _standardSession?.Dispose();
            _detailedSession?.Dispose();
        }

        _inferenceGate.Dispose();
        if (_ownsModelAssetService)
        {
            _modelAssetService.Dispose();
        }
    }

    private ImageUpscalingResult UpscaleCore(
        string sourcePath,
        string outputPath,
        ImageUpscalingOptions options,
        CancellationToken cancellationToken,
        IProgress<ImageUpscalingProgress>? progress)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        // Applying orientation, sRGB and an alpha channel keeps every export at four bytes per
        // pixel in display orientation, which the times-4 index arithmetic in ProcessTile depends
        // on.
        image.AutoOrient();
        image.ColorSpace = ImageMagick.ColorSpace.sRGB;
        image.Alpha(ImageMagick.AlphaOption.On);
        // Checked conversions and multiplications throw on overflow rather than producing wrapped
        // sizes.
        var originalWidth = checked((int)image.Width);
        var originalHeight = checked((int)image.Height);
        var scaledWidth = checked(originalWidth * ModelScale);
        var scaledHeight = checked(originalHeight * ModelScale);
        // The product is computed as long because two valid int dimensions can overflow int when
        // multiplied.
        if ((long)scaledWidth * scaledHeight > MaximumModelOutputPixels)
        {
            throw new InvalidDataException("The requested AI upscaling output is too large to process safely.");
        }

        var sourcePixels = image.GetPixels().ToByteArray(ImageMagick.PixelMapping.RGBA)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");

        // Only the model's color prediction is used; alpha is carried by a separately resized copy
        // of the source image.
        using var alpha = image.Clone();
        var sourceHasNoTransparency = image.IsOpaque;
        // For an opaque source the canvas is only extended to 4x without scaling, because every
        // RGB byte is later overwritten by tiles and alpha is forced to 255. Otherwise the whole
        // image is resized to exactly 4x so its alpha is interpolated to the new size.
        if (sourceHasNoTransparency)
        {
            alpha.Extent(new ImageMagick.MagickGeometry((uint)scaledWidth, (uint)scaledHeight));
        }
        else
        {
            alpha.Resize(new ImageMagick.MagickGeometry((uint)scaledWidth, (uint)scaledHeight)
            {
                IgnoreAspectRatio = true
            });
        }

        var outputPixels = alpha.GetPixels().ToByteArray(ImageMagick.PixelMapping.RGBA)
            ?? throw new InvalidDataException("The output image has no writable pixel data.");
        if (sourceHasNoTransparency)
        {
            // Byte 3 of each RGBA pixel is alpha.
            for (var index = 3; index < outputPixels.Length; index += 4)
            {
                outputPixels[index] = byte.MaxValue;
            }
        }

        // Only the exact ordinal string "Detailed" selects detailed mode; any other value,
        // including "detailed", uses the standard model.
        var detailed = string.Equals(options.QualityMode, "Detailed", StringComparison.Ordinal);
        var tileSize = detailed ? DetailedTileSize : StandardTileSize;
        // Ceiling division. A 1000-pixel width with 192-pixel tiles gives 6 columns, the last one
        // 40 pixels wide.
        var tileColumns = (originalWidth + tileSize - 1) / tileSize;
        var tileRows = (originalHeight + tileSize - 1) / tileSize;
        var tileCount = tileColumns * tileRows;
        var processedTiles = 0;
        // Fetched before the loop, so a missing or corrupted model fails before any tile is
        // processed.
        var session = GetSession(detailed);
        progress?.Report(new ImageUpscalingProgress(0, tileCount));

        for (var tileY = 0; tileY < originalHeight; tileY += tileSize)
        {
            for (var tileX = 0; tileX < originalWidth; tileX += tileSize)
            {
                // Cancellation is checked between tiles, not during a model run.
                cancellationToken.ThrowIfCancellationRequested();
                ProcessTile(session, sourcePixels, outputPixels, originalWidth, originalHeight, tileX, tileY, tileSize);
                processedTiles++;
                progress?.Report(new ImageUpscalingProgress(processedTiles, tileCount));
            }
        }

        // Loads the completed RGBA buffer back into the canvas image, replacing its pixels.
        alpha.ReadPixels(outputPixels, new ImageMagick.PixelReadSettings(
            (uint)scaledWidth,
            (uint)scaledHeight,
            ImageMagick.StorageType.Char,
            ImageMagick.PixelMapping.RGBA));
        
        // For scale 2, the 4x result is resampled with Lanczos. A 500x300 source becomes 2000x1200
        // from the model, then 1000x600.
        if (options.Scale != ModelScale)
        {
            alpha.FilterType = ImageMagick.FilterType.Lanczos;
            alpha.Resize(checked(new ImageMagick.MagickGeometry(
                (uint)(originalWidth * options.Scale),
                (uint)(originalHeight * options.Scale))
            {
                IgnoreAspectRatio = true
            }));
        }

        cancellationToken.ThrowIfCancellationRequested();
        ImageColorProfilePolicy.StripKeepingColorProfile(alpha);
        alpha.Write(outputPath, ImageMagick.MagickFormat.Png);
        // Reports the dimensions of the image as written, after any downscale.
        return checked(new ImageUpscalingResult(outputPath, (int)alpha.Width, (int)alpha.Height));
    }

    private static void ProcessTile(
        InferenceSession session,
        byte[] sourcePixels,
        byte[] outputPixels,
        int imageWidth,
        int imageHeight,
        int tileX,
        int tileY,
        int tileSize)
    {
        // Tiles on the right and bottom edges are clipped to the image.
        var width = Math.Min(tileSize, imageWidth - tileX);
        var height = Math.Min(tileSize, imageHeight - tileY);
        // The padded window is clamped to the image. With width 500, tile size 192 and tileX 384,
        // the tile is 116 wide, the window spans 368 to 500, and cropLeft becomes (384 - 368) * 4
        // = 64.
        var paddedLeft = Math.Max(0, tileX - TilePadding);
        var paddedTop = Math.Max(0, tileY - TilePadding);
        var paddedRight = Math.Min(imageWidth, tileX + width + TilePadding);
        var paddedBottom = Math.Min(imageHeight, tileY + height + TilePadding);
        var paddedWidth = paddedRight - paddedLeft;
        var paddedHeight = paddedBottom - paddedTop;
        var planeSize = paddedWidth * paddedHeight;
        // Builds a planar R, G, B input scaled to 0..1; the source alpha byte is not read.
        var input = new float[planeSize * 3];
        for (var y = 0; y < paddedHeight; y++)
        {
            for (var x = 0; x < paddedWidth; x++)
            {
                var sourceIndex = ((paddedTop + y) * imageWidth + paddedLeft + x) * 4;
                var planeIndex = y * paddedWidth + x;
                input[planeIndex] = sourcePixels[sourceIndex] / 255f;
                input[planeSize + planeIndex] = sourcePixels[sourceIndex + 1] / 255f;
                input[(planeSize * 2) + planeIndex] = sourcePixels[sourceIndex + 2] / 255f;
            }
        }

        // Single throws unless the model declares exactly one input.
        var inputName = session.InputMetadata.Keys.Single();
        var inputTensor = new DenseTensor<float>(input, [1, 3, paddedHeight, paddedWidth]);
        using var results = session.Run([
            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
        ]);
        var output = results.First().AsTensor<float>();
        var dimensions = output.Dimensions.ToArray();
        var outputTileWidth = paddedWidth * ModelScale;
        var outputTileHeight = paddedHeight * ModelScale;
        // Only the channel count and spatial size are checked; the first dimension is not.
        if (dimensions.Length != 4 || dimensions[1] != 3 ||
            dimensions[2] != outputTileHeight || dimensions[3] != outputTileWidth)
        {
            throw new InvalidDataException("The AI upscaling model returned an unexpected image size.");
        }

        var result = output.ToArray();
        var resultPlaneSize = outputTileWidth * outputTileHeight;
        // These offsets skip the top and left padding. Right and bottom padding is dropped because
        // the loops cover only height*4 by width*4.
        var cropLeft = (tileX - paddedLeft) * ModelScale;
        var cropTop = (tileY - paddedTop) * ModelScale;
        var outputRowWidth = imageWidth * ModelScale;
        for (var y = 0; y < height * ModelScale; y++)
        {
            for (var x = 0; x < width * ModelScale; x++)
            {
                var sourcePlaneIndex = (cropTop + y) * outputTileWidth + cropLeft + x;
                // Position in the full 4x RGBA buffer, which is imageWidth*4 pixels per row.
                var outputIndex = ((tileY * ModelScale + y) * outputRowWidth + tileX * ModelScale + x) * 4;
                outputPixels[outputIndex] = ToByte(result[sourcePlaneIndex]);
                outputPixels[outputIndex + 1] = ToByte(result[resultPlaneSize + sourcePlaneIndex]);
                outputPixels[outputIndex + 2] = ToByte(result[(resultPlaneSize * 2) + sourcePlaneIndex]);
                // Alpha is deliberately provided by the independent alpha canvas (see
                // UpscaleCore), not by this model's RGB prediction.
            }
        }
    }

    private InferenceSession GetSession(bool detailed)
    {
        var qualityMode = detailed ? "Detailed" : "Standard";
        // Each quality mode has its own model asset; Single requires exactly one asset for that
        // mode.
        _modelAssetService.EnsureAvailable(ModelFeature.Upscaling, qualityMode);
        var asset = _modelAssetService.GetRequiredAssets(ModelFeature.Upscaling, qualityMode).Single();

        lock (_sessionSync)
        {
            try
            {
                // Each session is created on first use for its mode and reused by later calls.
                return detailed
                    ? _detailedSession ??= CreateSession(_modelAssetService.GetAssetPath(asset), true)
                    : _standardSession ??= CreateSession(_modelAssetService.GetAssetPath(asset), false);
            }
            catch when (_modelAssetService.TryInvalidateCorruptedAsset(asset))
            {
                throw new ModelAssetsMissingException(ModelFeature.Upscaling);
            }
        }
    }

    private static InferenceSession CreateSession(string modelPath, bool detailed)
    {
        using var sessionOptions = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = detailed ? ExecutionMode.ORT_SEQUENTIAL : ExecutionMode.ORT_PARALLEL,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount - 2, 1, 16),
            InterOpNumThreads = detailed ? 1 : Math.Clamp(Environment.ProcessorCount / 2, 1, 8)
        };
        return new InferenceSession(modelPath, sessionOptions);
    }

    /// <summary>
    /// Scales a 0..1 prediction to a byte and clamps out-of-range values: 1.02 gives about 260,
    /// stored as 255, and -0.01 gives 0.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp(Math.Round(value * 255f), 0, 255);

    private static void DeleteOutput(string outputPath)
    {
        try
        {
            // Every failure is ignored so cleanup cannot replace the exception being rethrown.
            File.Delete(outputPath);
        }
        catch
        {
        }
    }
}
