/*
 * Upscales one file with a model, checks that model assets are present before a function runs, and
 * saves and restores each file's processed-result state around an operation. CreateOperationInput
 * chooses the operation's source: either the original file or, when processing is chained, the
 * last processed output. It also takes a snapshot of the current result. Cancellation restores
 * that snapshot and lets the exception propagate; other failures restore it and mark the file as
 * failed. A superseded temporary result is deleted only when it lies inside the session workspace.
 * Content mappings are composed so that chained outputs keep pointing into the original image.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using PicSmaller.Models;
using PicSmaller.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.ViewModels;

partial class MainWindowViewModel
{
    /// <summary>
    /// On success the PNG output becomes the item's processed result. Cancellation and missing
    /// model assets restore the item and rethrow. Any other exception is swallowed and only marks
    /// the item as failed, so the caller continues.
    /// </summary>
    private async Task UpscaleImageAsync(ImageFileItem item, OperationInput input, ImageUpscalingOptions options, CancellationToken cancellationToken)
    {
        ActionDescription = _localizationService.Format("status.upscalingImage", ("name", item.Name));
        // Set only when model assets are missing, so that the finally block leaves the item busy
        // for a retry instead of releasing it.
        var keepBusyForRetry = false;
        // Progress<T> runs this callback on the synchronization context captured when it is
        // constructed here.
        var progress = new Progress<ImageUpscalingProgress>(value =>
        {
            // For example, 3 of 12 tiles shows "3/12". A total of zero shows no count at all.
            var counts = value.TotalTileCount > 0 ? $"{value.CompletedTileCount}/{value.TotalTileCount}" : string.Empty;
            SetFileText(item, "file.status.upscaling", "file.operation.upscalingTiles", "progress", counts);
        });

        try
        {
            var result = await _imageUpscalingService.UpscaleAsync(input.Path, options, cancellationToken, progress);
            // Even when the service finishes, a cancellation requested meanwhile discards the new
            // file and throws, which routes to the restore branch below.
            ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
            // The size is read from the output file on disk. Format and dimension changes are
            // flagged as expected, because upscaling always produces a larger PNG.
            ApplyProcessedMetadata(
                item,
                result.OutputPath,
                "png",
                FormatDimensions(result.Width, result.Height),
                new FileInfo(result.OutputPath).Length,
                outputIsAnimated: false,
                formatChangeIsExpected: true,
                dimensionsChangeIsExpected: true);
            item.ProcessedOperation = "Upscale";
            // Carries over the input's content mapping unchanged rather than composing a new one.
            item.ProcessedContentMapping = input.ContentMapping;
            item.KeptOriginalResult = false;
            // Runs only after the item already points at the new output, so a failed delete cannot
            // leave the item referring to a missing file.
            DeleteReplacedResult(input, result.OutputPath);
            SetFileText(item, "file.status.upscaled", "file.operation.upscaled");
            item.IsReady = true;
            item.HasError = false;
        }
        catch (OperationCanceledException)
        {
            RestoreCanceledFile(item, input);
            throw;
        }
        catch (ModelAssetsMissingException)
        {
            RestoreCanceledFile(item, input);
            keepBusyForRetry = true;
            throw;
        }
        catch
        {
            // Puts back the previous result, then overrides its status text with the failure text
            // and sets the error flag.
            RestoreProcessedResult(item, input.PreviousResult);
            SetFileText(item, "file.status.failed", "file.operation.upscalingFailed");
            item.IsReady = false;
            item.HasError = true;
        }
        finally
        {
            if (!keepBusyForRetry)
            {
                item.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Functions with no model requirement pass immediately. Upscaling is checked with no quality
    /// mode both before and after the download prompt. Other features defer to
    /// EnsureModelsReadyForFeatureAsync. A missing prompt handler, or a declined prompt, yields
    /// false.
    /// </summary>
    private async Task<bool> EnsureModelsReadyForFunctionAsync(string functionName)
    {
        if (!TryGetRequiredModelFeature(functionName, out var feature, out var qualityMode))
        {
            return true;
        }

        return feature is ModelFeature.Upscaling
            ? _modelAssetService.AreAvailable(feature, null) || (ShowModelDownloadPromptAsync != null && await ShowModelDownloadPromptAsync(feature, null) && _modelAssetService.AreAvailable(feature, null))
            : _modelAssetService.AreAvailable(feature, qualityMode) || await EnsureModelsReadyForFeatureAsync(feature);
    }

    /// <summary>
    /// Availability is checked again after the prompt, so a prompt that returns true without
    /// completing the download still reports false.
    /// </summary>
    private async Task<bool> EnsureModelsReadyForFeatureAsync(ModelFeature feature)
    {
        var qualityMode = GetQualityModeForFeature(feature);
        if (_modelAssetService.AreAvailable(feature, qualityMode))
        {
            return true;
        }

        return ShowModelDownloadPromptAsync != null
            && await ShowModelDownloadPromptAsync(feature, qualityMode)
            && _modelAssetService.AreAvailable(feature, qualityMode);
    }

    /// <summary>
    /// Every feature other than background removal and upscaling falls through to the
    /// watermark-removal mode.
    /// </summary>
    private string GetQualityModeForFeature(ModelFeature feature)
    {
        return feature switch
        {
            ModelFeature.BackgroundRemoval => BackgroundRemovalQualityMode,
            ModelFeature.Upscaling => UpscalingQualityMode,
            _ => WatermarkRemovalQualityMode
        };
    }

    /// <summary>
    /// Names must match exactly, including case. Unknown names return false, with BackgroundRemoval
    /// and a null mode only filling the out parameters.
    /// </summary>
    private bool TryGetRequiredModelFeature(string functionName, out ModelFeature feature, out string? qualityMode)
    {
        if (string.Equals(functionName, "RemoveBackground", StringComparison.Ordinal))
        {
            feature = ModelFeature.BackgroundRemoval;
            qualityMode = BackgroundRemovalQualityMode;
            return true;
        }

        if (string.Equals(functionName, "RemoveWatermark", StringComparison.Ordinal))
        {
            feature = ModelFeature.WatermarkRemoval;
            qualityMode = WatermarkRemovalQualityMode;
            return true;
        }

        if (string.Equals(functionName, "Upscale", StringComparison.Ordinal))
        {
            feature = ModelFeature.Upscaling;
            qualityMode = UpscalingQualityMode;
            return true;
        }

        feature = ModelFeature.BackgroundRemoval;
        qualityMode = null;
        return false;
    }

    /// <summary>
    /// Call CreateOperationInput before this when the current processed result must be kept for
    /// chaining or restore, because this clears the item's processed metadata.
    /// </summary>
    private void PrepareFileForProcessing(ImageFileItem item, string statusKey, string operationInfoKey)
    {
        item.IsBusy = true;
        item.IsReady = false;
        item.HasError = false;
        ClearProcessedMetadata(item);
        SetFileText(item, statusKey, operationInfoKey);
    }

    private OperationInput CreateOperationInput(ImageFileItem item)
    {
        // Captures every processed field and its status text, so that RestoreProcessedResult can
        // return the item exactly to this state after a failure or cancellation.
        var snapshot = new ProcessedResultSnapshot(
            item.ProcessedLocalPath,
            item.ProcessedFormat,
            item.ProcessedDimensions,
            item.ProcessedBytes,
            item.ProcessedSize,
            item.ProcessedIsAnimated,
            item.FormatChangeDirection,
            item.DimensionsChangeDirection,
            item.SizeChangeDirection,
            item.ProcessedOperation,
            item.ProcessedContentMapping,
            item.KeptOriginalResult,
            item.StatusKey,
            item.OperationInfoKey,
            item.OperationInfoParameterName,
            item.OperationInfoParameterValue);

        // Chains from the previous output only when continuous processing is on, an output exists,
        // and that output is not a PDF. Otherwise the original file is used with no content
        // mapping. For example, a PDF result always falls back to the original.
        return ContinuousProcessingEnabled
               && item.HasProcessedOutput
               && !string.Equals(item.ProcessedFormat, "pdf", StringComparison.OrdinalIgnoreCase)
            ? new OperationInput(
                item.ProcessedLocalPath,
                item.ProcessedFormat,
                item.ProcessedDimensions,
                item.ProcessedBytes,
                item.ProcessedIsAnimated,
                item.ProcessedContentMapping,
                snapshot)
            : new OperationInput(item.LocalPath, item.Format, item.Dimensions, item.OriginalBytes, item.IsAnimated, null, snapshot);
    }

    private void RestoreProcessedResult(ImageFileItem item, ProcessedResultSnapshot snapshot)
    {
        item.ProcessedLocalPath = snapshot.Path;
        item.ProcessedFormat = snapshot.Format;
        item.ProcessedDimensions = snapshot.Dimensions;
        item.ProcessedBytes = snapshot.Bytes;
        item.ProcessedSize = snapshot.Size;
        item.ProcessedIsAnimated = snapshot.IsAnimated;
        item.FormatChangeDirection = snapshot.FormatChangeDirection;
        item.DimensionsChangeDirection = snapshot.DimensionsChangeDirection;
        item.SizeChangeDirection = snapshot.SizeChangeDirection;
        item.ProcessedOperation = snapshot.Operation;
        item.ProcessedContentMapping = snapshot.ContentMapping;
        item.KeptOriginalResult = snapshot.KeptOriginal;
        item.StatusKey = snapshot.StatusKey;
        item.OperationInfoKey = snapshot.OperationInfoKey;
        item.OperationInfoParameterName = snapshot.OperationInfoParameterName;
        item.OperationInfoParameterValue = snapshot.OperationInfoParameterValue;
        // Re-renders the visible texts from the restored keys and parameter.
        ApplyFileText(item);
    }

    /// <summary>
    /// Maps a region given in the input image's pixels back into the original image. It divides by
    /// the input size and scales into the input's own mapping. For example, an input mapping of x
    /// 100 and width 400 on a 200-wide input, with an output mapping of x 0 and width 200, stays at
    /// x 100 and width 400. Without an input mapping, or with a non-positive size, the output
    /// mapping is returned as is.
    /// </summary>
    private static ImageContentMapping? ComposeContentMapping(OperationInput input, ImageContentMapping outputMapping, int inputWidth, int inputHeight)
    {
        if (input.ContentMapping == null || inputWidth <= 0 || inputHeight <= 0)
        {
            return outputMapping;
        }

        return new ImageContentMapping(
            input.ContentMapping.SourceX + outputMapping.SourceX / inputWidth * input.ContentMapping.SourceWidth,
            input.ContentMapping.SourceY + outputMapping.SourceY / inputHeight * input.ContentMapping.SourceHeight,
            outputMapping.SourceWidth / inputWidth * input.ContentMapping.SourceWidth,
            outputMapping.SourceHeight / inputHeight * input.ContentMapping.SourceHeight);
    }

    private void DeleteReplacedResult(OperationInput input, string outputPath)
    {
        var previousPath = input.PreviousResult.Path;
        // Nothing to delete when there was no earlier result, or when the new output reuses the
        // same path (compared case-insensitively).
        if (string.IsNullOrWhiteSpace(previousPath)
            || string.Equals(previousPath, outputPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var fullPath = Path.GetFullPath(previousPath);
        // The trailing separator stops a sibling folder such as "session2" from matching a
        // workspace named "session".
        var sessionPrefix = Path.GetFullPath(_temporaryImageWorkspace.SessionPath) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(sessionPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            File.Delete(previousPath);
        }
        catch
        {
            // Keep the successful replacement output even when cleanup cannot remove the older temporary result.
        }
    }

    /// <summary>
    /// Does nothing unless cancellation is requested. Otherwise it attempts to remove the output,
    /// then throws OperationCanceledException.
    /// </summary>
    private static void ThrowIfCanceledAndDeleteOutput(string outputPath, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            File.Delete(outputPath);
        }
        catch
        {
            // Cancellation can complete quickly, so a partial temporary file may not be removable yet.
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    private void RestoreCanceledFile(ImageFileItem item, OperationInput? input = null)
    {
        // With no input passed, it looks up the active operation's input for this item. With
        // neither available, the processed metadata is cleared instead.
        var previousState = input ?? _activeOperationInputs?.GetValueOrDefault(item);
        if (previousState != null)
        {
            RestoreProcessedResult(item, previousState.PreviousResult);
        }
        else
        {
            ClearProcessedMetadata(item);
        }

        item.HasError = false;
        item.IsReady = true;
        // Only items that had no earlier result are shown as queued again. Restored items keep
        // their restored status text.
        if (previousState?.PreviousResult.Path == null)
        {
            SetFileText(item, "file.status.queued", "file.operation.waiting");
        }
    }

    private void RestoreCanceledFiles(IEnumerable<ImageFileItem> files)
    {
        // Only busy items are restored. IsBusy is cleared here because RestoreCanceledFile does
        // not touch it.
        foreach (var file in files.Where(file => file.IsBusy))
        {
            RestoreCanceledFile(file);
            file.IsBusy = false;
        }
    }

    private static int ClampOption(double value, int min, int max)
    {
        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4 before
        // clamping.
        return Math.Clamp((int)Math.Round(value), min, max);
    }

    /// <summary>
    /// For example, 1000 to 667 bytes gives "33.3%", and 1000 to 250 gives "75%". Growth is clamped
    /// to "0%", and a non-positive original also gives "0%".
    /// </summary>
    private static string CalculateSavedRatio(long originalBytes, long compressedBytes)
    {
        if (originalBytes <= 0)
        {
            return "0%";
        }

        var saved = Math.Max(0, 1 - (double)compressedBytes / originalBytes) * 100;
        return $"{saved:0.#}%";
    }

    /// <summary>
    /// TryParseDimensions splits on the lowercase "x", so the format of this string must stay in
    /// step with it.
    /// </summary>
    private static string FormatDimensions(int width, int height)
    {
        return $"{width} x {height}";
    }
}
