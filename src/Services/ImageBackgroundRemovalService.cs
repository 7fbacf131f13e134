using ImageMagick;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PicSmaller.Models;

namespace PicSmaller.Services;

/// <summary>
/// Cuts the subject out of an image with an ONNX segmentation model: the model's matte becomes
/// the alpha channel, and the background is left transparent or filled with a solid colour.
/// </summary>
public sealed class ImageBackgroundRemovalService : IDisposable
{
    private const int StandardInputSize = 320;
    private const int HighInputSize = 1024;

    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly ModelAssetService _modelAssetService;
    private readonly bool _ownsModelAssetService;
    private InferenceSession? _standardSession;
    private InferenceSession? _highSession;
    private readonly object _sessionSync = new();
    private readonly SemaphoreSlim _inferenceGate = new(1, 1);

    public ImageBackgroundRemovalService(
        TemporaryImageWorkspace temporaryImageWorkspace,
        ModelAssetService? modelAssetService = null)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _modelAssetService = modelAssetService ?? new ModelAssetService();
        // Only a service created here is disposed by this instance.
        _ownsModelAssetService = modelAssetService is null;
    }

    public async Task<ImageBackgroundRemovalResult> RemoveAsync(
        string sourcePath,
        ImageBackgroundRemovalOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The output path is reserved before waiting on the gate, so the catch below can delete a
        // partial file from any failed run.
        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ImageOperationThread.RunAsync(
                () => RemoveCore(sourcePath, outputPath, options, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            DeleteOutput(outputPath);
            throw;
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    /// <summary>
    /// The sessions are disposed under the same lock that creates them. The asset service is
    /// disposed only when this instance created it.
    /// </summary>
    public void Dispose()
    {
        lock (_sessionSync)
        {
            _standardSession?.Dispose();
            _highSession?.Dispose();
        }

        _inferenceGate.Dispose();
        if (_ownsModelAssetService)
        {
            _modelAssetService.Dispose();
        }
    }

    private ImageBackgroundRemovalResult RemoveCore(
        string sourcePath,
        string outputPath,
        ImageBackgroundRemovalOptions options,
        CancellationToken cancellationToken)
    {
        using var image = MagickImageLoader.Load(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        image.AutoOrient();
        image.ColorSpace = ColorSpace.sRGB;
        image.Alpha(AlphaOption.On);
        var high = string.Equals(options.QualityMode, "High", StringComparison.Ordinal);
        var session = GetSession(high);
        var width = checked((int)image.Width);
        var height = checked((int)image.Height);

        var matte = PredictMatte(session, image, high ? HighInputSize : StandardInputSize, width, height);
        cancellationToken.ThrowIfCancellationRequested();
        var pixels = image.GetPixels().ToByteArray(PixelMapping.RGBA)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");
        // The matte only ever lowers alpha, so pixels that were transparent stay transparent.
        for (var i = 0; i < matte.Length; i++)
        {
            pixels[i * 4 + 3] = (byte)((pixels[i * 4 + 3] * matte[i] + 127) / 255);
        }

        image.ReadPixels(pixels, new PixelReadSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
        var solid = string.Equals(options.BackgroundMode, "Solid", StringComparison.Ordinal);
        if (solid)
        {
            // Alpha removal composites the cut-out over the background colour.
            image.BackgroundColor = new MagickColor(options.BackgroundColor);
            image.Alpha(AlphaOption.Remove);
        }

        cancellationToken.ThrowIfCancellationRequested();
        ImageColorProfilePolicy.StripKeepingColorProfile(image);
        image.Write(outputPath, solid ? MagickFormat.Png24 : MagickFormat.Png32);
        return new ImageBackgroundRemovalResult(outputPath, width, height);
    }

    /// <summary>
    /// The model takes the image squeezed to size x size as planar RGB in 0..1 (alpha dropped)
    /// and returns a size x size matte in 0..1, which is stretched back to the image size.
    /// </summary>
    private static byte[] PredictMatte(InferenceSession session, MagickImage image, int size, int width, int height)
    {
        using var modelImage = image.Clone();
        modelImage.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        var rgb = modelImage.GetPixels().ToByteArray(PixelMapping.RGB)
            ?? throw new InvalidDataException("The source image has no readable pixel data.");
        var planeSize = size * size;
        var input = new float[planeSize * 3];
        for (var i = 0; i < planeSize; i++)
        {
            input[i] = rgb[i * 3] / 255f;
            input[planeSize + i] = rgb[i * 3 + 1] / 255f;
            input[planeSize * 2 + i] = rgb[i * 3 + 2] / 255f;
        }

        var inputName = session.InputMetadata.Keys.Single();
        using var outputs = session.Run([
            NamedOnnxValue.CreateFromTensor(inputName, new DenseTensor<float>(input, [1, 3, size, size]))
        ]);
        var prediction = outputs.First().AsTensor<float>().ToArray();
        if (prediction.Length != planeSize)
        {
            throw new InvalidDataException("The background removal model returned an unexpected mask size.");
        }

        // The matte is carried as a grey image so Magick can resize it to the source size.
        var matteRgb = new byte[planeSize * 3];
        for (var i = 0; i < planeSize; i++)
        {
            var value = (byte)Math.Clamp(Math.Round(prediction[i] * 255f), 0, 255);
            matteRgb[i * 3] = value;
            matteRgb[i * 3 + 1] = value;
            matteRgb[i * 3 + 2] = value;
        }

        using var matteImage = new MagickImage();
        matteImage.ReadPixels(matteRgb, new PixelReadSettings((uint)size, (uint)size, StorageType.Char, PixelMapping.RGB));
        matteImage.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
        var resized = matteImage.GetPixels().ToByteArray(PixelMapping.RGB)
            ?? throw new InvalidDataException("The mask has no readable pixel data.");
        var matte = new byte[width * height];
        for (var i = 0; i < matte.Length; i++)
        {
            matte[i] = resized[i * 3];
        }

        return matte;
    }

    private InferenceSession GetSession(bool high)
    {
        var qualityMode = high ? "High" : "Standard";
        _modelAssetService.EnsureAvailable(ModelFeature.BackgroundRemoval, qualityMode);
        var asset = _modelAssetService.GetRequiredAssets(ModelFeature.BackgroundRemoval, qualityMode).Single();

        lock (_sessionSync)
        {
            try
            {
                // Sessions are created lazily and cached per quality mode under the lock.
                return high
                    ? _highSession ??= CreateSession(_modelAssetService.GetAssetPath(asset))
                    : _standardSession ??= CreateSession(_modelAssetService.GetAssetPath(asset));
            }
            catch when (_modelAssetService.TryInvalidateCorruptedAsset(asset))
            {
                throw new ModelAssetsMissingException(ModelFeature.BackgroundRemoval);
            }
        }
    }

    private static InferenceSession CreateSession(string modelPath)
    {
        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount - 1, 1, 12),
            InterOpNumThreads = 1
        };
        return new InferenceSession(modelPath, options);
    }

    private static void DeleteOutput(string outputPath)
    {
        // Cleanup is best effort, so an error here never hides the exception being rethrown.
        try { File.Delete(outputPath); } catch { }
    }
}
