using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Threading;
using PicSmaller.Exceptions;
using PicSmaller.Helpers;
using PicSmaller.Models;
using ImageMagick.Formats;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Runs file initialization, metadata reading, and optimization with bounded concurrency.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token associated with the active run.</param>
    private async Task ProcessItemsAsync(CancellationToken cancellationToken)
    {
        // Uses half the cores, at least one, but no more than there are items. For example, 8
        // cores and 3 items give 3 slots.
        var metadataWorkerCount = Math.Min(
            Items.Count,
            Math.Max(Environment.ProcessorCount / 2, 1));
        using var metadataGate = new SemaphoreSlim(metadataWorkerCount);
        var filesNeedingProcessing = new List<ImageFileItem>();

        // Every item starts at once; only the metadata read is gated, so format probes are not
        // limited. Results keep the order of Items.
        var initializeTasks = Items.Select(async item =>
        {
            var shouldProcess = await InitializeImageFileAsync(item, metadataGate)
                .ConfigureAwait(false);
            return shouldProcess ? item : null;
        });
        var initializedItems = await Task.WhenAll(initializeTasks).ConfigureAwait(false);
        // Items that failed, went missing or are unsupported come back null and are dropped here.
        filesNeedingProcessing.AddRange(initializedItems.OfType<ImageFileItem>());

        // Initialization never sees the token, so a cancel is only noticed once all probes and
        // reads have finished.
        cancellationToken.ThrowIfCancellationRequested();
        await ProcessFilesPreservingOrderAsync(filesNeedingProcessing, ProcessFileAsync, cancellationToken)
            .ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The final count is the number of files that entered optimization, not the number in
            // Items.
            ProcessedFileCount = filesNeedingProcessing.Count;
            OnStatusSummaryChanged();
        });
    }

    /// <summary>
    /// Processes selected files with bounded concurrency and makes single-file completion visible immediately.
    /// </summary>
    /// <param name="files">The queued files that still need optimizer work.</param>
    /// <param name="processFileAsync">The operation that optimizes a single file.</param>
    /// <param name="cancellationToken">The cancellation token associated with the active run.</param>
    private async Task ProcessFilesPreservingOrderAsync(
        IReadOnlyList<ImageFileItem> files,
        Func<ImageFileItem, OperationInput, CancellationToken, Task> processFileAsync,
        CancellationToken cancellationToken)
    {
        var operationInputs = files.ToDictionary(
            file => file,
            file => new OperationInput(
                file.Path,
                file.Format,
                file.Dimensions,
                file.Bytes,
                file.IsAnimated,
                new ImageContentMapping(),
                new ProcessedResultSnapshot(file.Path, file.Format, file.Dimensions, file.Bytes, file.Size)));
        // Animated files come first, then the largest, so the slowest jobs start early instead of
        // running alone at the end.
        var processingQueue = files
            .OrderByDescending(file => operationInputs[file].IsAnimated)
            .ThenByDescending(file => operationInputs[file].Bytes)
            .ToList();
        // An empty queue gives zero workers, and the wait below finishes at once.
        var workerCount = Math.Min(
            processingQueue.Count,
            Math.Max(Environment.ProcessorCount / 2, 1));
        // Starts at -1 so the first increment claims index 0, and each index goes to exactly one
        // worker.
        var nextIndex = -1;
        var completedCount = 0;
        // Reports about every 1/200 of the run, and at least every file. For example, 1000 files
        // give a step of 5 and 150 files give 1.
        var progressStep = Math.Max(files.Count / 200, 1);

        async Task RunWorkerAsync()
        {
            while (true)
            {
                // Checked before each new claim, so a file already being optimized runs to its
                // end.
                cancellationToken.ThrowIfCancellationRequested();
                var fileIndex = Interlocked.Increment(ref nextIndex);
                if (fileIndex >= processingQueue.Count)
                {
                    break;
                }

                var file = processingQueue[fileIndex];
                await processFileAsync(file, operationInputs[file], cancellationToken);
                var currentCompletedCount = Interlocked.Increment(ref completedCount);
                // The last completion always reports, even when the total is not a multiple of the
                // step, so progress reaches 100.
                if (currentCompletedCount == files.Count
                    || currentCompletedCount % progressStep == 0)
                {
                    ProcessedFileCount = currentCompletedCount;
                    Progress = currentCompletedCount * 100.0 / files.Count;
                    OnStatusSummaryChanged();
                }
            }
        }

        var workers = new List<Task>(workerCount);
        for (var workerIndex = 0; workerIndex < workerCount; workerIndex++)
        {
            workers.Add(RunWorkerAsync());
        }

        await Task.WhenAll(workers);
    }

    /// <summary>
    /// Initializes image metadata needed by the processing toolbox.
    /// </summary>
    /// <param name="fileItem">The scanned file whose metadata should be read.</param>
    /// <param name="metadataGate">The bounded gate used to limit startup metadata probes.</param>
    /// <returns>True when the file should enter the optimization workflow.</returns>
    private async Task<bool> InitializeImageFileAsync(ImageFileItem fileItem, SemaphoreSlim metadataGate)
    {
        ImageFormatProbeResult probe;
        try
        {
            probe = await ImageFormatProbe
                .ProbeExternalImageAsync(fileItem.Path)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                fileItem.IsFailed = true;
                fileItem.StatusKey = ImageFileItem.FailedSnapshotStatusKey;
                fileItem.StatusParameterName = null;
                fileItem.StatusParameterValue = null;
                fileItem.ErrorMessage = ex.Message;
                fileItem.RefreshStatusNotificationNumbers();
            });
            return false;
        }

        // Missing files are removed rather than marked failed.
        if (probe is ImageFormatProbeResult.Missing)
        {
            await RemoveMissingImageFileAsync(fileItem).ConfigureAwait(false);
            return false;
        }

        // Any other probe result is skipped without marking the item failed.
        var shouldProcess = probe is ImageFormatProbeResult.Supported;
        if (!shouldProcess)
        {
            return false;
        }

        // The gate is taken only after the probe succeeds, and the finally releases it even when
        // the read throws.
        await metadataGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var fileInfo = await Task.Run(
                    () => new ImageFileInfoReader().Read(fileItem.Path, LogInfo))
                .ConfigureAwait(false);
            // The item's fields are assigned on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                fileItem.Format = fileInfo.Format;
                fileItem.Bytes = fileInfo.Bytes;
                fileItem.Size = fileInfo.Size;
                fileItem.Dimensions = fileInfo.Dimensions;
            });
            return true;
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                fileItem.IsFailed = true;
                fileItem.StatusKey = ImageFileItem.FailedSnapshotStatusKey;
                fileItem.StatusParameterName = null;
                fileItem.StatusParameterValue = null;
                fileItem.ErrorMessage = ex.Message;
                fileItem.RefreshStatusNotificationNumbers();
            });
            return false;
        }
        finally
        {
            metadataGate.Release();
        }
    }

    /// <summary>
    /// Describes the input handed to the optimizer for a single file.
    /// </summary>
    private sealed record OperationInput(
        string Path,
        string Format,
        string Dimensions,
        long Bytes,
        bool IsAnimated,
        ImageContentMapping ContentMapping,
        ProcessedResultSnapshot PreviousResult);
}
