/*
 * Removes watermarks from an image file and writes the result as a new PNG in the temporary
 * workspace. A segmentation model scores pixels on a resized copy. The scores are mapped back to
 * full resolution and thresholded into a wide inpainting mask and a stricter apply mask, and the
 * apply mask is then thinned where local detail is high. An inpainting model repaints the masked
 * pixels of a working copy, either in one pass or in overlapping 512-pixel tiles. The repaired
 * copy is blended back into the original through a feathered version of the apply mask. Both model
 * sessions are created on first use and reused, and a single-slot gate lets only one removal run
 * at a time per instance.
 */
using ImageMagick;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PicSmaller.Models;

namespace PicSmaller.Services;

/// <summary>
/// Owns two ONNX inference sessions that are released in Dispose. The sessions are used only from
/// RemoveCore, which RemoveAsync runs behind a single-slot gate, so this instance never runs them
/// concurrently.
/// </summary>
public sealed class ImageWatermarkRemovalService : IDisposable
{
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly ModelAssetService _modelAssetService;
    /// <summary>
    /// True only when the constructor created the ModelAssetService itself, so Dispose releases
    /// only an instance this service owns.
    /// </summary>
    private readonly bool _ownsModelAssetService;
    /// <summary>
    /// Target long side of the detection image in Standard mode. The actual side is then rounded to
    /// a multiple of 32, and small images are scaled up to reach it.
    /// </summary>
    private const int StandardDetectionMaxDimension = 1024;
    /// <summary>
    /// Same target for the "Detailed" quality mode; any other QualityMode string falls back to the
    /// Standard values, here and for the working sizes below.
    /// </summary>
    private const int DetailedDetectionMaxDimension = 1536;
    /// <summary>
    /// Inpainting tiles are 512 by 512. With a 384 step, adjacent tiles overlap by 128 pixels,
    /// which is also the length of the blend ramp in GetTileBlendWeight.
    /// </summary>
    private const int InpaintingSize = 512;
    private const int InpaintingStep = 384;
    /// <summary>
    /// Cap on the working image's long side for tiled inpainting. Images already smaller keep their
    /// size, apart from rounding to a multiple of 8.
    /// </summary>
    private const int StandardMaxWorkingDimension = 2048;
    private const int DetailedMaxWorkingDimension = 3072;
    /// <summary>
    /// Smaller cap used when the whole working image goes to the model in one pass, which keeps
    /// that single tensor bounded.
    /// </summary>
    private const int StandardGlobalWorkingDimension = 1024;
    private const int DetailedGlobalWorkingDimension = 1536;
    /// <summary>
    /// When at least this fraction of pixels is in the inpainting mask, one global pass replaces
    /// tiling. For example, 300,000 masked pixels out of 1,920,000 is 0.156, so the global path is
    /// taken.
    /// </summary>
    private const double GlobalInpaintingMaskRatio = 0.15;
    /// <summary>
    /// Assigned on first request under _sessionSync and reused by every later call.
    /// </summary>
    private InferenceSession? _segmenterSession;
    private InferenceSession? _inpaintingSession;
    private readonly object _sessionSync = new();
    /// <summary>
    /// Single permit: a second RemoveAsync on the same instance waits until the first one finishes.
    /// </summary>
    private readonly SemaphoreSlim _inferenceGate = new(1, 1);

