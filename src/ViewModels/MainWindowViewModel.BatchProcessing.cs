/*
 * Runs one image operation over a list of file items as a single batch with a bounded number of
 * parallel workers, then writes each result back onto its item. Each entry method keeps only
 * ready, error-free items, builds one options record from the current view-model properties, and
 * passes RunBoundedBatchAsync a delegate for a single file. RunBoundedBatchAsync captures an
 * OperationInput per item, prepares the items, chooses a worker count, and lets workers claim
 * queue positions from a shared counter. Each per-file method calls one service, applies the
 * output's metadata and status text, calls DeleteReplacedResult, and on cancellation or failure
 * puts back the item's earlier result.
 */
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Material.Icons;
using PicSmaller.Models;
using PicSmaller.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Watermarks the usable items as one batch; when nothing is usable or the watermark
        /// settings fail HasValidWatermarkOptions, it returns before any batch state or status text
        /// is touched.
        /// </summary>
        private async Task WatermarkFilesAsync(IReadOnlyList<ImageFileItem> files, CancellationToken cancellationToken)
        {
            // Items that are not ready, or that carry an error from an earlier run, are left out
            // and keep their current state.
            var queue = files.Where(file => file.IsReady && !file.HasError).ToList();
            if (queue.Count == 0 || !HasValidWatermarkOptions)
            {
                return;
            }

            // The options are built once, before the batch starts, and the lambda below captures
            // this one record, so every file in the batch gets identical settings even if the
            // bound properties change mid-run. Opacity, size and tile spacing go through
            // ClampOption with the bounds 10–90, 6–24 and 70–160.
            var options = new ImageWatermarkOptions(
                WatermarkType,
                WatermarkText.Trim(),
                WatermarkFontFamily,
                WatermarkTextColor,
                WatermarkImagePath,
                WatermarkLayout,
                WatermarkPosition,
                ClampOption(WatermarkOpacity, 10, 90),
                ClampOption(WatermarkSizePercent, 6, 24),
                ClampOption(WatermarkTileSpacing, 70, 160));

            // The four keys are, in order, the batch status, the completion status, each file's
            // status text and each file's operation text.
            await RunBoundedBatchAsync(
                queue,
                "status.watermarkingBatch",
                "status.watermarkComplete",
                "file.status.watermarking",
                "file.operation.watermarking",
                (item, input, token) => WatermarkImageFileAsync(item, input, options, token),
                cancellationToken);
        }

        /// <summary>
        /// Generates pixel art for the usable items, using one options record from
        /// BuildPixelArtOptions that is shared by every file in the batch.
        /// </summary>
        private async Task GeneratePixelArtFilesAsync(IReadOnlyList<ImageFileItem> files, CancellationToken cancellationToken)
        {
            var queue = files.Where(file => file.IsReady && !file.HasError).ToList();
            if (queue.Count == 0)
            {
                return;
            }

            var options = BuildPixelArtOptions();
            await RunBoundedBatchAsync(
                queue,
                "status.generatingPixelArtBatch",
                "status.pixelArtComplete",
                "file.status.generatingPixelArt",
                "file.operation.generatingPixelArt",
                (item, input, token) => GeneratePixelArtAsync(item, input, options, token),
                cancellationToken);
        }

        /// <summary>
        /// Removes backgrounds from the usable items. Because IsRemoveBackgroundActive forces a
        /// single worker in RunBoundedBatchAsync, these files are processed one at a time.
        /// </summary>
        private async Task RemoveBackgroundFilesAsync(IReadOnlyList<ImageFileItem> files, CancellationToken cancellationToken)
        {
            var queue = files.Where(file => file.IsReady && !file.HasError).ToList();
            if (queue.Count == 0)
            {
                return;
            }

            // Mode, colour and quality mode are read once here, so the whole batch uses the values
            // current at the start.
            var options = new ImageBackgroundRemovalOptions(
                BackgroundRemovalMode,
                BackgroundRemovalColor,
                BackgroundRemovalQualityMode);
            await RunBoundedBatchAsync(
                queue,
                "status.removingBackgroundBatch",
                "status.backgroundRemovalComplete",
                "file.status.removingBackground",
                "file.operation.removingBackground",
                (item, input, token) => RemoveImageBackgroundAsync(item, input, options, token),
                cancellationToken);
        }

        /// <summary>
        /// Removes watermarks from the usable items. Like background removal and upscaling, it runs
        /// with one worker when IsRemoveWatermarkActive is set.
        /// </summary>
        private async Task RemoveWatermarksAsync(IReadOnlyList<ImageFileItem> files, CancellationToken cancellationToken)
        {
            var queue = files.Where(file => file.IsReady && !file.HasError).ToList();
            if (queue.Count == 0)
            {
                return;
            }

            // The quality mode and cleanup strength are captured once for the whole batch.
            var options = new ImageWatermarkRemovalOptions(
                WatermarkRemovalQualityMode,
                WatermarkRemovalCleanupStrength);
            await RunBoundedBatchAsync(
                queue,
                "status.removingWatermarksBatch",
                "status.watermarkRemovalComplete",
                "file.status.removingWatermark",
                "file.operation.removingWatermark",
                (item, input, token) => RemoveImageWatermarkAsync(item, input, options, token),
                cancellationToken);
        }

        /// <summary>
        /// Upscales the usable items with the scale and quality mode that are current when the
        /// batch starts.
        /// </summary>
        private async Task UpscaleFilesAsync(IReadOnlyList<ImageFileItem> files, CancellationToken cancellationToken)
        {
            var queue = files.Where(file => file.IsReady && !file.HasError).ToList();
            if (queue.Count == 0)
            {
                return;
            }

            var options = new ImageUpscalingOptions(UpscalingScale, UpscalingQualityMode);
            await RunBoundedBatchAsync(
                queue,
                "status.upscalingBatch",
                "status.upscalingComplete",
                "file.status.upscaling",
                "file.operation.upscaling",
                (item, input, token) => UpscaleImageAsync(item, input, options, token),
                cancellationToken);
        }

        /// <summary>
        /// Collects the conversion settings into one record. Each quality setting is passed through
        /// ClampOption with the bounds 1–100, the PNG level with 0–9 and the GIF colour count with
        /// 2–256. The init-only properties set the fields that the constructor does not take.
        /// </summary>
        private ImageConversionOptions CreateConversionOptions()
        {
            return new ImageConversionOptions(
                TargetFormat,
                ClampOption(ConvertJpegQuality, 1, 100),
                ClampOption(ConvertPngCompressionLevel, 0, 9),
                ClampOption(ConvertGifColors, 2, 256),
                ConvertGifDither,
                ClampOption(ConvertWebpQuality, 1, 100),
                4,
                ConvertWebpLossless,
                ClampOption(ConvertAvifQuality, 1, 100),
                4,
                ConvertAvifLossless,
                ClampOption(ConvertHeifQuality, 1, 100),
                ConvertTiffCompression,
                ClampOption(ConvertTiffQuality, 1, 100))
            {
                Jpeg2000Quality = ClampOption(ConvertJpeg2000Quality, 1, 100),
                JxlQuality = ClampOption(ConvertJxlQuality, 1, 100),
                Metadata = ConvertMetadata,
                BackgroundColor = ConvertBackgroundColor,
                ReencodeSameFormat = ConvertReencodeSameFormat
            };
        }

        /// <summary>
        /// Drives one batch from start to finish. It resets the progress state, snapshots an
        /// OperationInput for every item, prepares each item, and then starts N copies of a worker
        /// loop. The workers share a single index counter over a sorted queue. A cancellation
        /// thrown by any file ends its worker and, through Task.WhenAll, the whole call. The
        /// finally block clears the batch flag and re-raises the change notifications on every exit
        /// path.
        /// </summary>
        private async Task RunBoundedBatchAsync(
            IReadOnlyList<ImageFileItem> files,
            string batchStatusKey,
            string completeStatusKey,
            string fileStatusKey,
            string fileOperationKey,
            Func<ImageFileItem, OperationInput, CancellationToken, Task> processFileAsync,
            CancellationToken cancellationToken)
        {
            // The run flag, progress and processed count are reset and announced before any item
            // is prepared, so the UI shows the new batch from a zero count.
            IsRunAction = true;
            Progress = 0;
            ProcessedFileCount = 0;
            ActionDescription = T(batchStatusKey);
            OnProcessingStateChanged();
            // This flag stays set for the entire run and is cleared only in the finally block
            // below.
            _isBatchUpdatingFiles = true;
            // The inputs are captured before any item is prepared or processed, so each
            // OperationInput describes the item as it was before the batch. ToDictionary throws on
            // a repeated key, so each item may appear only once in files.
            var operationInputs = files.ToDictionary(file => file, CreateOperationInput);
            // The same map is stored in a field so that other members of the class can reach the
            // inputs of the running batch.
            _activeOperationInputs = operationInputs;

            try
            {
                foreach (var file in files)
                {
                    // Every item is prepared before any worker starts, so all of them show the
                    // batch's per-file status from the outset.
                    PrepareFileForProcessing(file, fileStatusKey, fileOperationKey);
                }

                OnStatusSummaryChanged();
                OnProcessingStateChanged();
                // Because false sorts before true, still images come first, each group ordered
                // smallest-first. For example, a 5 MB still, a 1 MB still and a 2 MB animation run
                // in the order 1 MB, 5 MB, 2 MB.
                var processingQueue = files.OrderBy(file => file.IsAnimated).ThenBy(file => file.OriginalBytes).ToList();

                // The counter starts at -1 because the first Interlocked.Increment returns 0,
                // which is the first queue position.
                var nextIndex = -1;
                var completedCount = 0;
                // Progress is published once per progressStep completions. With 1000 files the
                // step is 5, giving about 200 updates. With fewer than 400 files the division
                // yields 0 or 1, and the step is 1.
                var progressStep = Math.Max(1, files.Count / 200);

                // Each worker claims the next position atomically and processes it, so no item is
                // run twice or skipped. The loop ends when the claimed position passes the end of
                // the queue.
                async Task RunQueueAsync()
                {
                    while (true)
                    {
                        var fileIndex = Interlocked.Increment(ref nextIndex);
                        if (fileIndex >= processingQueue.Count)
                        {
                            break;
                        }

                        var file = processingQueue[fileIndex];
                        try
                        {
                            // Checking before each file means that, after cancellation, no worker
                            // starts an item it has not yet begun.
                            cancellationToken.ThrowIfCancellationRequested();
                            await processFileAsync(file, operationInputs[file], cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled file is rolled back to the result it had before the
                            // batch before the exception goes on. The first
                            // cancellation faults its worker, and Task.WhenAll then surfaces it.
                            RestoreCanceledFile(file, operationInputs[file]);
                            // The exception goes on out of the worker. The per-file methods
                            // restore the item too before rethrowing, so the restore runs twice
                            // for the same item.
                            throw;
                        }

                        // The completion count is shared across workers, so it is also raised with
                        // Interlocked.
                        var completed = Interlocked.Increment(ref completedCount);
                        // The final completion is always published even when it is not a multiple
                        // of the step. For example, with 1003 files and a step of 5, the last
                        // update comes at 1003.
                        if (completed == processingQueue.Count || completed % progressStep == 0)
                        {
                            // The percentage is measured against files.Count. For example, 50 of
                            // 200 completed gives 25.
                            Progress = completed / (double)files.Count * 100;
                            ProcessedFileCount = completed;
                        }
                    }
                }

                // For the three model-backed modes the count is fixed at 1. For every other mode
                // it comes from the inputs' sizes, formats and animation.
                var requestedConcurrency = IsRemoveBackgroundActive || IsRemoveWatermarkActive || IsUpscaleActive
                    ? 1
                    : GetOperationConcurrency(operationInputs.Values);
                // The image library's thread pool is sized before the workers start, so the
                // processor count is shared out among them.
                ConfigureImageLibraryConcurrency(requestedConcurrency);
                // Model-backed image jobs must not overlap in one process.
                var workers = new Task[requestedConcurrency];
                // Each worker is started at once. It runs until the shared index passes the end of
                // the queue or a file throws out of it.
                for (var workerIndex = 0; workerIndex < workers.Length; workerIndex++)
                {
                    workers[workerIndex] = RunQueueAsync();
                }

                // WhenAll waits for every worker and then rethrows the first fault. A
                // ModelAssetsMissingException rethrown by the two removal methods ends its worker
                // the same way, and the positions left unclaimed are never processed.
                await Task.WhenAll(workers);
                // A cancellation that arrives after the last file finishes still ends the batch
                // here. The completion text is then not shown, and the finally block restores the
                // items.
                cancellationToken.ThrowIfCancellationRequested();
                ActionDescription = T(completeStatusKey);
            }
            finally
            {
                // On cancellation the whole list goes to RestoreCanceledFiles, not only the items
                // that were in flight.
                if (cancellationToken.IsCancellationRequested)
                {
                    RestoreCanceledFiles(files);
                }
                // The flag is cleared before the notifications below, so any handler they trigger
                // sees the batch as finished.
                _isBatchUpdatingFiles = false;
                OnCompressionOptionVisibilityChanged();
                OnConvertFormatWarningChanged();
                OnStatusSummaryChanged();
                OnProcessingStateChanged();
            }
        }

        /// <summary>
        /// Splits the processor count among the workers, with at least one library thread. For
        /// example, 16 processors and 4 workers give 4 threads each; 4 processors and 8 workers
        /// give 0, which is raised to 1.
        /// </summary>
        private static void ConfigureImageLibraryConcurrency(int workerCount)
        {
            NetVips.NetVips.Concurrency = Math.Max(
                1,
                Environment.ProcessorCount / Math.Max(1, workerCount));
        }

        /// <summary>
        /// Chooses how many files may run at once. Any animated input forces 1. Pixel art is
        /// limited both by available memory against the largest estimated working set and by fixed
        /// tiers on that estimate. Other operations are limited by the largest source size and by
        /// the presence of a PDF. Every path also stays at or below the number of inputs. The entry
        /// methods call this only with a non-empty queue, which matters because Max throws on an
        /// empty sequence.
        /// </summary>
        private int GetOperationConcurrency(IEnumerable<OperationInput> inputs)
        {
            var values = inputs.ToList();
            if (values.Any(input => input.IsAnimated))
            {
                return 1;
            }

            if (IsPixelArtActive)
            {
                // The largest estimate is used, so the limit holds even when the biggest file runs
                // alongside others.
                var workingSet = values.Max(EstimatePixelArtWorkingBytes);
                var availableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                // The memory bound budgets twice the working set per worker and is clamped to
                // 1..OperationConcurrency. For example, an estimate of 100 MiB with 8 GiB
                // available gives 8192 / 200 = 40, which is then clamped down to
                // OperationConcurrency.
                var memoryBound = (int)Math.Clamp(
                    Math.Max(1L, availableMemory) / Math.Max(1L, workingSet * 2),
                    1L,
                    OperationConcurrency);
                // The tiers are checked from the top: a working set of 512 MiB or more allows 1
                // worker, 192 MiB or more allows 2, and anything smaller allows
                // OperationConcurrency.
                var workingSetBound = workingSet >= 512L * 1024 * 1024
                    ? 1
                    : workingSet >= 192L * 1024 * 1024 ? 2 : OperationConcurrency;
                return Math.Max(1, Math.Min(values.Count, Math.Min(memoryBound, workingSetBound)));
            }

            var sourceBytes = values.Max(input => input.Bytes);
            // A single source of 512 MiB or more makes the whole batch sequential. This check
            // comes before the PDF rule.
            if (sourceBytes >= 512L * 1024 * 1024)
            {
                return 1;
            }

            // The PDF format is matched without regard to case, and any one PDF in the batch caps
            // the worker count at 2.
            if (values.Any(input => input.Format.Equals("pdf", StringComparison.OrdinalIgnoreCase)))
            {
                return Math.Max(1, Math.Min(values.Count, 2));
            }

            // Sources of 128 MiB or more cap the count at 2; otherwise OperationConcurrency
            // applies, limited by the number of files.
            var sourceSizeBound = sourceBytes >= 128L * 1024 * 1024 ? 2 : OperationConcurrency;
            return Math.Max(1, Math.Min(values.Count, sourceSizeBound));
        }

        /// <summary>
        /// Estimates the bytes needed to pixelate one image. It parses a "WxH" dimension string and
        /// adds 12 bytes per source pixel, 12 per grid cell, 16 per grid cell when dithering, and
        /// 16 per full-size output pixel.
        /// </summary>
        private long EstimatePixelArtWorkingBytes(OperationInput input)
        {
            // The 'x' is found without regard to case, and Trim below accepts spacing around it. A
            // separator at position 0 or one that is missing counts as unparseable.
            var separator = input.Dimensions.IndexOf('x', StringComparison.OrdinalIgnoreCase);
            if (separator <= 0
                || !int.TryParse(input.Dimensions[..separator].Trim(), out var sourceWidth)
                || !int.TryParse(input.Dimensions[(separator + 1)..].Trim(), out var sourceHeight)
                || sourceWidth <= 0
                || sourceHeight <= 0)
            {
                // When the dimensions cannot be used, the estimate is eight times the file size,
                // but never below 64 MiB. For example, a 2 MB file gives 16 MB, which is raised to
                // 64 MiB.
                return Math.Max(input.Bytes * 8, 64L * 1024 * 1024);
            }

            // The cell size is PixelArtPixelSize rounded and held at 1 or more, and the grid uses
            // ceiling division. For example, 1000x600 with a cell of 8 gives a 125x75 grid of 9375
            // cells.
            var cellSize = Math.Max(1, (int)Math.Round(PixelArtPixelSize));
            var gridWidth = ((long)sourceWidth + cellSize - 1) / cellSize;
            var gridHeight = ((long)sourceHeight + cellSize - 1) / cellSize;
            var sourcePixelCount = (long)sourceWidth * sourceHeight;
            var gridPixelCount = gridWidth * gridHeight;
            var fullOutputPixelCount = sourcePixelCount;
            // Dithering counts as on for every value except exactly "None", compared
            // case-sensitively.
            var dithering = PixelArtDithering != "None";
            var referencePixelCount = dithering
                ? gridPixelCount * 16
                : 0;
            // For 1000x600 with cells of 8 and dithering on, the sum is 7,200,000 + 112,500 +
            // 150,000 + 9,600,000 = 17,062,500 bytes. Because the sum is checked, an overflow
            // throws OverflowException rather than wrapping.
            return checked(
                sourcePixelCount * 12
                + gridPixelCount * 12
                + referencePixelCount
                + fullOutputPixelCount * 16);
        }

        /// <summary>
        /// Accepts only integers from MinimumDimension to MaximumDimension inclusive. If the text
        /// parses but falls outside that range, the out value still holds the parsed number while
        /// the method returns false.
        /// </summary>
        private static bool TryParseDimension(string value, out int dimension)
        {
            return int.TryParse(value, out dimension)
                && dimension is >= MinimumDimension and <= MaximumDimension;
        }

        /// <summary>
        /// Resizes one item. The pattern here is shared by the methods that follow: call the
        /// service, re-check cancellation, apply the new metadata, record the operation, remove the
        /// replaced output, then set the text and flags. On cancellation it restores and rethrows.
        /// On any other failure it restores the earlier result, marks an error and lets the batch
        /// go on.
        /// </summary>
        private async Task ResizeImageFileAsync(ImageFileItem item, OperationInput input, ImageResizeOptions options, CancellationToken cancellationToken)
        {
            // Workers run concurrently, so this batch-wide text shows whichever file started most
            // recently.
            ActionDescription = _localizationService.Format("status.resizingImage", ("name", item.Name));
            try
            {
                var result = await _imageResizeService.ResizeAsync(input.Path, options, cancellationToken);
                // The cancellation check comes after the service returns and before any item state
                // changes. A cancellation that lands just after the work finishes therefore takes
                // the cancel path with the fresh output path handed to the helper.
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                // A resize keeps the input's format and animation flag, takes the new dimensions
                // from the result, and reads the size from the written file.
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    input.Format,
                    FormatDimensions(result.ProcessedWidth, result.ProcessedHeight),
                    new FileInfo(result.OutputPath).Length,
                    input.IsAnimated,
                    formatChangeIsExpected: false,
                    dimensionsChangeIsExpected: true);
                item.ProcessedOperation = "Resize";
                // The original dimensions reported by the service are passed in so the item's
                // existing content mapping can be combined with the new one.
                item.ProcessedContentMapping = ComposeContentMapping(input, result.ContentMapping, result.OriginalWidth, result.OriginalHeight);
                item.KeptOriginalResult = result.KeptOriginal;
                // This runs only after the item points at the new output, so the replaced result
                // is not touched until its successor is recorded.
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.resized", result.KeptOriginal ? "file.operation.keptOriginal" : "file.operation.resized");
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                // The rethrow lets RunQueueAsync see the cancellation, so its worker stops.
                throw;
            }
            catch
            {
                // Any other exception is handled here and not rethrown, so one failed file does
                // not stop the batch. The item goes back to the result it had before the batch and
                // is flagged with an error, which keeps it out of later batches' queues.
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.resizeFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                // The busy flag is cleared on every exit path, whether the file succeeded, failed
                // or was cancelled.
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Compresses one item. The format, dimensions and content mapping carry over from the
        /// input, and the size comes from the service result, not from the file on disk.
        /// </summary>
        private async Task CompressImageFileAsync(ImageFileItem item, OperationInput input, ImageCompressionOptions options, CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.compressingImage", ("name", item.Name));
            try
            {
                var result = await _imageCompressionService.CompressAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    input.Format,
                    input.Dimensions,
                    result.CompressedBytes,
                    input.IsAnimated,
                    formatChangeIsExpected: false,
                    dimensionsChangeIsExpected: false);
                item.ProcessedOperation = "Compress";
                item.ProcessedContentMapping = input.ContentMapping;
                item.KeptOriginalResult = result.KeptOriginal;
                DeleteReplacedResult(input, result.OutputPath);
                // The saved-ratio placeholder is filled only when the original was not kept and
                // the service reported no outcome key. In either of those cases, both the
                // placeholder name and its value are empty.
                SetFileText(
                    item,
                    "file.status.compressed",
                    ResolveCompressionOperationKey(result),
                    result.KeptOriginal || result.OutcomeKey.Length > 0 ? string.Empty : "ratio",
                    result.KeptOriginal || result.OutcomeKey.Length > 0
                        ? string.Empty
                        : CalculateSavedRatio(result.OriginalBytes, result.CompressedBytes));
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.compressFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Crops one item. It follows the resize method step for step but calls CropAsync and uses
        /// the crop status keys.
        /// </summary>
        private async Task CropImageFileAsync(ImageFileItem item, OperationInput input, ImageCropOptions options, CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.croppingImage", ("name", item.Name));
            try
            {
                var result = await _imageResizeService.CropAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    input.Format,
                    FormatDimensions(result.ProcessedWidth, result.ProcessedHeight),
                    new FileInfo(result.OutputPath).Length,
                    input.IsAnimated,
                    formatChangeIsExpected: false,
                    dimensionsChangeIsExpected: true);
                item.ProcessedOperation = "Crop";
                item.ProcessedContentMapping = ComposeContentMapping(input, result.ContentMapping, result.OriginalWidth, result.OriginalHeight);
                item.KeptOriginalResult = result.KeptOriginal;
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.cropped", result.KeptOriginal ? "file.operation.keptOriginal" : "file.operation.cropped");
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.cropFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Converts one item. The new format is the output's extension without its dot, so
        /// "photo.webp" gives "webp". The animation flag comes from the result, because conversion
        /// can change it.
        /// </summary>
        private async Task ConvertImageFileAsync(ImageFileItem item, OperationInput input, ImageConversionOptions options, CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.convertingImage", ("name", item.Name));
            try
            {
                var result = await _imageConversionService.ConvertAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    Path.GetExtension(result.OutputPath).TrimStart('.'),
                    FormatDimensions(result.Width, result.Height),
                    new FileInfo(result.OutputPath).Length,
                    result.IsAnimated,
                    formatChangeIsExpected: true,
                    dimensionsChangeIsExpected: false);
                item.ProcessedOperation = "Convert";
                item.ProcessedContentMapping = input.ContentMapping;
                // A conversion never reports that it kept the original.
                item.KeptOriginalResult = false;
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.converted", "file.operation.converted");
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.convertFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Watermarks one item. The input's format is kept, while the dimensions and animation flag
        /// come from the result.
        /// </summary>
        private async Task WatermarkImageFileAsync(ImageFileItem item, OperationInput input, ImageWatermarkOptions options, CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.watermarkingImage", ("name", item.Name));
            try
            {
                var result = await _imageWatermarkService.ApplyAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    input.Format,
                    FormatDimensions(result.Width, result.Height),
                    new FileInfo(result.OutputPath).Length,
                    result.IsAnimated,
                    formatChangeIsExpected: false,
                    dimensionsChangeIsExpected: false);
                item.ProcessedOperation = "Watermark";
                item.ProcessedContentMapping = input.ContentMapping;
                item.KeptOriginalResult = false;
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.watermarked", "file.operation.watermarked");
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.watermarkFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Generates pixel art for one item. Both the format, taken from the output extension, and
        /// the dimensions may change, and both expectation flags are set to true.
        /// </summary>
        private async Task GeneratePixelArtAsync(ImageFileItem item, OperationInput input, ImagePixelArtOptions options, CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.generatingPixelArtImage", ("name", item.Name));
            try
            {
                var result = await _imagePixelArtService.GenerateAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    Path.GetExtension(result.OutputPath).TrimStart('.'),
                    FormatDimensions(result.Width, result.Height),
                    new FileInfo(result.OutputPath).Length,
                    result.IsAnimated,
                    formatChangeIsExpected: true,
                    dimensionsChangeIsExpected: true);
                item.ProcessedOperation = "PixelArt";
                item.ProcessedContentMapping = input.ContentMapping;
                item.KeptOriginalResult = false;
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.pixelArtGenerated", "file.operation.pixelArtGenerated");
                item.IsReady = true;
                item.HasError = false;
            }
            catch (OperationCanceledException)
            {
                RestoreCanceledFile(item, input);
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.pixelArtFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                item.IsBusy = false;
            }
        }

        /// <summary>
        /// Removes the background of one item, recording the output as a still PNG. It differs from
        /// the shared pattern in the ModelAssetsMissingException path.
        /// </summary>
        private async Task RemoveImageBackgroundAsync(
            ImageFileItem item,
            OperationInput input,
            ImageBackgroundRemovalOptions options,
            CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.removingBackgroundImage", ("name", item.Name));
            // This stays false on every path except missing model assets, where it keeps the
            // finally block from clearing IsBusy.
            var keepBusyForRetry = false;
            try
            {
                var result = await _imageBackgroundRemovalService.RemoveAsync(input.Path, options, cancellationToken);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    "png",
                    FormatDimensions(result.Width, result.Height),
                    new FileInfo(result.OutputPath).Length,
                    outputIsAnimated: false,
                    formatChangeIsExpected: true,
                    dimensionsChangeIsExpected: false);
                item.ProcessedOperation = "RemoveBackground";
                item.ProcessedContentMapping = input.ContentMapping;
                item.KeptOriginalResult = false;
                DeleteReplacedResult(input, result.OutputPath);
                SetFileText(item, "file.status.backgroundRemoved", "file.operation.backgroundRemoved");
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
                // Missing model assets are treated like a cancellation for the item's result, but
                // the item stays busy and the exception is rethrown. That ends this worker, and
                // since this mode uses one worker, it ends the batch.
                RestoreCanceledFile(item, input);
                keepBusyForRetry = true;
                throw;
            }
            catch
            {
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.backgroundRemovalFailed");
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
        /// Removes watermarks from one item, recording the output as a still PNG. A progress
        /// reporter updates the item's text at each stage, and the final status depends on whether
        /// a watermark was found. Missing model assets are handled as in background removal.
        /// </summary>
        private async Task RemoveImageWatermarkAsync(
            ImageFileItem item,
            OperationInput input,
            ImageWatermarkRemovalOptions options,
            CancellationToken cancellationToken)
        {
            ActionDescription = _localizationService.Format("status.removingWatermarkImage", ("name", item.Name));
            var keepBusyForRetry = false;
            // A Progress<T> created here posts each report to the synchronization context captured
            // at construction, if there is one, so the text updates do not run inside the
            // service's own work.
            var reporter = new Progress<ImageWatermarkRemovalProgress>(value =>
            {
                // Unknown stage names fall back to the generic removing text.
                var operationKey = value.Stage switch
                {
                    "Loading" => "file.operation.watermarkRemovalLoading",
                    "Detecting" => "file.operation.watermarkRemovalDetecting",
                    "Inpainting" => "file.operation.watermarkRemovalRepairing",
                    "Writing" => "file.operation.watermarkRemovalWriting",
                    _ => "file.operation.removingWatermark"
                };
                // Tile counts are shown as "completed/total", for example "3/12". When the total
                // is 0, both the placeholder name and its value are left empty.
                var progress = value.TotalTileCount > 0
                    ? $"{value.CompletedTileCount}/{value.TotalTileCount}"
                    : string.Empty;
                SetFileText(
                    item,
                    "file.status.removingWatermark",
                    operationKey,
                    string.IsNullOrEmpty(progress) ? string.Empty : "progress",
                    progress);
            });

            try
            {
                var result = await _imageWatermarkRemovalService.RemoveAsync(
                    input.Path,
                    options,
                    cancellationToken,
                    reporter);
                ThrowIfCanceledAndDeleteOutput(result.OutputPath, cancellationToken);
                ApplyProcessedMetadata(
                    item,
                    result.OutputPath,
                    "png",
                    FormatDimensions(result.Width, result.Height),
                    new FileInfo(result.OutputPath).Length,
                    outputIsAnimated: false,
                    formatChangeIsExpected: true,
                    dimensionsChangeIsExpected: false);
                item.ProcessedOperation = "RemoveWatermark";
                item.ProcessedContentMapping = input.ContentMapping;
                item.KeptOriginalResult = false;
                DeleteReplacedResult(input, result.OutputPath);
                // A run that finds no watermark still counts as a success and stores its output,
                // but it is shown with the "no watermark detected" texts.
                var statusKey = result.WatermarkDetected ? "file.status.watermarkRemoved" : "file.status.noWatermarkDetected";
                var operationInfoKey = result.WatermarkDetected ? "file.operation.watermarkRemoved" : "file.operation.noWatermarkDetected";
                SetFileText(item, statusKey, operationInfoKey);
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
                RestoreProcessedResult(item, input.PreviousResult);
                SetFileText(item, "file.status.failed", "file.operation.watermarkRemovalFailed");
                item.IsReady = false;
                item.HasError = true;
            }
            finally
            {
                // On the missing-assets path the item keeps IsBusy set after this method exits.
                if (!keepBusyForRetry)
                {
                    item.IsBusy = false;
                }
            }
        }
}
