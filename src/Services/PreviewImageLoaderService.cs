/*
 * Builds preview images from files on disk by decoding only the first frame, shrinking it to fit a
 * square box of maxPixelDimension pixels and encoding the result as PNG bytes. HEIC and HEIF files
 * go straight to Magick.NET; every other file is tried with NetVips first, and any failure other
 * than cancellation falls back to Magick.NET. LoadAsync turns those bytes into a single-frame
 * Avalonia Bitmap. LoadBufferAsync returns the raw buffer. Animated decoding is delegated to
 * PreviewAnimationDecoder, and only for .gif and .webp.
 */
using Avalonia.Media.Imaging;
using ImageMagick;
using ImageMagick.Formats;
using NetVips;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.Services;

public sealed class PreviewImageLoaderService
{
    public Task<PreviewImageData> LoadAsync(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        // Passing the token to Task.Run means a request cancelled before the work starts ends as a
        // cancelled task without decoding anything.
        return Task.Run(() =>
        {
            PreviewImageBufferData decoded = LoadFirstFrameBuffer(
                path,
                maxPixelDimension,
                cancellationToken);
            // Checking again after the slow decode keeps a cancelled request from building a
            // Bitmap that nobody would dispose.
            cancellationToken.ThrowIfCancellationRequested();
            using MemoryStream bitmapSource = new(decoded.PngBytes);
            // Wraps exactly one frame with a fixed 100 ms delay. The caller owns the result and
            // must Dispose it to release the Bitmap.
            return new PreviewImageData(
                [new PreviewImageFrame(new Bitmap(bitmapSource), TimeSpan.FromMilliseconds(100))],
                decoded.PixelWidth,
                decoded.PixelHeight,
                decoded.FileBytes);
        }, cancellationToken);
    }

