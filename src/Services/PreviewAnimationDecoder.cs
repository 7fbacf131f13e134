/*
 * Plays back a multi-frame image as a sequence of Avalonia bitmaps for preview. Create or
 * CreateAsync opens the file with SkiaSharp and returns null unless the image has more than one
 * frame and at most 64Mi pixels; the decoder then owns the data and the codec. Each
 * DecodeNextFrameAsync call decodes the current frame into one full-size buffer, optionally
 * downscales it, copies it into a new bitmap and advances a looping index. One lock serializes
 * decoding and Dispose.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using System.Runtime.InteropServices;
using SkiaSharp;

namespace PicSmaller.Services;

public sealed class PreviewAnimationDecoder : IDisposable
{
    private readonly SKData _data;
    private readonly SKCodec _codec;
    /// <summary>
    /// Persists between calls, so a frame built on the previous one finds those pixels already in
    /// place.
    /// </summary>
    private readonly SKBitmap _compositedFrame;
    /// <summary>
    /// Allocated only when the image is larger than maxPixelDimension. Null means frames are shown
    /// at full size.
    /// </summary>
    private readonly SKBitmap? _scaledFrame;
    private readonly SKCodecFrameInfo[] _frameInfos;
    private readonly object _syncRoot = new();
    private int _frameIndex;
    /// <summary>
    /// 64 × 1024 × 1024 pixels, which is 256 MiB in the four-byte BGRA buffer.
    /// </summary>
    private const long MaximumDecodePixels = 64L * 1024L * 1024L;
    private bool _disposed;

    private PreviewAnimationDecoder(SKData data, SKCodec codec, int maxPixelDimension)
    {
        _data = data;
        _codec = codec;
        _frameInfos = codec.FrameInfo;
        _compositedFrame = new SKBitmap(new SKImageInfo(
            codec.Info.Width,
            codec.Info.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        // Fits the longer side to maxPixelDimension without upscaling: 1000×500 with a limit of
        // 400 gives scale 0.4 and a 400×200 frame. Each side is kept at 1 pixel or more.
        var scale = Math.Min(1d, maxPixelDimension / (double)Math.Max(codec.Info.Width, codec.Info.Height));
        if (scale < 1d)
        {
            _scaledFrame = new SKBitmap(new SKImageInfo(
                Math.Max(1, (int)Math.Round(codec.Info.Width * scale)),
                Math.Max(1, (int)Math.Round(codec.Info.Height * scale)),
                SKColorType.Bgra8888,
                SKAlphaType.Premul));
        }
    }

    public static PreviewAnimationDecoder? Create(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var data = SKData.Create(path);
        var codec = SKCodec.Create(data);
        if (codec is null || codec.FrameCount <= 1)
        {
            codec?.Dispose();
            data.Dispose();
            return null;
        }
        // The product is computed as a long, so large dimensions cannot overflow int.
        if ((long)codec.Info.Width * codec.Info.Height > MaximumDecodePixels)
        {
            codec.Dispose();
            data.Dispose();
            return null;
        }
        return new PreviewAnimationDecoder(data, codec, maxPixelDimension);
    }

    public static Task<PreviewAnimationDecoder?> CreateAsync(
        string path,
        int maxPixelDimension,
        CancellationToken cancellationToken) =>
        Task.Run(() => Create(path, maxPixelDimension, cancellationToken), cancellationToken);

    public Task<PreviewImageFrame> DecodeNextFrameAsync(CancellationToken cancellationToken) =>
        Task.Run(() => DecodeNextFrame(cancellationToken), cancellationToken);

    private PreviewImageFrame DecodeNextFrame(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var required = _frameInfos[_frameIndex].RequiredFrame;
            // Naming the prior frame tells the codec that the buffer already holds it. That is
            // true only for the frame decoded just before, so frame 0 and every other case decode
            // without one.
            var options = _frameIndex > 0 && required == _frameIndex - 1
                ? new SKCodecOptions(_frameIndex, _frameIndex - 1)
                : new SKCodecOptions(_frameIndex);
            var result = _codec.GetPixels(
                _compositedFrame.Info,
                _compositedFrame.GetPixels(),
                options);
            // IncompleteInput still yields a partly decoded frame, which is shown rather than
            // treated as an error.
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                throw new InvalidDataException($"Unable to decode animation frame {_frameIndex}.");
            }
            var duration = TimeSpan.FromMilliseconds(_frameInfos[_frameIndex].Duration);
            // Durations under 20 ms, including 0, are shown for 100 ms.
            if (duration < TimeSpan.FromMilliseconds(20))
            {
                duration = TimeSpan.FromMilliseconds(100);
            }
            var source = _compositedFrame;
            if (_scaledFrame is not null)
            {
                _compositedFrame.ScalePixels(
                    _scaledFrame,
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
                source = _scaledFrame;
            }
            var bitmap = CopyToAvaloniaBitmap(source);
            // Advances only after a successful decode and wraps to 0 so playback loops. A throw
            // above leaves the index on the failing frame.
            _frameIndex = (_frameIndex + 1) % _codec.FrameCount;
            return new PreviewImageFrame(bitmap, duration);
        }
    }

    private static Bitmap CopyToAvaloniaBitmap(SKBitmap source)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(source.Width, source.Height),
            new Vector(96d, 96d),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        using var framebuffer = bitmap.Lock();
        // Rows are copied one at a time because the two buffers' row strides can differ. Only
        // width × 4 bytes of each row are pixel data.
        var rowBytes = source.Width * 4;
        var row = new byte[rowBytes];
        for (var y = 0; y < source.Height; y++)
        {
            Marshal.Copy(IntPtr.Add(source.GetPixels(), y * source.RowBytes), row, 0, rowBytes);
            Marshal.Copy(row, 0, IntPtr.Add(framebuffer.Address, y * framebuffer.RowBytes), rowBytes);
        }
        return bitmap;
    }

    public void Dispose()
    {
        // Shares the decode lock, so disposal waits for a running decode, and repeated calls do
        // nothing.
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _scaledFrame?.Dispose();
            _compositedFrame.Dispose();
            _codec.Dispose();
            _data.Dispose();
        }
    }
}