    public ImageWatermarkRemovalService(
        TemporaryImageWorkspace temporaryImageWorkspace,
        ModelAssetService? modelAssetService = null)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _modelAssetService = modelAssetService ?? new ModelAssetService();
        _ownsModelAssetService = modelAssetService is null;
    }

    public async Task<ImageWatermarkRemovalResult> RemoveAsync(
        string sourcePath,
        ImageWatermarkRemovalOptions options,
        CancellationToken cancellationToken,
        IProgress<ImageWatermarkRemovalProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The output path is reserved before waiting on the gate. The catch below deletes it if
        // the run fails or is cancelled.
        string outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The CPU-heavy pipeline runs through ImageOperationThread. The token goes both to the
            // runner and into RemoveCore, which checks it between stages.
            return await ImageOperationThread.RunAsync(
                () => RemoveCore(sourcePath, outputPath, options, cancellationToken, progress),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            DeleteOutput(outputPath);
            throw;
        }
        finally
        {
            // Released in finally so an exception or cancellation inside the run still frees the
            // gate for the next call.
            _inferenceGate.Release();
        }
    }

    public void Dispose()
    {
        // Disposal takes the lock used for first-use creation, so it does not interleave with a
        // session being assigned.
        lock (_sessionSync)
        {
            _segmenterSession?.Dispose();
            _inpaintingSession?.Dispose();
        }
        _inferenceGate.Dispose();
        if (_ownsModelAssetService)
            _modelAssetService.Dispose();
    }

    /// <summary>
    /// Runs the pipeline synchronously: load and normalize, build masks at full resolution, and
    /// only if the inpainting mask is non-empty, repair a scaled working copy and blend it back.
    /// The image is written as PNG in every successful case, so an image with no detection still
    /// yields an output file with applied set to false.
    /// </summary>
    private ImageWatermarkRemovalResult RemoveCore(
        string sourcePath,
        string outputPath,
        ImageWatermarkRemovalOptions options,
        CancellationToken cancellationToken,
        IProgress<ImageWatermarkRemovalProgress>? progress)
    {
        progress?.Report(new ImageWatermarkRemovalProgress("Loading"));
        using var image = MagickImageLoader.Load(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        // AutoOrient comes first so the masks and pixels share the displayed orientation. Forcing
        // sRGB and an alpha channel means every later RGBA byte read has four bytes per pixel.
        image.AutoOrient();
        image.ColorSpace = ColorSpace.sRGB;
        image.Alpha(AlphaOption.On);
        // Model assets are checked after the image has loaded and before either session is
        // requested.
        _modelAssetService.EnsureAvailable(ModelFeature.WatermarkRemoval);

        // checked throws OverflowException instead of wrapping if a dimension exceeds the int
        // range.
        int width = checked((int)image.Width);
        int height = checked((int)image.Height);
        progress?.Report(new ImageWatermarkRemovalProgress("Detecting"));
        var watermarkMasks = DetectWatermarks(image, width, height, options, cancellationToken);
        // detectedPixels counts the wider inpainting mask and decides whether repair runs.
        // maskedPixels counts the apply mask and is what progress and the result report.
        int detectedPixels = watermarkMasks.InpaintingMask.Count(value => value != 0);
        int maskedPixels = watermarkMasks.ApplyMask.Count(value => value != 0);
        bool applied = detectedPixels > 0;
        int inpaintingTiles = 0;

        if (applied)
        {
            bool useGlobalInpainting = (double)detectedPixels / watermarkMasks.InpaintingMask.Length >= GlobalInpaintingMaskRatio;
            int maxWorking = useGlobalInpainting
                ? options.QualityMode == "Detailed" ? DetailedGlobalWorkingDimension : StandardGlobalWorkingDimension
                : options.QualityMode == "Detailed" ? DetailedMaxWorkingDimension : StandardMaxWorkingDimension;
            // The scale never exceeds 1, so the working image is only shrunk. For example,
            // 4000x3000 in Standard tiled mode gives 2048/4000 = 0.512 and a 2048x1536 working
            // image, while the global path would give 1024x768.
            double workingScale = Math.Min(1.0, maxWorking / (double)Math.Max(width, height));
            // Rounding to multiples of 8 can change the size even at scale 1; a 1003-pixel side
            // becomes 1000. That is why the resize and the mask resampling below compare sizes
            // rather than checking the scale.
            int workingWidth = AlignToModelDimension(width * workingScale);
            int workingHeight = AlignToModelDimension(height * workingScale);
            using var workingImage = image.Clone();
            if (workingWidth != width || workingHeight != height)
            {
                workingImage.Resize(new MagickGeometry((uint)workingWidth, (uint)workingHeight)
                {
                    IgnoreAspectRatio = true
                });
            }

            // Working pixels as RGBA bytes, four per pixel in row-major order; inpainting edits
            // this buffer in place.
            var imagePixels = workingImage.GetPixels().ToByteArray(PixelMapping.RGBA)
                ?? throw new InvalidDataException("The source image has no readable pixel data.");
            // Nearest-neighbour resampling keeps the mask binary at the working size.
            var mask = workingWidth == width && workingHeight == height
                ? watermarkMasks.InpaintingMask
                : ResizeMask(watermarkMasks.InpaintingMask, width, height, workingWidth, workingHeight);
            cancellationToken.ThrowIfCancellationRequested();
            inpaintingTiles = InpaintDetectedRegions(
                imagePixels, mask, workingWidth, workingHeight, detectedPixels,
                useGlobalInpainting, cancellationToken, progress);
            // The repaired bytes go back into the working clone. ApplyWorkingImage then scales it
            // to source size and blends it through the apply mask.
            workingImage.ReadPixels(imagePixels, new PixelReadSettings((uint)workingWidth, (uint)workingHeight, StorageType.Char, PixelMapping.RGBA));
            ApplyWorkingImage(image, workingImage, watermarkMasks.ApplyMask, width, height);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The tile count is reported as both done and total, since repair has finished by this
        // point.
        progress?.Report(new ImageWatermarkRemovalProgress("Writing", inpaintingTiles, inpaintingTiles, maskedPixels));
        ImageColorProfilePolicy.StripKeepingColorProfile(image);
        // Png32 forces 8-bit RGBA output whatever the source format, matching the .png extension
        // reserved in RemoveAsync.
        image.Write(outputPath, MagickFormat.Png32);
        return new ImageWatermarkRemovalResult(outputPath, width, height, applied, maskedPixels, inpaintingTiles);
    }

    /// <summary>
    /// Runs the segmentation model on a white-flattened, resized copy and maps its per-pixel logits
    /// to source resolution by nearest neighbour. It returns two dilated binary masks. The
    /// inpainting mask uses a lower probability threshold and a radius at least as large as the
    /// apply mask's, and the apply mask is only ever thinned afterwards. So every apply pixel is
    /// also an inpainting pixel, and blending draws only on pixels the repair model was asked to
    /// fill.
    /// </summary>
    private WatermarkMaskSet DetectWatermarks(
        MagickImage image,
        int width,
        int height,
        ImageWatermarkRemovalOptions options,
        CancellationToken cancellationToken)
    {
        // The scale may exceed 1. A 500x400 image in Standard mode gets 1024/500 = 2.048, and its
        // height 819.2 rounds to 26 multiples of 32, giving a 1024x832 detection image.
        double detectionScale =
            (options.QualityMode == "Detailed" ? DetailedDetectionMaxDimension : StandardDetectionMaxDimension) /
            (double)Math.Max(width, height);
        int detectionWidth = AlignToDetectionDimension(width * detectionScale);
        int detectionHeight = AlignToDetectionDimension(height * detectionScale);
        using var detectionImage = image.Clone();
        // Transparent areas are flattened onto white before detection, because the model input
        // holds only RGB.
        detectionImage.BackgroundColor = MagickColors.White;
        detectionImage.Alpha(AlphaOption.Remove);
        detectionImage.Resize(new MagickGeometry((uint)detectionWidth, (uint)detectionHeight)
        {
            IgnoreAspectRatio = true
        });

        var rgb = detectionImage.GetPixels().ToByteArray(PixelMapping.RGB)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");
        int pixelCount = detectionWidth * detectionHeight;
        // The model input is planar NCHW: all red values, then all green, then all blue, each
        // scaled to 0..1.
        var input = new float[pixelCount * 3];
        for (int i = 0; i < pixelCount; i++)
        {
            input[i] = rgb[i * 3] / 255f;
            input[pixelCount + i] = rgb[i * 3 + 1] / 255f;
            input[pixelCount * 2 + i] = rgb[i * 3 + 2] / 255f;
        }

        var segmenterSession = GetSegmenterSession();
        using var outputs = segmenterSession.Run([
            NamedOnnxValue.CreateFromTensor("image",
                new DenseTensor<float>(input, [1, 3, detectionHeight, detectionWidth]))
        ]);
        cancellationToken.ThrowIfCancellationRequested();
        var logits = outputs.First().AsTensor<float>().ToArray();
        // The detector must return exactly one value per detection pixel.
        if (logits.Length != pixelCount)
            throw new InvalidDataException("The watermark detector returned an unexpected mask size.");

        // Unrecognised CleanupStrength values use the middle thresholds. Lower thresholds mark
        // more pixels, so "Strong" masks the most.
        float inpaintingThreshold = options.CleanupStrength switch
        {
            "Conservative" => 0.7f,
            "Strong" => 0.3f,
            _ => 0.5f
        };
        float applyThreshold = options.CleanupStrength switch
        {
            "Conservative" => 0.82f,
            "Strong" => 0.55f,
            _ => 0.68f
        };
        // The full-resolution probabilities are kept so ProtectHighDetailRegions can spare
        // high-confidence pixels.
        var probabilities = new float[width * height];
        var inpaintingMask = new byte[width * height];
        var applyMask = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            // Nearest-neighbour lookup from a source row to a detection row; Min keeps the last
            // row in range.
            int detectionY = Math.Min(detectionHeight - 1, y * detectionHeight / height);
            for (int x = 0; x < width; x++)
            {
                int detectionX = Math.Min(detectionWidth - 1, x * detectionWidth / width);
                float probability = Sigmoid(logits[detectionY * detectionWidth + detectionX]);
                int target = y * width + x;
                probabilities[target] = probability;
                inpaintingMask[target] = probability >= inpaintingThreshold ? (byte)1 : (byte)0;
                applyMask[target] = probability >= applyThreshold ? (byte)1 : (byte)0;
            }
        }

        int inpaintingRadius = options.CleanupStrength switch
        {
            "Conservative" => 2,
            "Strong" => 10,
            _ => 5
        };
        int applyRadius = options.CleanupStrength == "Strong" ? 1 : 0;
        // The detector mask is estimated on a downscaled image. Larger source
        // images need proportionally more context and apply-space padding.
        double sourceToDetectionScale = Math.Max(width, height) / (double)Math.Max(detectionWidth, detectionHeight);
        int scaledInpaintingRadius = Math.Clamp(
            (int)Math.Round(inpaintingRadius * Math.Max(1.0, sourceToDetectionScale)),
            inpaintingRadius, 96);
        int scaledApplyRadius = applyRadius == 0
            ? 0
            : Math.Clamp((int)Math.Round(applyRadius * Math.Max(1.0, sourceToDetectionScale)),
                applyRadius, 24);

        // Dilation gives the repair model surrounding context and covers watermark edges blurred
        // by the low-resolution detection.
        var expandedInpaintingMask = DilateMask(inpaintingMask, width, height, scaledInpaintingRadius);
        var expandedApplyMask = scaledApplyRadius == 0
            ? applyMask
            : DilateMask(applyMask, width, height, scaledApplyRadius);
        // Thins the apply mask in place after dilation, so pixels added by dilation can be removed
        // too.
        ProtectHighDetailRegions(
            image, probabilities, expandedApplyMask, width, height, options.CleanupStrength);
        return new WatermarkMaskSet(expandedInpaintingMask, expandedApplyMask);
    }

    /// <summary>
    /// Removes from the apply mask those pixels where the original image shows strong local
    /// contrast, unless the detector was very confident there. Detail is the larger of the
    /// left-right and up-down luminance differences between the four neighbours.
    /// </summary>
    private static void ProtectHighDetailRegions(
        MagickImage image,
        float[] probabilityMap,
        byte[] applyMask,
        int width,
        int height,
        string cleanupStrength)
    {
        var rgba = image.GetPixels().ToByteArray(PixelMapping.RGBA)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");
        int localDetailThreshold = cleanupStrength switch
        {
            "Conservative" => 18,
            "Strong" => 36,
            _ => 26
        };
        float protectedProbability = cleanupStrength switch
        {
            "Conservative" => 0.94f,
            "Strong" => 0.82f,
            _ => 0.88f
        };

        // The outermost rows and columns are skipped so every neighbour index stays inside the
        // image. Those border pixels keep their apply-mask value.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int index = y * width + x;
                // Pixels at or above protectedProbability keep their mask bit whatever the detail.
                if (applyMask[index] == 0 || probabilityMap[index] >= protectedProbability)
                    continue;

                int leftLuma = Luminance(rgba, index - 1);
                int rightLuma = Luminance(rgba, index + 1);
                int upLuma = Luminance(rgba, index - width);
                int downLuma = Luminance(rgba, index + width);
                // With the middle threshold of 26, neighbours of luma 40 and 80 differ by 40 and
                // clear the pixel, while 50 and 70 differ by 20 and leave it set.
                int horizontalDetail = Math.Abs(leftLuma - rightLuma);
                int verticalDetail = Math.Abs(upLuma - downLuma);
                // Dense text and fine wires often pass the segmentation
                // threshold while retaining local single-pixel detail.
                // Apply inpainted pixels only to low-detail or
                // high-confidence regions.
                if (Math.Max(horizontalDetail, verticalDetail) >= localDetailThreshold)
                    applyMask[index] = 0;
            }
        }
    }

    /// <summary>
    /// Repaints the masked pixels of imagePixels in place and returns the number of model runs for
    /// progress and the result. In tiled mode every tile reads the unmodified buffer, because
    /// outputs are only accumulated during the loop and written back after it. Overlapping outputs
    /// are combined as a weighted average.
    /// </summary>
    private int InpaintDetectedRegions(
        byte[] imagePixels,
        byte[] mask,
        int width,
        int height,
        int maskedPixelCount,
        bool useGlobalInpainting,
        CancellationToken cancellationToken,
        IProgress<ImageWatermarkRemovalProgress>? progress)
    {
        if (useGlobalInpainting)
        {
            progress?.Report(new ImageWatermarkRemovalProgress(
                "Inpainting", 0, 1, maskedPixelCount));
            InpaintWholeImage(imagePixels, mask, width, height, cancellationToken);
            progress?.Report(new ImageWatermarkRemovalProgress(
                "Inpainting", 1, 1, maskedPixelCount));
            return 1;
        }

        // Only tiles containing at least one mask pixel are run. The tile starts cover the whole
        // image, so every masked pixel falls in at least one selected tile.
        var tiles = CreateMaskedTiles(mask, width, height);
        int pixelCount = width * height;
        // Planar RGB sums and per-pixel weight totals at working resolution, filled only for
        // masked pixels.
        var accumulated = new float[pixelCount * 3];
        var accumulatedWeights = new float[pixelCount];
        progress?.Report(new ImageWatermarkRemovalProgress(
            "Inpainting", 0, tiles.Count, maskedPixelCount));

        for (int tileIndex = 0; tileIndex < tiles.Count; tileIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (xStart, yStart) = tiles[tileIndex];
            var output = RunInpaintingTile(
                imagePixels, mask, width, height, xStart, yStart, cancellationToken);
            AccumulateTileOutput(output, mask, accumulated, accumulatedWeights,
                width, height, xStart, yStart);
            progress?.Report(new ImageWatermarkRemovalProgress(
                "Inpainting", tileIndex + 1, tiles.Count, maskedPixelCount));
        }

        for (int i = 0; i < pixelCount; i++)
        {
            // Unmasked pixels keep their working values, and the weight guard avoids dividing by
            // zero.
            if (mask[i] == 0 || accumulatedWeights[i] <= 0)
                continue;
            int target = i * 4;
            // A weighted average of every tile that covered the pixel. For example, weights 0.25
            // and 1 with red values 200 and 100 give (50 + 100) / 1.25 = 120.
            imagePixels[target] = ToByte(accumulated[i] / accumulatedWeights[i]);
            imagePixels[target + 1] = ToByte(accumulated[pixelCount + i] / accumulatedWeights[i]);
            imagePixels[target + 2] = ToByte(accumulated[pixelCount * 2 + i] / accumulatedWeights[i]);
        }
        return tiles.Count;
    }

    /// <summary>
    /// Sends the whole working image and its mask as one tensor at working size, then copies the
    /// model output into masked pixels only. Alpha bytes are never changed.
    /// </summary>
    private void InpaintWholeImage(
        byte[] imagePixels,
        byte[] mask,
        int width,
        int height,
        CancellationToken cancellationToken)
    {
        int pixelCount = width * height;
        var image = new float[pixelCount * 3];
        var imageMask = new float[pixelCount];
        for (int i = 0; i < pixelCount; i++)
        {
            int source = i * 4;
            image[i] = imagePixels[source] / 255f;
            image[pixelCount + i] = imagePixels[source + 1] / 255f;
            image[pixelCount * 2 + i] = imagePixels[source + 2] / 255f;
            // Mask bytes of 0 or 1 become the float mask the model receives.
            imageMask[i] = mask[i];
        }

        cancellationToken.ThrowIfCancellationRequested();
        var inpaintingSession = GetInpaintingSession();
        using var outputs = inpaintingSession.Run([
            NamedOnnxValue.CreateFromTensor("image",
                new DenseTensor<float>(image, [1, 3, height, width])),
            NamedOnnxValue.CreateFromTensor("mask",
                new DenseTensor<float>(imageMask, [1, 1, height, width]))
        ]);
        cancellationToken.ThrowIfCancellationRequested();
        var output = outputs.First().AsTensor<float>().ToArray();
        // The output must have the same planar three-channel length as the input.
        if (output.Length != image.Length)
            throw new InvalidDataException("The image repair model returned an unexpected image size.");

        for (int i = 0; i < pixelCount; i++)
        {
            if (mask[i] == 0)
                continue;
            int target = i * 4;
            imagePixels[target] = ToByte(output[i]);
            imagePixels[target + 1] = ToByte(output[pixelCount + i]);
            imagePixels[target + 2] = ToByte(output[pixelCount * 2 + i]);
        }
    }

    /// <summary>
    /// Builds a 512x512 planar RGB tile and a matching mask starting at (xStart, yStart), and
    /// returns the model's planar output. Coordinates past the image edge are clamped, so an image
    /// smaller than a tile is padded by repeating its last row and column, mask included.
    /// </summary>
    private float[] RunInpaintingTile(
        byte[] imagePixels,
        byte[] mask,
        int width,
        int height,
        int xStart,
        int yStart,
        CancellationToken cancellationToken)
    {
        var image = new float[3 * InpaintingSize * InpaintingSize];
        var tileMask = new float[InpaintingSize * InpaintingSize];
        for (int tileY = 0; tileY < InpaintingSize; tileY++)
        {
            int sourceY = Math.Min(height - 1, yStart + tileY);
            for (int tileX = 0; tileX < InpaintingSize; tileX++)
            {
                int sourceX = Math.Min(width - 1, xStart + tileX);
                int sourceIndex = sourceY * width + sourceX;
                int tileIndex = tileY * InpaintingSize + tileX;
                int pixelIndex = sourceIndex * 4;
                image[tileIndex] = imagePixels[pixelIndex] / 255f;
                image[InpaintingSize * InpaintingSize + tileIndex] = imagePixels[pixelIndex + 1] / 255f;
                image[InpaintingSize * InpaintingSize * 2 + tileIndex] = imagePixels[pixelIndex + 2] / 255f;
                tileMask[tileIndex] = mask[sourceIndex];
            }
        }

        var inpaintingSession = GetInpaintingSession();
        using var outputs = inpaintingSession.Run([
            NamedOnnxValue.CreateFromTensor("image",
                new DenseTensor<float>(image, [1, 3, InpaintingSize, InpaintingSize])),
            NamedOnnxValue.CreateFromTensor("mask",
                new DenseTensor<float>(tileMask, [1, 1, InpaintingSize, InpaintingSize]))
        ]);
        cancellationToken.ThrowIfCancellationRequested();
        var output = outputs.First().AsTensor<float>().ToArray();
        if (output.Length != image.Length)
            throw new InvalidDataException("The image repair model returned an unexpected image size.");
        return output;
    }

    /// <summary>
    /// Adds a tile's weighted output for the masked pixels inside the image. The padded part of a
    /// tile beyond the image edge is never read.
    /// </summary>
    private static void AccumulateTileOutput(
        float[] output,
        byte[] mask,
        float[] accumulated,
        float[] accumulatedWeights,
        int width,
        int height,
        int xStart,
        int yStart)
    {
        int pixelCount = width * height;
        int actualWidth = Math.Min(InpaintingSize, width - xStart);
        int actualHeight = Math.Min(InpaintingSize, height - yStart);
        for (int tileY = 0; tileY < actualHeight; tileY++)
        {
            for (int tileX = 0; tileX < actualWidth; tileX++)
            {
                int sourceIndex = (yStart + tileY) * width + xStart + tileX;
                if (mask[sourceIndex] == 0)
                    continue;

                int tileIndex = tileY * InpaintingSize + tileX;
                float weight = GetTileBlendWeight(
                    tileX, tileY, actualWidth, actualHeight, xStart, yStart, width, height);
                accumulated[sourceIndex] += output[tileIndex] * weight;
                accumulated[pixelCount + sourceIndex] += output[InpaintingSize * InpaintingSize + tileIndex] * weight;
                accumulated[pixelCount * 2 + sourceIndex] += output[InpaintingSize * InpaintingSize * 2 + tileIndex] * weight;
                accumulatedWeights[sourceIndex] += weight;
            }
        }
    }

    /// <summary>
    /// Feathers tile contributions. On each side that borders another tile, the weight ramps
    /// linearly over the 128-pixel overlap: tileX 0 gives 1/128 and tileX 127 gives 1. Sides on the
    /// image edge stay at 1. The horizontal and vertical ramps multiply, and the 0.0001 floor keeps
    /// every accumulated weight positive.
    /// </summary>
    private static float GetTileBlendWeight(
        int tileX,
        int tileY,
        int actualWidth,
        int actualHeight,
        int xStart,
        int yStart,
        int width,
        int height)
    {
        const int overlap = InpaintingSize - InpaintingStep;
        float horizontalWeight = 1f;
        if (xStart > 0)
            horizontalWeight = Math.Min(horizontalWeight, (tileX + 1) / (float)overlap);
        if (xStart + actualWidth < width)
            horizontalWeight = Math.Min(horizontalWeight, (actualWidth - tileX) / (float)overlap);

        float verticalWeight = 1f;
        if (yStart > 0)
            verticalWeight = Math.Min(verticalWeight, (tileY + 1) / (float)overlap);
        if (yStart + actualHeight < height)
            verticalWeight = Math.Min(verticalWeight, (actualHeight - tileY) / (float)overlap);

        return Math.Max(0.0001f, horizontalWeight * verticalWeight);
    }

    /// <summary>
    /// Rounds to the nearest multiple of 8 with a floor of 8; for example, 1003 becomes 1000 and 3
    /// becomes 8.
    /// </summary>
    private static int AlignToModelDimension(double value)
        => Math.Max(8, (int)Math.Round(value / 8.0) * 8);

    /// <summary>
    /// Rounds to the nearest multiple of 32 with a floor of 32; for example, 500 becomes 512.
    /// </summary>
    private static int AlignToDetectionDimension(double value)
        => Math.Max(32, (int)Math.Round(value / 32.0) * 32);

    /// <summary>
    /// Nearest-neighbour resampling. Going from 4000 to 2048 wide, target x 1000 reads source x
    /// 1000*4000/2048 = 1953.
    /// </summary>
    private static byte[] ResizeMask(
        byte[] source,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        var resized = new byte[targetWidth * targetHeight];
        for (int y = 0; y < targetHeight; y++)
        {
            int sourceY = Math.Min(sourceHeight - 1, y * sourceHeight / targetHeight);
            for (int x = 0; x < targetWidth; x++)
            {
                int sourceX = Math.Min(sourceWidth - 1, x * sourceWidth / targetWidth);
                resized[y * targetWidth + x] = source[sourceY * sourceWidth + sourceX];
            }
        }
        return resized;
    }

    /// <summary>
    /// Resizes the repaired working image back to the source size and blends it over the source
    /// pixels through a feathered mask. The source alpha is kept, and pixels where the feathered
    /// mask is zero are left untouched.
    /// </summary>
    private static void ApplyWorkingImage(
        MagickImage image,
        IMagickImage<byte> workingImage,
        byte[] mask,
        int width,
        int height)
    {
        if (workingImage.Width != image.Width || workingImage.Height != image.Height)
        {
            workingImage.Resize(new MagickGeometry(image.Width, image.Height)
            {
                IgnoreAspectRatio = true
            });
        }

        var source = image.GetPixels().ToByteArray(PixelMapping.RGBA)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");
        var repaired = workingImage.GetPixels().ToByteArray(PixelMapping.RGBA)
            ?? throw new InvalidDataException("The repaired image has no readable pixel data.");
        // Check the mask dimensions rather than the model-working image
        // geometry; larger source images intentionally use a smaller
        // working image.
        if (source.Length != mask.Length * 4 || repaired.Length != source.Length)
            throw new InvalidDataException("The repaired image dimensions do not match the source image.");

        // The feather radius grows with image size. A 1000-pixel side gives 1, which is raised to
        // 3; 4000 gives 7; and 10000 gives 19, which is capped at 16.
        int blendRadius = Math.Clamp(Math.Max(width, height) / InpaintingSize, 3, 16);
        var blendMask = CreateBlendMask(mask, width, height, blendRadius);
        for (int i = 0; i < mask.Length; i++)
        {
            byte alpha = blendMask[i];
            if (alpha == 0) continue;
            int offset = i * 4;
            source[offset] = BlendChannel(source[offset], repaired[offset], alpha);
            source[offset + 1] = BlendChannel(source[offset + 1], repaired[offset + 1], alpha);
            source[offset + 2] = BlendChannel(source[offset + 2], repaired[offset + 2], alpha);
        }

        image.ReadPixels(source, new PixelReadSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
    }

    /// <summary>
    /// Turns the binary mask into 0..255 alpha. It dilates by the radius, box-blurs by the same
    /// radius, then forces the originally masked pixels back to 255 so they take the repaired value
    /// fully. The falloff reaches up to about twice the radius outside the mask.
    /// </summary>
    private static byte[] CreateBlendMask(byte[] mask, int width, int height, int radius)
    {
        var expanded = DilateMask(mask, width, height, radius);
        // The wider blur preserves a smooth transition around detected pixels.
        var blurred = BlurMask(expanded, width, height, radius);
        for (int i = 0; i < mask.Length; i++)
        {
            if (mask[i] != 0)
                blurred[i] = 255;
        }
        return blurred;
    }

    /// <summary>
    /// A separable box blur using a running sum: the horizontal pass turns 0/1 values into 0..255
    /// averages, and the vertical pass averages those. Each divisor counts only in-range pixels, so
    /// edges are not darkened. With radius 3, three set pixels in a full window of seven give
    /// 3*255/7 = 109.
    /// </summary>
    private static byte[] BlurMask(byte[] mask, int width, int height, int radius)
    {
        var horizontal = new byte[mask.Length];
        for (int y = 0; y < height; y++)
        {
            int sum = 0;
            // The loop starts a radius before the row to prime the running sum. The add and remove
            // indices move the window one pixel per step.
            for (int x = -radius; x < width + radius; x++)
            {
                int add = x + radius;
                int remove = x - radius - 1;
                if (add < width) sum += mask[y * width + add] * 255;
                if (remove >= 0) sum -= mask[y * width + remove] * 255;
                if (x >= 0 && x < width)
                {
                    int left = Math.Max(0, x - radius);
                    int right = Math.Min(width - 1, x + radius);
                    horizontal[y * width + x] = (byte)(sum / (right - left + 1));
                }
            }
        }

        var blurred = new byte[mask.Length];
        for (int x = 0; x < width; x++)
        {
            int sum = 0;
            for (int y = -radius; y < height + radius; y++)
            {
                int add = y + radius;
                int remove = y - radius - 1;
                if (add < height) sum += horizontal[add * width + x];
                if (remove >= 0) sum -= horizontal[remove * width + x];
                if (y >= 0 && y < height)
                {
                    int top = Math.Max(0, y - radius);
                    int bottom = Math.Min(height - 1, y + radius);
                    blurred[y * width + x] = (byte)(sum / (bottom - top + 1));
                }
            }
        }
        return blurred;
    }

    /// <summary>
    /// A rounded linear blend with alpha from 0 to 255. Source 100, repaired 200 and alpha 128 give
    /// 38427/255 = 150.
    /// </summary>
    private static byte BlendChannel(byte source, byte repaired, byte alpha)
        => (byte)((source * (255 - alpha) + repaired * alpha + 127) / 255);

    /// <summary>
    /// Integer luma using the Rec. 601 weights in thousandths; white gives 255 and pure red gives
    /// 76.
    /// </summary>
    private static int Luminance(byte[] rgbaPixels, int pixelIndex)
    {
        int offset = pixelIndex * 4;
        return (rgbaPixels[offset] * 299 + rgbaPixels[offset + 1] * 587 + rgbaPixels[offset + 2] * 114) / 1000;
    }

    /// <summary>
    /// Tile start offsets along one axis: steps of 384, plus a final start flush with the far edge.
    /// Length 1000 gives 0, 384 and 488, so the last pair overlaps by more than 128 pixels. Any
    /// length up to 512 gives only 0.
    /// </summary>
    private static IReadOnlyList<int> CreateTileStarts(int length)
    {
        if (length <= InpaintingSize)
            return [0];

        var starts = new List<int>();
        for (int start = 0; start < length - InpaintingSize; start += InpaintingStep)
            starts.Add(start);
        int lastStart = length - InpaintingSize;
        if (starts.Count == 0 || starts[^1] != lastStart)
            starts.Add(lastStart);
        return starts;
    }

    /// <summary>
    /// True when any row of the in-bounds tile area contains a mask byte of 1. The masks passed
    /// here come from DilateMask or ResizeMask and hold only 0 or 1.
    /// </summary>
    private static bool TileContainsMask(byte[] mask, int width, int height, int xStart, int yStart)
    {
        int actualWidth = Math.Min(InpaintingSize, width - xStart);
        int actualHeight = Math.Min(InpaintingSize, height - yStart);
        for (int tileY = 0; tileY < actualHeight; tileY++)
        {
            int rowStart = (yStart + tileY) * width + xStart;
            if (mask.AsSpan(rowStart, actualWidth).Contains((byte)1))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Forms every combination of row and column starts, row by row, and keeps only the tiles that
    /// contain masked pixels.
    /// </summary>
    private static IReadOnlyList<(int X, int Y)> CreateMaskedTiles(byte[] mask, int width, int height)
    {
        var tiles = new List<(int X, int Y)>();
        foreach (int yStart in CreateTileStarts(height))
        {
            foreach (int xStart in CreateTileStarts(width))
            {
                if (TileContainsMask(mask, width, height, xStart, yStart))
                    tiles.Add((xStart, yStart));
            }
        }
        return tiles;
    }

    /// <summary>
    /// Square binary dilation using separable running counts. A pixel becomes 1 when any nonzero
    /// pixel lies within the radius along both axes, that is, inside a (2r+1)-wide square. The
    /// output holds only 0 or 1 whatever the input values.
    /// </summary>
    private static byte[] DilateMask(byte[] source, int width, int height, int radius)
    {
        var horizontal = new byte[source.Length];
        for (int y = 0; y < height; y++)
        {
            int sum = 0;
            for (int x = -radius; x < width + radius; x++)
            {
                int add = x + radius;
                int remove = x - radius - 1;
                if (add < width) sum += source[y * width + add];
                if (remove >= 0) sum -= source[y * width + remove];
                if (x >= 0 && x < width)
                    horizontal[y * width + x] = (byte)(sum > 0 ? 1 : 0);
            }
        }

        var dilated = new byte[source.Length];
        for (int x = 0; x < width; x++)
        {
            int sum = 0;
            for (int y = -radius; y < height + radius; y++)
            {
                int add = y + radius;
                int remove = y - radius - 1;
                if (add < height) sum += horizontal[add * width + x];
                if (remove >= 0) sum -= horizontal[remove * width + x];
                if (y >= 0 && y < height)
                    dilated[y * width + x] = (byte)(sum > 0 ? 1 : 0);
            }
        }
        return dilated;
    }

    /// <summary>
    /// Picks the form whose exponent argument is never positive, so MathF.Exp cannot overflow to
    /// infinity for large-magnitude logits.
    /// </summary>
    private static float Sigmoid(float value)
        => value >= 0
            ? 1f / (1f + MathF.Exp(-value))
            : MathF.Exp(value) / (1f + MathF.Exp(value));

    /// <summary>
    /// Rounds, then clamps: 255.6 becomes 255 and -3 becomes 0.
    /// </summary>
    private static byte ToByte(float value)
        => (byte)Math.Clamp((int)Math.Round(value), 0, 255);

    /// <summary>
    /// Resolves the segmenter model path, then creates the session once under the lock. If creation
    /// throws and the asset service reports the asset as invalidated, the error becomes
    /// ModelAssetsMissingException; otherwise the filter is false and the original exception
    /// propagates.
    /// </summary>
    private InferenceSession GetSegmenterSession()
    {
        // Single throws unless exactly one required asset has this file name.
        var definition = _modelAssetService.GetRequiredAssets(ModelFeature.WatermarkRemoval)
            .Single(definition => string.Equals(definition.FileName, "segmenter.onnx", StringComparison.Ordinal));
        string modelPath = _modelAssetService.GetAssetPath(definition);
        lock (_sessionSync)
        {
            try
            {
                return _segmenterSession ??= CreateSession(modelPath, ModelFeature.WatermarkRemoval, "watermark detection");
            }
            catch when (_modelAssetService.TryInvalidateCorruptedAsset(definition))
            {
                throw new ModelAssetsMissingException(ModelFeature.WatermarkRemoval);
            }
        }
    }

    /// <summary>
    /// The same first-use pattern as GetSegmenterSession, for the repair model.
    /// </summary>
    private InferenceSession GetInpaintingSession()
    {
        var definition = _modelAssetService.GetRequiredAssets(ModelFeature.WatermarkRemoval)
            .Single(definition => string.Equals(definition.FileName, "lama.onnx", StringComparison.Ordinal));
        string modelPath = _modelAssetService.GetAssetPath(definition);
        lock (_sessionSync)
        {
            try
            {
                return _inpaintingSession ??= CreateSession(modelPath, ModelFeature.WatermarkRemoval, "image repair");
            }
            catch when (_modelAssetService.TryInvalidateCorruptedAsset(definition))
            {
                throw new ModelAssetsMissingException(ModelFeature.WatermarkRemoval);
            }
        }
    }

    /// <summary>
    /// Builds a session only if the model file exists. The thread count leaves one core free: 8
    /// cores give 7, a single core still gets 1, and 14 or more cores are capped at 12. The options
    /// are disposed once the session has been built.
    /// </summary>
    private static InferenceSession CreateSession(string modelPath, ModelFeature feature, string resourceName)
    {
        if (!File.Exists(modelPath))
            throw new ModelAssetsMissingException(feature);

        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount - 1, 1, 12),
            InterOpNumThreads = 1
        };
        return new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Deletion errors are swallowed, so RemoveAsync rethrows the original exception unchanged.
    /// </summary>
    private static void DeleteOutput(string outputPath)
    {
        try { File.Delete(outputPath); } catch { }
    }

    /// <summary>
    /// Two full-resolution width*height masks of 0/1 bytes: where to repaint, and where to blend
    /// the repair back.
    /// </summary>
    private readonly record struct WatermarkMaskSet(byte[] InpaintingMask, byte[] ApplyMask);
}