    public Task<PreviewImageBufferData> LoadBufferAsync(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => LoadFirstFrameBuffer(
            path,
            maxPixelDimension,
            cancellationToken), cancellationToken);
    }

    public Task<PreviewAnimationDecoder?> CreateAnimationDecoderAsync(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Only these two extensions are treated as possibly animated. Every other file gets an
        // already completed null task, with no background work.
        if (extension != ".gif" && extension != ".webp")
            return Task.FromResult<PreviewAnimationDecoder?>(null);
        return Task.Run(() => PreviewAnimationDecoder.Create(
            path,
            maxPixelDimension,
            cancellationToken), cancellationToken);
    }

    private static PreviewImageBufferData LoadFirstFrameBuffer(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // HEIC and HEIF skip the NetVips attempt entirely and are always decoded by Magick.NET.
        if (extension is ".heic" or ".heif")
            return LoadHeifWithMagick(path, maxPixelDimension, cancellationToken);
        try
        {
            return LoadStaticWithVips(path, maxPixelDimension, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it is reported as cancellation and not treated as a
            // decode failure that triggers the fallback.
            throw;
        }
        catch
        {
            // Every other NetVips failure is swallowed, including the NotSupportedException thrown
            // below. The load is then retried from the start with Magick.NET, unless cancellation
            // arrived in the meantime.
            cancellationToken.ThrowIfCancellationRequested();
        }
        return LoadStaticWithMagick(path, maxPixelDimension, cancellationToken);
    }

    private static PreviewImageBufferData LoadHeifWithMagick(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        // FrameCount = 1 reads only the first image. Targets of 800 pixels or less use the cheaper
        // nearest-neighbour chroma upsampling; larger targets use bilinear.
        MagickReadSettings settings = new() { FrameCount = 1 };
        settings.SetDefines(new HeicReadDefines
        {
            ChromaUpsampling = maxPixelDimension <= 800
                ? HeicChromaUpsampling.NearestNeighbor
                : HeicChromaUpsampling.Bilinear
        });
        return LoadStaticWithMagick(path, maxPixelDimension, cancellationToken, settings);
    }

    private static PreviewImageBufferData LoadStaticWithVips(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        // A null loader means NetVips cannot read this file. Throwing sends it to the Magick.NET
        // fallback in LoadFirstFrameBuffer.
        if (Image.FindLoad(path) is null)
        {
            throw new NotSupportedException(
                $"No preview loader is available for {Path.GetExtension(path)}.");
        }
        using Image source = Image.NewFromFile(path, access: NetVips.Enums.Access.Sequential);
        using Image oriented = source.Autorot();
        // These sizes are taken after auto-rotation. A 4000x3000 image tagged as rotated 90°
        // therefore reports 3000x4000.
        int width = oriented.Width;
        int height = oriented.Height;
        cancellationToken.ThrowIfCancellationRequested();
        using Image thumbnail = Image.Thumbnail(
            path,
            maxPixelDimension,
            height: maxPixelDimension,
            size: NetVips.Enums.Size.Down);
        // Compression level 1 favours encoding speed over PNG size.
        byte[] bytes = thumbnail.PngsaveBuffer(compression: 1);
        cancellationToken.ThrowIfCancellationRequested();
        // PixelWidth and PixelHeight are the full oriented size. The last two values are the
        // thumbnail's size.
        return new PreviewImageBufferData(
            bytes,
            width,
            height,
            new FileInfo(path).Length,
            thumbnail.Width,
            thumbnail.Height);
    }

    private static PreviewImageBufferData LoadStaticWithMagick(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken,
        MagickReadSettings? settings = null)
    {
        using MagickImage image = settings is null
            ? MagickImageLoader.Load(path)
            : new MagickImage(path, settings);
        // The image is oriented before it is measured, so the sizes match what is displayed, as in
        // the NetVips path.
        image.AutoOrient();
        int width = checked((int)image.Width);
        int height = checked((int)image.Height);
        // The scale never exceeds 1, so images are only ever shrunk. For example, 4000x3000 with a
        // limit of 800 gives 800/4000 = 0.2 and a 800x600 target.
        double scale = Math.Min(
            1,
            (double)maxPixelDimension / Math.Max(width, height));
        if (scale < 1)
        {
            // Math.Max keeps each side at least 1 pixel. For example, 10000x5 with a limit of 100
            // gives scale 0.01, so the height rounds to 0 and becomes 1. A limit of 0 or less
            // yields 1x1.
            int targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            int targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            image.Resize((uint)targetWidth, (uint)targetHeight);
        }
        cancellationToken.ThrowIfCancellationRequested();
        image.Format = MagickFormat.Png;
        using MemoryStream stream = new();
        image.Write(stream);
        stream.Position = 0;
        byte[] bytes = stream.ToArray();
        return new PreviewImageBufferData(
            bytes,
            width,
            height,
            new FileInfo(path).Length,
            checked((int)image.Width),
            checked((int)image.Height));
    }
}

public sealed record PreviewImageFrame(Bitmap Bitmap, TimeSpan Delay);

/// <summary>
/// PngBytes holds the encoded preview. FileBytes is the length of the file on disk.
/// </summary>
public sealed record PreviewImageBufferData(
    byte[] PngBytes,
    int PixelWidth,
    int PixelHeight,
    long FileBytes,
    int PreviewWidth,
    int PreviewHeight);

public sealed record PreviewImageData(
    IReadOnlyList<PreviewImageFrame> Frames,
    int PixelWidth,
    int PixelHeight,
    long FileBytes)
    : IDisposable
{
    /// <summary>
    /// Exposes the first frame only, and throws if Frames is empty.
    /// </summary>
    public Bitmap Bitmap => Frames[0].Bitmap;

    /// <summary>
    /// Disposes every frame's Bitmap. Frames must not be used after this.
    /// </summary>
    public void Dispose()
    {
        foreach (PreviewImageFrame frame in Frames)
            frame.Bitmap.Dispose();
    }
}
