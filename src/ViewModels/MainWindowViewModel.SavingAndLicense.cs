/*
 * Saves processed images, manages thumbnails for the listed files, refreshes state derived from
 * the file list, and turns license state into text, checks and dialog models. Batch overwrite and
 * save-all first pass through EnsureEntitlementAsync. They then set IsRunAction, Progress and
 * ActionDescription, and restore them in finally blocks. When a file is overwritten, the item
 * takes on its processed metadata and its thumbnail is rebuilt. Thumbnail work is tracked in
 * _thumbnailCancellations, keyed by item Id, so a newer generation can cancel or replace an older
 * one. When the license changes, every license-derived property is raised again, and PDF targets
 * and image watermarks fall back to unlicensed choices.
 */
using CommunityToolkit.Mvvm.Input;
using PicSmaller.Models;
using PicSmaller.Services;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The entitlement check, and any activation prompt it shows, runs before the IsRunAction and
    /// empty-list checks, so the prompt can appear even when nothing ends up being saved.
    /// </summary>
    public async Task BatchOverwriteSaveAsync()
    {
        if (!await EnsureEntitlementAsync(LicenseEntitlement.OverwriteOriginals))
        {
            return;
        }
        // Snapshots the items that have processed output and are not busy, so changes to Files
        // during the awaits below do not alter the loop.
        var filesToSave = Files
            .Where(static file => file.HasProcessedOutput && !file.IsBusy)
            .ToList();
        if (IsRunAction || filesToSave.Count == 0)
        {
            return;
        }
        // Maps each item to its target path, then collects every target shared by two or more
        // items. For example, photo.png and photo.jpg both converted to WebP in one folder both
        // map to photo.webp. Both items are then skipped, because neither may silently replace the
        // other. The same comparer is used for grouping and for the set, so lookups match how the
        // groups were formed.
        var overwriteTargets = filesToSave.ToDictionary(static file => file, GetOverwriteTargetPath);
        var duplicateTargets = overwriteTargets.Values
            .GroupBy(static path => path, OverwriteTargetComparer)
            .Where(group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToHashSet(OverwriteTargetComparer);
        IsRunAction = true;
        Progress = 0;
        ActionDescription = T("status.overwriteSaving");
        try
        {
            var completedCount = 0;
            var attemptedCount = 0;
            foreach (var file in filesToSave)
            {
                var targetPath = overwriteTargets[file];
                // The && short-circuits, so OverwriteOriginalFileAsync is never called for a
                // duplicated target. Such an item counts as attempted but not completed.
                var saved = !duplicateTargets.Contains(targetPath) &&
                    await OverwriteOriginalFileAsync(file, targetPath);
                if (saved)
                {
                    completedCount++;
                }
                attemptedCount++;
                ProcessedFileCount = completedCount;
                // Count is known to be above zero here. With three files, the second pass gives 2
                // * 100.0 / 3, about 66.7.
                Progress = attemptedCount * 100.0 / filesToSave.Count;
            }
            // Any skipped duplicate or failed overwrite makes completedCount fall short, which
            // selects the failure message.
            ActionDescription = completedCount == filesToSave.Count
                ? T("status.overwriteSaved")
                : T("status.overwriteSaveFailed");
        }
        finally
        {
            // Runs even if the loop throws, so the progress bar ends full and IsRunAction is
            // cleared before the exception reaches the caller.
            Progress = 100;
            IsRunAction = false;
        }
    }

    public async Task SaveAllAsAsync(string outputFolderPath)
    {
        if (!await EnsureEntitlementAsync(LicenseEntitlement.SaveAll))
        {
            return;
        }
        var filesToSave = Files
            .Where(static file => file.HasProcessedOutput && !file.IsBusy)
            .ToList();
        if (IsRunAction || filesToSave.Count == 0 ||
            string.IsNullOrWhiteSpace(outputFolderPath))
        {
            return;
        }
        IsRunAction = true;
        Progress = 0;
        ActionDescription = _localizationService.Format(
            "status.saveAllAsPending",
            ("path", outputFolderPath));
        try
        {
            // Creates missing folders and does nothing when the folder already exists. If this
            // throws, the catch below reports failure.
            Directory.CreateDirectory(outputFolderPath);
            // All names are assigned before any copy, so items with clashing names within the
            // batch get numbered suffixes.
            var outputPaths = CreateSaveAllOutputPaths(outputFolderPath, filesToSave);
            // Per-file errors are swallowed inside SaveProcessedFilesAsync, so a count below the
            // total is the only sign of a partial failure.
            var completedCount = await SaveProcessedFilesAsync(
                filesToSave,
                file => outputPaths[file]);
            ActionDescription = completedCount == filesToSave.Count
                ? T("status.saveAsComplete")
                : T("status.saveAsFailed");
        }
        catch
        {
            ActionDescription = T("status.saveAsFailed");
        }
        finally
        {
            Progress = 100;
            IsRunAction = false;
            // Raised after IsRunAction is cleared, so state that depends on processing is
            // re-evaluated once the batch has ended.
            OnProcessingStateChanged();
        }
    }

    /// <summary>
    /// Uses the same item filter and naming routine as SaveAllAsAsync, so it checks exactly the
    /// paths a save-all would write. An empty or whitespace folder returns false without building
    /// any paths.
    /// </summary>
    public bool HasSaveAllAsConflicts(string outputFolderPath)
    {
        var filesToSave = Files
            .Where(static file => file.HasProcessedOutput && !file.IsBusy)
            .ToList();
        return !string.IsNullOrWhiteSpace(outputFolderPath) &&
            CreateSaveAllOutputPaths(outputFolderPath, filesToSave)
                .Values
                .Any(File.Exists);
    }

    /// <summary>
    /// Copies the processed file to the chosen path, replacing any file already there. The copy
    /// runs on the thread pool, and any exception, such as a missing source or denied access,
    /// becomes the failure message.
    /// </summary>
    public async Task SaveFileAsAsync(ImageFileItem item, string targetPath)
    {
        if (item.IsBusy || !item.HasProcessedOutput ||
            string.IsNullOrWhiteSpace(targetPath))
        {
            return;
        }
        try
        {
            await Task.Run(() => File.Copy(
                item.ProcessedLocalPath,
                targetPath,
                true));
            ActionDescription = T("status.saveAsComplete");
        }
        catch
        {
            ActionDescription = T("status.saveAsFailed");
        }
    }

    /// <summary>
    /// Copies each item's processed file to the path from targetPathFactory and returns how many
    /// copies succeeded. An item whose processed file is missing hits continue, but the finally
    /// block still runs, so the item is counted as attempted and progress still advances.
    /// </summary>
    private async Task<int> SaveProcessedFilesAsync(
        IReadOnlyList<ImageFileItem> filesToSave,
        Func<ImageFileItem, string> targetPathFactory)
    {
        var completedCount = 0;
        var attemptedCount = 0;
        foreach (var file in filesToSave)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(file.ProcessedLocalPath) ||
                    !File.Exists(file.ProcessedLocalPath))
                {
                    continue;
                }
                // The factory call is inside the try, so a lookup failure counts as a failed item
                // instead of ending the batch.
                var targetPath = targetPathFactory(file);
                await Task.Run(() =>
                {
                    // GetDirectoryName can give null or an empty string for a root or bare file
                    // name. The guard skips CreateDirectory in those cases.
                    var directoryPath = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    // An existing file at the target is replaced. HasSaveAllAsConflicts reports
                    // beforehand whether that would happen.
                    File.Copy(file.ProcessedLocalPath, targetPath, true);
                });
                completedCount++;
            }
            catch
            {
            }
            finally
            {
                attemptedCount++;
                ProcessedFileCount = completedCount;
                Progress = attemptedCount * 100.0 / filesToSave.Count;
            }
        }
        return completedCount;
    }

    /// <summary>
    /// Builds each name from the item's Name without its extension, plus the processed file's
    /// extension, and keeps names unique within the batch only, not against files on disk. The set
    /// ignores case, so "A.webp" and "a.webp" clash. Three items named cat.png saved as WebP trace
    /// to cat.webp, then "cat (1).webp", then for the third "cat (1).webp" fails and the index
    /// moves to 2, giving "cat (2).webp".
    /// </summary>
    private static Dictionary<ImageFileItem, string> CreateSaveAllOutputPaths(
        string outputFolderPath,
        IReadOnlyList<ImageFileItem> filesToSave)
    {
        var outputPaths = new Dictionary<ImageFileItem, string>();
        var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in filesToSave)
        {
            var extension = Path.GetExtension(file.ProcessedLocalPath);
            var baseName = Path.GetFileNameWithoutExtension(file.Name);
            var fileName = baseName + extension;
            var duplicateIndex = 1;
            while (!usedFileNames.Add(fileName))
            {
                fileName = $"{baseName} ({duplicateIndex}){extension}";
                duplicateIndex++;
            }
            outputPaths[file] = Path.Combine(outputFolderPath, fileName);
        }
        return outputPaths;
    }

    [RelayCommand]
    private void RemoveFile(ImageFileItem item)
    {
        // Busy items cannot be removed while work on them is still running.
        if (item.IsBusy)
        {
            return;
        }
        // Cancels and deletes the thumbnail before removal, then unsubscribes, so the detached
        // item no longer triggers summary updates through OnFileItemPropertyChanged.
        CancelAndDeleteThumbnail(item);
        item.PropertyChanged -= OnFileItemPropertyChanged;
        Files.Remove(item);
        RecalculateProcessedFileCount();
        ActionDescription = T("status.fileRemoved");
        OnProcessingStateChanged();
    }

    /// <summary>
    /// Cancels any earlier generation for this item before registering a new source under its Id.
    /// The task is not awaited; GenerateThumbnailAsync catches its own exceptions.
    /// </summary>
    private void StartThumbnailGeneration(ImageFileItem item)
    {
        CancelAndDeleteThumbnail(item);
        var cancellation = new CancellationTokenSource();
        _thumbnailCancellations[item.Id] = cancellation;
        _ = GenerateThumbnailAsync(item, cancellation);
    }

    /// <summary>
    /// The thumbnail file belongs to this method until it is handed to the item, and thumbnailPath
    /// is cleared at that point. The finally block therefore deletes only a file that was never
    /// handed over, for example when cancelled after generation, when the item was removed, or on
    /// error. ThrowIfCancellationRequested catches a cancel that arrives just after the service
    /// returns.
    /// </summary>
    private async Task GenerateThumbnailAsync(
        ImageFileItem item,
        CancellationTokenSource cancellation)
    {
        string? thumbnailPath = null;
        try
        {
            thumbnailPath = await _imageThumbnailService.GenerateAsync(
                item.LocalPath,
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (Files.Contains(item))
            {
                item.ThumbnailPath = thumbnailPath;
                thumbnailPath = null;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            ImageThumbnailService.Delete(thumbnailPath);
            // Removes the entry only if it still holds this source. A later
            // StartThumbnailGeneration may already have stored a newer source under the same Id,
            // and that one must stay.
            if (_thumbnailCancellations.TryGetValue(item.Id, out var current) &&
                ReferenceEquals(current, cancellation))
            {
                _thumbnailCancellations.Remove(item.Id);
            }
            // The source was created for this single run, so it is disposed here whatever the
            // outcome.
            cancellation.Dispose();
        }
    }

    private void CancelAndDeleteThumbnail(ImageFileItem item)
    {
        // Removing the source first stops GenerateThumbnailAsync from later matching it in its
        // finally block. The item's path is cleared before the file is deleted, so the item no
        // longer points at the file being removed.
        if (_thumbnailCancellations.Remove(item.Id, out var cancellation))
        {
            cancellation.Cancel();
        }
        var staleThumbnailPath = item.ThumbnailPath;
        item.ThumbnailPath = null;
        ImageThumbnailService.Delete(staleThumbnailPath);
    }

    /// <summary>
    /// Cancels and deletes the thumbnail of every listed item. RestartThumbnailGeneration below
    /// starts them again.
    /// </summary>
    private void ResetThumbnailsForTemporaryWorkspaceChange()
    {
        foreach (var item in Files)
        {
            CancelAndDeleteThumbnail(item);
        }
    }

    private void RestartThumbnailGeneration()
    {
        foreach (var item in Files)
        {
            StartThumbnailGeneration(item);
        }
    }

    /// <summary>
    /// Public entry for releasing all thumbnails; it reuses the reset routine.
    /// </summary>
    public void CleanupThumbnails()
    {
        ResetThumbnailsForTemporaryWorkspaceChange();
    }

    [RelayCommand]
    private void LocateFile(ImageFileItem item)
    {
        // Checks the file still exists before launching a platform file browser.
        if (!File.Exists(item.LocalPath))
        {
            ActionDescription = T("status.localFileNotFound");
            return;
        }
        if (OperatingSystem.IsWindows())
        {
            // Explorer's /select switch takes the quoted path in a single argument string.
            Process.Start(new ProcessStartInfo(
                "explorer.exe",
                "/select,\"" + item.LocalPath + "\"")
            { UseShellExecute = true });
            return;
        }
        if (OperatingSystem.IsMacOS())
        {
            // ArgumentList passes "-R" and the path as separate arguments, so the path needs no
            // quoting. On platforms other than Windows and macOS nothing is launched.
            Process.Start(new ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false,
                ArgumentList = { "-R", item.LocalPath }
            });
        }
    }

    public async Task OverwriteSaveAsync(ImageFileItem item)
    {
        // The entitlement check runs before the busy and output checks, so a prompt can appear for
        // an item that will then be skipped.
        if (!await EnsureEntitlementAsync(LicenseEntitlement.OverwriteOriginals))
        {
            return;
        }
        if (item.IsBusy || !item.HasProcessedOutput)
        {
            return;
        }
        var saved = await OverwriteOriginalFileAsync(item, GetOverwriteTargetPath(item));
        ActionDescription = saved
            ? T("status.overwriteSaved")
            : T("status.overwriteSaveFailed");
    }

    /// <summary>
    /// Combines the original folder, the original base name and the processed file's extension.
    /// C:\pics\a.png processed to WebP gives C:\pics\a.webp, and with an unchanged format the
    /// target equals the original path. A null directory becomes empty, which leaves just the file
    /// name.
    /// </summary>
    private static string GetOverwriteTargetPath(ImageFileItem item) =>
        Path.Combine(
            Path.GetDirectoryName(item.LocalPath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(item.LocalPath) +
                Path.GetExtension(item.ProcessedLocalPath));

    private async Task<bool> OverwriteOriginalFileAsync(
        ImageFileItem item,
        string targetPath)
    {
        var processedPath = item.ProcessedLocalPath;
        if (string.IsNullOrWhiteSpace(processedPath) || !File.Exists(processedPath))
        {
            return false;
        }
        var originalPath = item.LocalPath;
        // Compares with PathComparison, the comparer used for all path equality here. Any other
        // file already at the target is left untouched and the overwrite is refused.
        var replacingOriginal = string.Equals(originalPath, targetPath, PathComparison);
        if (!replacingOriginal && File.Exists(targetPath))
        {
            return false;
        }
        // A unique GUID suffix means the staging copy never collides with an existing file. The
        // copy is made without overwrite, then moved over the target, so the target is only ever
        // replaced by a complete copy.
        var stagingPath = targetPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await Task.Run(() =>
            {
                File.Copy(processedPath, stagingPath, false);
                File.Move(stagingPath, targetPath, true);
                // When the extension changed, the original now sits beside the new file and is
                // deleted.
                if (!replacingOriginal)
                {
                    File.Delete(originalPath);
                }
            });
            // The old thumbnail is dropped before LocalPath changes, and regeneration starts only
            // after the item describes the new file. The new thumbnail is therefore built from the
            // replaced content.
            CancelAndDeleteThumbnail(item);
            item.Name = Path.GetFileName(targetPath);
            item.LocalPath = targetPath;
            item.Format = item.ProcessedFormat;
            item.Dimensions = item.ProcessedDimensions;
            item.IsAnimated = item.ProcessedIsAnimated;
            // The processed values become the item's original values, and the processed metadata
            // is then cleared. The item returns to the queue as a fresh source.
            item.OriginalBytes = item.ProcessedBytes;
            item.OriginalSize = item.ProcessedSize;
            ClearProcessedMetadata(item);
            item.IsReady = true;
            item.HasError = false;
            SetFileText(item, "file.status.queued", "file.operation.waiting");
            StartThumbnailGeneration(item);
            return true;
        }
        catch
        {
            // Tries to remove the staging file on failure and ignores errors from that cleanup, so
            // the method still returns false.
            try
            {
                File.Delete(stagingPath);
            }
            catch
            {
            }
            return false;
        }
    }

    private void OnFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Collection changes made while items are being added in bulk are not refreshed here.
        if (_isAddingFileItems)
        {
            return;
        }
        RefreshFilesState();
    }

    /// <summary>
    /// Raises change notifications for every property and warning derived from the Files
    /// collection.
    /// </summary>
    private void RefreshFilesState()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(OptionsPanelWidth));
        OnPropertyChanged(nameof(HasVisibleOptionsPanel));
        OnPropertyChanged(nameof(FileCountText));
        OnPropertyChanged(nameof(ResizeOutputSizeText));
        OnPropertyChanged(nameof(CropOutputSizeText));
        OnCompressionOptionVisibilityChanged();
        OnConvertFormatWarningChanged();
        OnBackgroundRemovalWarningChanged();
        OnUpscalingWarningChanged();
        OnWatermarkRemovalWarningChanged();
        OnPixelArtWarningChanged();
        OnStatusSummaryChanged();
        OnProcessingStateChanged();
    }

    private void OnFileItemPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        // Item changes made during a batch update are ignored here.
        if (_isBatchUpdatingFiles)
        {
            return;
        }
        // Only these item properties feed aggregate state. Compression option visibility depends
        // on Format alone, so it is refreshed only for that property.
        if (e.PropertyName is nameof(ImageFileItem.IsBusy) or
            nameof(ImageFileItem.Format) or
            nameof(ImageFileItem.IsReady) or
            nameof(ImageFileItem.HasError) or
            nameof(ImageFileItem.OriginalBytes) or
            nameof(ImageFileItem.ProcessedBytes) or
            nameof(ImageFileItem.ProcessedLocalPath) or
            nameof(ImageFileItem.IsAnimated))
        {
            if (e.PropertyName == nameof(ImageFileItem.Format))
            {
                OnCompressionOptionVisibilityChanged();
            }
            OnStatusSummaryChanged();
            OnProcessingStateChanged();
            OnPropertyChanged(nameof(ResizeOutputSizeText));
            OnPropertyChanged(nameof(CropOutputSizeText));
            OnConvertFormatWarningChanged();
            OnBackgroundRemovalWarningChanged();
            OnUpscalingWarningChanged();
            OnWatermarkRemovalWarningChanged();
            OnPixelArtWarningChanged();
        }
    }

    /// <summary>
    /// Set from outside and readable only inside this class. The prompt returns whether to check
    /// the entitlement again. When it is null, EnsureEntitlementAsync denies the entitlement
    /// without prompting.
    /// </summary>
    public Func<LicenseEntitlement, Task<bool>>? ShowActivationPromptAsync
    {
        private get; set;
    }

    public LicenseState LicenseState => _licenseService.CurrentState;
    public bool HasFullLicenseAccess => LicenseState.HasFullAccess;
    public bool NeedsLicenseActivation => !LicenseState.HasFullAccess;
    /// <summary>
    /// True only when full access is missing and the active function's entitlement is also not
    /// allowed.
    /// </summary>
    public bool ActiveFunctionNeedsLicenseActivation => NeedsLicenseActivation &&
        !AllowsEntitlement(LicensePolicy.GetOperationEntitlement(ActiveFunction));
    public bool PdfCompressionNeedsLicenseActivation => NeedsLicenseActivation;
    public bool CanAddPdfForCompression =>
        IsCompressActive && AllowsEntitlement(LicenseEntitlement.PdfCompression);
    public bool PdfConversionNeedsLicenseActivation => NeedsLicenseActivation;
    public bool ImageWatermarkNeedsLicenseActivation => NeedsLicenseActivation;
    public bool IsOnlineActivationConfigured =>
        _licenseService.IsOnlineActivationConfigured;
    /// <summary>
    /// Requires online activation to be configured, plus either a pending recovery or a revoked
    /// license.
    /// </summary>
    public bool CanAttemptLicenseRecovery =>
        IsOnlineActivationConfigured &&
        (_licenseService.HasPendingRecovery ||
            LicenseState.Status == LicenseStatus.Revoked);
    public string LicenseStatusText
    {
        get
        {
            // The trial countdown rounds the remaining time up and clamps it at zero. For example,
            // 2.1 days left shows 3, and -0.5 days gives a ceiling of 0, which stays 0. ExpiresAt
            // uses the null-forgiving operator, so a TrialActive state is expected to carry an
            // expiry.
            return LicenseState.Status switch
            {
                LicenseStatus.TrialActive =>
                    _localizationService.Format(
                        "license.status.activeTrial",
                        ("days", Math.Max(0, (int)Math.Ceiling((LicenseState.ExpiresAt!.Value - DateTimeOffset.UtcNow).TotalDays)))),
                LicenseStatus.Licensed => T("license.status.licensed"),
                LicenseStatus.Grace => T("license.status.grace"),
                _ => T("license.status.trialAction")
            };
        }
    }

    public string LicenseStatusToolTipText
    {
        get
        {
            return LicenseState.Status switch
            {
                LicenseStatus.TrialActive => T("license.status.activeTrialTooltip"),
                LicenseStatus.Licensed => T("license.status.licensedTooltip"),
                LicenseStatus.Grace => T("license.status.graceTooltip"),
                _ => T("license.status.trialTooltip")
            };
        }
    }

    /// <summary>
    /// Matches the tooltip text except in the fallback case, which has its own automation string.
    /// </summary>
    public string LicenseStatusAutomationName =>
        LicenseState.Status switch
        {
            LicenseStatus.TrialActive => T("license.status.activeTrialTooltip"),
            LicenseStatus.Licensed => T("license.status.licensedTooltip"),
            LicenseStatus.Grace => T("license.status.graceTooltip"),
            _ => T("license.status.trialAutomation")
        };

    public string LicenseRestrictedTitleText => T("license.restricted.title");

    public ActivationDialogViewModel CreateActivationDialogViewModel(
        LicenseEntitlement? entitlement)
    {
        // ActivationDialogText takes these arguments by position, so their order must match its
        // constructor. A requested entitlement replaces the generic message with one naming the
        // restricted feature.
        return new ActivationDialogViewModel(
            new ActivationDialogText(
                T("dialog.activation.title"),
                entitlement is { } requestedEntitlement
                    ? GetLicenseRestrictedMessage(requestedEntitlement)
                    : T("dialog.activation.message"),
                T("dialog.activation.comparison.currentPlan"),
                T("dialog.activation.comparison.trial.title"),
                T("dialog.activation.comparison.trial.coreFeatures"),
                T("dialog.activation.comparison.trial.aiFeatures"),
                T("dialog.activation.comparison.trial.batchLimit"),
                T("dialog.activation.comparison.trial.saveLimit"),
                T("dialog.activation.comparison.trial.processingMode"),
                T("dialog.activation.comparison.trial.offlineAccess"),
                T("dialog.activation.comparison.activated.title"),
                T("dialog.activation.comparison.activated.allFeatures"),
                T("dialog.activation.comparison.activated.aiFeatures"),
                T("dialog.activation.comparison.activated.batchAccess"),
                T("dialog.activation.comparison.activated.saveAccess"),
                T("dialog.activation.comparison.activated.processingMode"),
                T("dialog.activation.comparison.activated.offlineAccess"),
                T("dialog.activation.codeLabel"),
                T("dialog.activation.codePlaceholder"),
                T("dialog.activation.activate"),
                T("dialog.activation.activating"),
                T("dialog.activation.success"),
                T("dialog.activation.complete"),
                T("dialog.activation.error.required"),
                T("dialog.activation.error.configurationUnavailable"),
                T("dialog.activation.error.unavailable"),
                T("dialog.activation.error.deadline"),
                T("dialog.activation.error.expired"),
                T("dialog.activation.error.deviceLimit"),
                T("dialog.activation.error.deviceBlocked"),
                T("dialog.activation.error.network"),
                CancelText,
                CloseWindowText),
            IsOnlineActivationConfigured);
    }

    public string GetLicenseRestrictedMessage(LicenseEntitlement entitlement)
    {
        // Maps each entitlement to the label of its feature. Unlisted values fall back to the
        // active function's title.
        var feature = entitlement switch
        {
            LicenseEntitlement.RemoveWatermark => MenuRemoveWatermarkText,
            LicenseEntitlement.RemoveBackground => MenuRemoveBackgroundText,
            LicenseEntitlement.Upscale => MenuUpscaleText,
            LicenseEntitlement.ContinuousProcessing => ContinuousProcessingText,
            LicenseEntitlement.SaveAll => SaveAllAsText,
            LicenseEntitlement.OverwriteOriginals => OverwriteSaveText,
            LicenseEntitlement.FileLimit => T("license.trial.fileLimit"),
            LicenseEntitlement.PdfCompression => T("license.feature.pdfCompression"),
            LicenseEntitlement.PdfConversion => "PDF",
            LicenseEntitlement.ImageWatermark => WatermarkTypeImageText,
            _ => ActiveFunctionTitle
        };
        // The file-limit text is returned as it is. Every other feature is placed into the
        // restricted-message template as "feature".
        return entitlement == LicenseEntitlement.FileLimit
            ? feature
            : _localizationService.Format("license.restricted.message", ("feature", feature));
    }

    public bool AllowsEntitlement(LicenseEntitlement entitlement)
    {
        return _licenseService.Allows(entitlement);
    }

    public Task ActivateLicenseAsync(
        string licenseCode,
        CancellationToken cancellationToken)
    {
        return _licenseService.ActivateAsync(licenseCode, cancellationToken);
    }

    public Task<LicenseStatusResponse> GetLicenseStatusAsync(
        CancellationToken cancellationToken)
    {
        return _licenseService.GetStatusAsync(cancellationToken);
    }

    public Task<bool> TryRestorePendingLicenseAsync(
        CancellationToken cancellationToken)
    {
        return _licenseService.TryRestorePendingAsync(cancellationToken);
    }

    public Task SynchronizeLicenseAsync(CancellationToken cancellationToken)
    {
        return _licenseService.SynchronizeAsync(cancellationToken);
    }

    public MembershipDialogViewModel CreateMembershipDialogViewModel(LicenseStatusResponse response)
    {
        // Kind is compared ordinally against "trial", so any other value, including one that
        // differs only in case, is treated as a membership.
        var isTrial = string.Equals(response.Kind, "trial", StringComparison.Ordinal);
        // Days remaining are measured against the server's time rather than the local clock,
        // rounded up and clamped at zero. A missing expiry means a lifetime membership.
        var remaining = response.ExpiresAt is { } expiresAt
            ? _localizationService.Format(
                "dialog.membership.remainingDays",
                ("days", Math.Max(0, (int)Math.Ceiling((expiresAt - response.ServerTime).TotalDays))))
            : T("dialog.membership.lifetime");
        var title = T(isTrial ? "dialog.trial.title" : "dialog.membership.title");
        var activatedAtLabel = T(isTrial ? "dialog.trial.startedAt" : "dialog.membership.activatedAt");
        var activatedAtValue = response.ActivatedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        var expiresAtLabel = T(isTrial ? "dialog.trial.expiresAt" : "dialog.membership.expiresAt");
        var expiresAtValue = response.ExpiresAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? T("dialog.membership.lifetime");
        var remainingLabel = T("dialog.membership.remaining");
        var trialIdLabel = isTrial ? T("dialog.trial.id") : string.Empty;
        var trialIdValue = isTrial ? response.TrialId ?? string.Empty : string.Empty;
        // The current device shows this build's version instead of the one the server reports.
        // Each status string is appended to a localization key prefix, so every status value needs
        // a matching key.
        var devices = response.Devices.Select(device => new MembershipDeviceViewModel(
                device.DisplayName,
                device.Platform + " · " + (device.Current
                    ? ApplicationBuildInfo.Current.Version
                    : device.AppVersion),
                T("dialog.membership.deviceStatus." + device.Status),
                device.Current)).ToArray();
        return new MembershipDialogViewModel(
            title,
            activatedAtLabel,
            activatedAtValue,
            expiresAtLabel,
            expiresAtValue,
            remainingLabel,
            remaining,
            trialIdLabel,
            trialIdValue,
            T("dialog.trial.copyId"),
            T("dialog.trial.idCopied"),
            T(isTrial ? "dialog.trial.device" : "dialog.membership.devices"),
            T("dialog.membership.currentDevice"),
            CloseWindowText,
            devices);
    }

    public MembershipDialogViewModel CreateMembershipErrorViewModel()
    {
        // An error model with every detail field empty, no devices and a load-error message as the
        // final argument.
        return new MembershipDialogViewModel(
            T("dialog.membership.title"),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            CloseWindowText,
            [],
            T("dialog.membership.loadError"));
    }

    public MembershipDialogViewModel CreateMembershipLoadingViewModel()
    {
        var isTrial = LicenseState.IsActiveTrial;
        return new MembershipDialogViewModel(
            T(isTrial ? "dialog.trial.title" : "dialog.membership.title"),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            T("dialog.trial.copyId"),
            T("dialog.trial.idCopied"),
            string.Empty,
            string.Empty,
            CloseWindowText,
            [],
            IsLoading: true);
    }

    public async Task<bool> EnsureEntitlementAsync(LicenseEntitlement entitlement)
    {
        // An allowed entitlement returns at once, without a prompt or a status change.
        if (AllowsEntitlement(entitlement))
        {
            return true;
        }
        ActionDescription = T("license.restricted.status");
        // The prompt's result alone does not grant access. The entitlement is checked again after
        // the prompt, and the chain short-circuits when no prompt is set or it returns false.
        return ShowActivationPromptAsync is not null &&
            await ShowActivationPromptAsync(entitlement) &&
            AllowsEntitlement(entitlement);
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        // Raises every license-derived property again so bound views refresh together.
        OnPropertyChanged(nameof(LicenseState));
        OnPropertyChanged(nameof(HasFullLicenseAccess));
        OnPropertyChanged(nameof(NeedsLicenseActivation));
        OnPropertyChanged(nameof(ActiveFunctionNeedsLicenseActivation));
        OnPropertyChanged(nameof(PdfCompressionNeedsLicenseActivation));
        OnPropertyChanged(nameof(CanAddPdfForCompression));
        OnPropertyChanged(nameof(PdfCompressionHintText));
        OnPropertyChanged(nameof(UploadHintText));
        OnPropertyChanged(nameof(PdfConversionNeedsLicenseActivation));
        OnPropertyChanged(nameof(ImageWatermarkNeedsLicenseActivation));
        OnPropertyChanged(nameof(IsOnlineActivationConfigured));
        OnPropertyChanged(nameof(CanAttemptLicenseRecovery));
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(LicenseStatusToolTipText));
        OnPropertyChanged(nameof(LicenseStatusAutomationName));
        OnPropertyChanged(nameof(LicenseRestrictedTitleText));
        OnPropertyChanged(nameof(ContinuousProcessingEnabled));
        OnConvertFormatBrushesChanged();
        // PDF conversion and image watermarks need activation. Losing full access therefore resets
        // these choices to JPEG and text watermarks.
        if (NeedsLicenseActivation && TargetFormat == "PDF")
        {
            TargetFormat = "JPEG";
        }
        if (NeedsLicenseActivation && WatermarkType == "Image")
        {
            WatermarkType = "Text";
        }
    }
}
