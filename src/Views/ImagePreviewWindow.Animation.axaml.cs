/*
 * A partial of the preview window that drives side-by-side previews of an original and a processed
 * image. It loads both still previews together and swaps them in, and it optionally attaches a
 * streaming animation decoder to each side. A timer tick handler per side then either decodes the
 * next frame from that decoder or cycles pre-decoded frames. Each side owns its decoder, current
 * frame, data, index and timer, and a shared load cancellation token stops pending decodes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using PicSmaller.Services;

namespace PicSmaller.Views;

public partial class ImagePreviewWindow : Window
{
    /// <summary>
    /// Returns eight new solid brushes built from fixed opaque ARGB values; every call allocates
    /// fresh instances.
    /// </summary>
    private static IBrush[] CreateThemeBrushes()
    {
        return new IBrush[]
        {
            new SolidColorBrush(Color.FromUInt32(0xFF007A60)),
            new SolidColorBrush(Color.FromUInt32(0xFF46576B)),
            new SolidColorBrush(Color.FromUInt32(0xFFF4F7FA)),
            new SolidColorBrush(Color.FromUInt32(0xFFAEB8C4)),
            new SolidColorBrush(Color.FromUInt32(0xFF343B46)),
            new SolidColorBrush(Color.FromUInt32(0xFF2A3039)),
            new SolidColorBrush(Color.FromUInt32(0xFF20252D)),
            new SolidColorBrush(Color.FromUInt32(0xFF171B22))
        };
    }

    private async void OnOriginalAnimationTick(object? sender, EventArgs e)
    {
        // A streaming decoder takes priority over the pre-decoded frames in the loaded data.
        if (_originalAnimationDecoder != null)
        {
            // The timer is paused during the await so a slow decode cannot start overlapping
            // ticks. On cancellation or error it stays stopped, which ends the animation.
            _originalAnimationTimer.Stop();
            try
            {
                var frame = await _originalAnimationDecoder.DecodeNextFrameAsync(_loadCancellation.Token);
                var previous = _originalAnimationFrame;
                _originalAnimationFrame = frame;
                OriginalImage.Source = frame.Bitmap;
                // Each frame carries its own delay, so playback speed follows the file frame by
                // frame.
                _originalAnimationTimer.Interval = frame.Delay;
                _originalAnimationTimer.Start();
                // The old bitmap is disposed only after the image control points at the new one,
                // so the control never shows a disposed bitmap.
                previous?.Bitmap.Dispose();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                _originalAnimationTimer.Stop();
            }
            return;
        }

        // Fewer than two frames means a still image, so the timer is stopped rather than redrawing
        // the same frame.
        if (_originalData == null || _originalData.Frames.Count < 2)
        {
            _originalAnimationTimer.Stop();
            return;
        }

        // The index wraps to loop playback: with 3 frames, index 2 becomes (2 + 1) % 3 = 0.
        _originalFrameIndex = (_originalFrameIndex + 1) % _originalData.Frames.Count;
        var next = _originalData.Frames[_originalFrameIndex];
        OriginalImage.Source = next.Bitmap;
        // The timer keeps running here, and only its interval changes to the next frame's delay.
        _originalAnimationTimer.Interval = next.Delay;
    }

    /// <summary>
    /// Mirrors the original-side tick for the processed image, using its own decoder, frame, data,
    /// index and timer.
    /// </summary>
    private async void OnProcessedAnimationTick(object? sender, EventArgs e)
    {
        if (_processedAnimationDecoder != null)
        {
            _processedAnimationTimer.Stop();
            try
            {
                var frame = await _processedAnimationDecoder.DecodeNextFrameAsync(_loadCancellation.Token);
                var previous = _processedAnimationFrame;
                _processedAnimationFrame = frame;
                ProcessedImage.Source = frame.Bitmap;
                _processedAnimationTimer.Interval = frame.Delay;
                _processedAnimationTimer.Start();
                previous?.Bitmap.Dispose();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                _processedAnimationTimer.Stop();
            }
            return;
        }

        if (_processedData == null || _processedData.Frames.Count < 2)
        {
            _processedAnimationTimer.Stop();
            return;
        }

        _processedFrameIndex = (_processedFrameIndex + 1) % _processedData.Frames.Count;
        var next = _processedData.Frames[_processedFrameIndex];
        ProcessedImage.Source = next.Bitmap;
        _processedAnimationTimer.Interval = next.Delay;
    }

    private async Task LoadPreviewsAsync(CancellationToken cancellationToken)
    {
        PreviewImageData? original = null;
        PreviewImageData? processed = null;
        // Both loads start before either is awaited, so they run concurrently.
        var originalTask = LoadPreviewAsync(_originalPath, DecodePixelBudget, cancellationToken);
        var processedTask = LoadPreviewAsync(_processedPath, DecodePixelBudget, cancellationToken);
        try
        {
            await Task.WhenAll(originalTask, processedTask);
            original = await originalTask;
            processed = await processedTask;
            // A cancellation that arrives after both loads finished still aborts the swap, and the
            // finally block disposes the unused results.
            cancellationToken.ThrowIfCancellationRequested();

            var previousOriginal = _originalData;
            var previousProcessed = _processedData;
            _originalData = original;
            _processedData = processed;
            // Clearing the locals hands ownership to the fields, so the finally block does not
            // dispose data that is now on screen.
            original = null;
            processed = null;

            OriginalImage.Source = _originalData.Frames[0].Bitmap;
            ProcessedImage.Source = _processedData.Frames[0].Bitmap;
            // The previous data is disposed only after the controls show the new first frames.
            ApplySharedZoom();

            previousOriginal?.Dispose();
            previousProcessed?.Dispose();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // If cancellation hit after the results were taken, the locals are still set and are
            // disposed here. Because they stay non-null, the task-based checks below are skipped,
            // which avoids a second dispose.
            original?.Dispose();
            processed?.Dispose();
            // WhenAll throws before either result is taken, so a load that succeeded while the
            // other failed or was cancelled is disposed from its task.
            if (original is null &&
                originalTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_originalData, originalTask.Result))
            {
                originalTask.Result.Dispose();
            }

            if (processed is null &&
                processedTask.IsCompletedSuccessfully &&
                !ReferenceEquals(_processedData, processedTask.Result))
            {
                processedTask.Result.Dispose();
            }
        }
    }

    private async Task LoadOriginalAnimationAsync(CancellationToken cancellationToken)
    {
        PreviewAnimationDecoder? decoder = null;
        PreviewImageFrame? frame = null;
        try
        {
            // A null decoder leaves the window's current state untouched.
            decoder = await _loader.CreateAnimationDecoderAsync(_originalPath, DecodePixelBudget, cancellationToken);
            if (decoder == null)
            {
                return;
            }

            // The first frame is decoded before any state changes, so a failure here leaves the
            // current preview as it is.
            frame = await decoder.DecodeNextFrameAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The timer is stopped before the decoder field changes, so a tick cannot run halfway
            // through the switch.
            _originalAnimationTimer.Stop();
            _originalAnimationDecoder = decoder;
            _originalAnimationFrame = frame;
            // Nulling the locals transfers ownership to the fields, and the catch blocks then
            // dispose only what was not installed.
            decoder = null;
            frame = null;

            OriginalImage.Source = _originalAnimationFrame.Bitmap;
            _originalAnimationTimer.Interval = _originalAnimationFrame.Delay;
            _originalAnimationTimer.Start();
        }
        catch (OperationCanceledException)
        {
            frame?.Bitmap.Dispose();
            decoder?.Dispose();
        }
        catch
        {
            frame?.Bitmap.Dispose();
            decoder?.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the original-side method, applied to the processed image and its own timer and
    /// fields.
    /// </summary>
    private async Task LoadProcessedAnimationAsync(CancellationToken cancellationToken)
    {
        PreviewAnimationDecoder? decoder = null;
        PreviewImageFrame? frame = null;
        try
        {
            decoder = await _loader.CreateAnimationDecoderAsync(_processedPath, DecodePixelBudget, cancellationToken);
            if (decoder == null)
            {
                return;
            }

            frame = await decoder.DecodeNextFrameAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            _processedAnimationTimer.Stop();
            _processedAnimationDecoder = decoder;
            _processedAnimationFrame = frame;
            decoder = null;
            frame = null;

            ProcessedImage.Source = _processedAnimationFrame.Bitmap;
            _processedAnimationTimer.Interval = _processedAnimationFrame.Delay;
            _processedAnimationTimer.Start();
        }
        catch (OperationCanceledException)
        {
            frame?.Bitmap.Dispose();
            decoder?.Dispose();
        }
        catch
        {
            frame?.Bitmap.Dispose();
            decoder?.Dispose();
        }
    }
}
