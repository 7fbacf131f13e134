/*
 * Keeps the main window's derived state in step and runs batch operations on the loaded files.
 * Groups of notification helpers raise change events for computed visibility flags, warnings,
 * validation results, processing state and status totals, so the bound view re-reads them. Relay
 * commands store option choices, and some of them first check a licence entitlement. A run goes
 * from ExecuteOperationAsync through ExecuteFilesAsync, which creates the cancellation source in
 * _operationCancellation, and then ExecuteCurrentOperationForFilesAsync, which sends files to one
 * per-operation method and on to RunBoundedBatchAsync. A non-null _operationCancellation marks a
 * run as active and blocks a second one, and CancelOperation signals that same source.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using PicSmaller.Models;
using PicSmaller.Services;
using Microsoft.ML.OnnxRuntime;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Computed flags do not raise their own change events, so every convert-panel visibility flag
    /// is announced here together. A new format option whose visibility is computed must be added
    /// to this list, or its panel will not refresh.
    /// </summary>
    private void OnConvertOptionVisibilityChanged()
    {
        OnPropertyChanged(nameof(HasConvertJpegOptions));
        OnPropertyChanged(nameof(HasConvertPngOptions));
        OnPropertyChanged(nameof(HasConvertGifOptions));
        OnPropertyChanged(nameof(HasConvertWebpOptions));
        OnPropertyChanged(nameof(HasConvertWebpQualityOption));
        OnPropertyChanged(nameof(HasConvertAvifOptions));
        OnPropertyChanged(nameof(HasConvertAvifQualityOption));
        OnPropertyChanged(nameof(HasConvertHeifOptions));
        OnPropertyChanged(nameof(HasConvertTiffOptions));
        OnPropertyChanged(nameof(HasConvertTiffQualityOption));
        OnPropertyChanged(nameof(HasConvertJpeg2000Options));
        OnPropertyChanged(nameof(HasConvertJxlOptions));
        OnPropertyChanged(nameof(IsConvertBackgroundColorVisible));
        OnPropertyChanged(nameof(HasConvertReencodeSameFormatOption));
    }

    /// <summary>
    /// Each warning helper raises the flag and its text as a pair, so the view never shows a
    /// warning visibility that disagrees with the message shown.
    /// </summary>
    private void OnConvertFormatWarningChanged()
    {
        OnPropertyChanged(nameof(HasConvertFormatWarning));
        OnPropertyChanged(nameof(ConvertFormatWarningText));
    }

    private void OnBackgroundRemovalWarningChanged()
    {
        OnPropertyChanged(nameof(HasBackgroundRemovalAnimationWarning));
        OnPropertyChanged(nameof(BackgroundRemovalAnimationWarningText));
    }

    private void OnWatermarkRemovalWarningChanged()
    {
        OnPropertyChanged(nameof(HasWatermarkRemovalAnimationWarning));
        OnPropertyChanged(nameof(WatermarkRemovalAnimationWarningText));
    }

    private void OnUpscalingWarningChanged()
    {
        OnPropertyChanged(nameof(HasUpscalingAnimationWarning));
        OnPropertyChanged(nameof(UpscalingAnimationWarningText));
    }

    /// <summary>
    /// Pixel art also refreshes its output size text here, so a change to the animation state
    /// reaches the size preview at the same time.
    /// </summary>
    private void OnPixelArtWarningChanged() { OnPropertyChanged(nameof(HasPixelArtAnimationWarning)); OnPropertyChanged(nameof(PixelArtAnimationWarningText)); OnPropertyChanged(nameof(PixelArtOutputSizeText)); }

    /// <summary>
    /// Besides the compression panels, this also announces the resize and crop quality flags and
    /// the same-format re-encode flag for conversion. That re-encode flag is raised from both this
    /// list and the convert list.
    /// </summary>
    private void OnCompressionOptionVisibilityChanged()
    {
        OnPropertyChanged(nameof(HasJpegCompressionOptions));
        OnPropertyChanged(nameof(HasPngCompressionOptions));
        OnPropertyChanged(nameof(HasPngLossyOptions));
        OnPropertyChanged(nameof(HasGifCompressionOptions));
        OnPropertyChanged(nameof(HasGifLossyOptions));
        OnPropertyChanged(nameof(HasWebpCompressionOptions));
        OnPropertyChanged(nameof(HasWebpLossyCompressionOptions));
        OnPropertyChanged(nameof(HasAvifCompressionOptions));
        OnPropertyChanged(nameof(HasAvifLossyCompressionOptions));
        OnPropertyChanged(nameof(HasHeifCompressionOptions));
        OnPropertyChanged(nameof(HasJxlCompressionOptions));
        OnPropertyChanged(nameof(HasTiffCompressionOptions));
        OnPropertyChanged(nameof(HasTiffJpegQualityOption));
        OnPropertyChanged(nameof(HasPdfCompressionOptions));
        OnPropertyChanged(nameof(HasCompressionTargetSizeSupport));
        OnPropertyChanged(nameof(HasResizeQualityOption));
        OnPropertyChanged(nameof(HasCropQualityOption));
        OnPropertyChanged(nameof(HasConvertReencodeSameFormatOption));
    }

    /// <summary>
    /// True only when at least one file without an error has its current input format in formats;
    /// an empty Files list gives false. Example: files "JPG" and an errored "png" with formats
    /// ("jpg") normalise to "jpg" and "png", so only the first counts and the result is true. The
    /// formats arguments are not normalised, so one with a leading dot never matches.
    /// </summary>
    private bool HasApplicableImageFormat(params string[] formats)
    {
        return Files.Any(file => !file.HasError
                                 && formats.Contains(
                                     NormalizeImageFormat(GetCurrentInputFormat(file)),
                                     StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike HasApplicableImageFormat, this returns true when there are no files, which keeps the
    /// options visible before anything is loaded. It also counts files that have an error.
    /// </summary>
    private bool HasAnyImageFormat(params string[] formats)
    {
        return !HasFiles
               || Files.Any(file => formats.Contains(
                   NormalizeImageFormat(GetCurrentInputFormat(file)),
                   StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When continuous processing is on, a file that already has output is judged by the processed
    /// result, so chained operations see the format they will actually read.
    /// </summary>
    private string GetCurrentInputFormat(ImageFileItem file)
    {
        return ContinuousProcessingEnabled && file.HasProcessedOutput
            ? file.ProcessedFormat
            : file.Format;
    }

    private bool GetCurrentInputIsAnimated(ImageFileItem file)
    {
        return ContinuousProcessingEnabled && file.HasProcessedOutput
            ? file.ProcessedIsAnimated
            : file.IsAnimated;
    }

    /// <summary>
    /// Example: " .PNG " is trimmed, loses its leading dot and is lowered to "png".
    /// </summary>
    private static string NormalizeImageFormat(string format)
    {
        return format.Trim().TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Folds spelling variants so comparisons treat them as one format. Example: ".JPG" becomes
    /// "jpg" and then "jpeg", and "tif" becomes "tiff"; any other value is returned only
    /// normalised.
    /// </summary>
    private static string NormalizeEquivalentFormat(string format)
    {
        return NormalizeImageFormat(format) switch
        {
            "jpg" or "jpeg" => "jpeg",
            "tif" or "tiff" => "tiff",
            var normalized => normalized
        };
    }

    /// <summary>
    /// Besides the property events, this asks both commands to re-query CanExecute; without that,
    /// the run and reset buttons keep their old enabled state after a run starts or ends.
    /// </summary>
    private void OnProcessingStateChanged()
    {
        OnPropertyChanged(nameof(HasProcessingFiles));
        OnPropertyChanged(nameof(CanInteractWithFiles));
        OnPropertyChanged(nameof(IsListReady));
        OnPropertyChanged(nameof(CanChangeOptions));
        OnPropertyChanged(nameof(CanExecuteBatchOperation));
        OnPropertyChanged(nameof(CanCancelOperation));
        OnPropertyChanged(nameof(CanSaveProcessedFiles));
        OnPropertyChanged(nameof(ProgressText));
        ExecuteOperationCommand.NotifyCanExecuteChanged();
        ResetOptionsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes every per-field validity flag before the aggregate flags and
    /// CanExecuteBatchOperation, then re-queries the execute command so the run button follows the
    /// new validity.
    /// </summary>
    private void OnOperationValidationChanged()
    {
        OnPropertyChanged(nameof(IsResizeWidthValid));
        OnPropertyChanged(nameof(IsResizeHeightValid));
        OnPropertyChanged(nameof(IsResizeShortValid));
        OnPropertyChanged(nameof(IsResizeLongValid));
        OnPropertyChanged(nameof(IsResizePercentValid));
        OnPropertyChanged(nameof(ResizeOutputSizeText));
        OnPropertyChanged(nameof(IsCropWidthValid));
        OnPropertyChanged(nameof(IsCropHeightValid));
        OnPropertyChanged(nameof(IsCropRatioWidthValid));
        OnPropertyChanged(nameof(IsCropRatioHeightValid));
        OnPropertyChanged(nameof(CropOutputSizeText));
        OnPropertyChanged(nameof(IsCompressionTargetSizeValid));
        OnPropertyChanged(nameof(HasValidResizeOptions));
        OnPropertyChanged(nameof(HasValidCropOptions));
        OnPropertyChanged(nameof(HasValidOperationOptions));
        OnPropertyChanged(nameof(CanExecuteBatchOperation));
        ExecuteOperationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Chains to the full operation refresh, so a watermark change also reaches
    /// HasValidOperationOptions and the execute command.
    /// </summary>
    private void OnWatermarkValidationChanged()
    {
        OnPropertyChanged(nameof(HasValidWatermarkOptions));
        OnOperationValidationChanged();
    }

    /// <summary>
    /// Non-numeric, empty or overflowing text fails TryParse and gives false; both bounds are
    /// inclusive.
    /// </summary>
    private static bool IsDimensionValid(string value)
    {
        return int.TryParse(value, out var dimension)
               && dimension >= MinimumDimension
               && dimension <= MaximumDimension;
    }

    private void OnStatusSummaryChanged()
    {
        OnPropertyChanged(nameof(ProcessingFileCount));
        OnPropertyChanged(nameof(ReadyFileCount));
        OnPropertyChanged(nameof(FailedFileCount));
        OnPropertyChanged(nameof(HasFailedFiles));
        OnPropertyChanged(nameof(PendingFileCount));
        OnPropertyChanged(nameof(TotalProcessedSummaryLabelText));
        OnPropertyChanged(nameof(TotalFileCountText));
        OnPropertyChanged(nameof(ReadySummaryText));
        OnPropertyChanged(nameof(FailedSummaryText));
        OnPropertyChanged(nameof(PendingSummaryText));
        OnPropertyChanged(nameof(TotalSizeComparisonLabelText));
        OnPropertyChanged(nameof(OriginalTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeBrush));
        OnPropertyChanged(nameof(HasTotalSizeChange));
        OnPropertyChanged(nameof(TotalSizeChangeLabelText));
        OnPropertyChanged(nameof(TotalSizeChangeValueText));
    }

    /// <summary>
    /// Counts only files that are ready and not busy, so a file still being worked on is left out
    /// even if it is ready.
    /// </summary>
    private void RecalculateProcessedFileCount()
    {
        ProcessedFileCount = Files.Count(file => file.IsReady && !file.IsBusy);
    }

    /// <summary>
    /// Switching is refused during processing. The entitlement and model checks run before anything
    /// changes, so a refusal leaves the current function and file list untouched.
    /// </summary>
    [RelayCommand]
    private async Task SetActiveFunction(string functionName)
    {
        if (HasProcessingFiles)
        {
            return;
        }

        if (!await EnsureEntitlementAsync(LicensePolicy.GetOperationEntitlement(functionName)))
        {
            return;
        }

        if (!await EnsureModelsReadyForFunctionAsync(functionName))
        {
            return;
        }

        // Leaving Compress drops every PDF from the list. The filter is copied with ToList so the
        // loop walks a snapshot, and removals do not disturb the enumeration of Files.
        if (functionName != "Compress")
        {
            foreach (var pdfFile in Files.Where(file => file.IsPdf).ToList())
            {
                RemoveFile(pdfFile);
            }
        }

        ActiveFunction = functionName;

        // Assigned after ActiveFunction so the title is read for the new function, not the old
        // one.
        ActionDescription = ActiveFunctionTitle;
    }

    [RelayCommand]
    private void SetCropPosition(string cropPosition)
    {
        CropPosition = cropPosition;
    }

    [RelayCommand]
    private void SetCropMode(string cropMode)
    {
        CropMode = cropMode;
    }

    [RelayCommand]
    private async Task SetWatermarkType(string type)
    {
        // Only the Image type needs an entitlement; if it is refused, WatermarkType keeps its
        // previous value.
        if (type == "Image"
            && !await EnsureEntitlementAsync(LicenseEntitlement.ImageWatermark))
        {
            return;
        }

        WatermarkType = type;
    }

    [RelayCommand]
    private void SetWatermarkLayout(string layout)
    {
        WatermarkLayout = layout;
    }

    [RelayCommand]
    private void SetWatermarkPosition(string position)
    {
        WatermarkPosition = position;
    }

    [RelayCommand]
    private void SetBackgroundRemovalMode(string mode)
    {
        BackgroundRemovalMode = mode;
    }

    [RelayCommand]
    private void SetBackgroundRemovalQualityMode(string qualityMode)
    {
        BackgroundRemovalQualityMode = qualityMode;
    }

    [RelayCommand]
    private void SetWatermarkRemovalQualityMode(string qualityMode)
    {
        WatermarkRemovalQualityMode = qualityMode;
    }

    [RelayCommand]
    private void SetWatermarkRemovalCleanupStrength(string cleanupStrength)
    {
        WatermarkRemovalCleanupStrength = cleanupStrength;
    }

    [RelayCommand]
    private void SetUpscalingScale(string scale)
    {
        // Only 2 or 4 are accepted: "4" gives 4, while "3" or unparsable text falls back to 2.
        UpscalingScale = int.TryParse(scale, out var value) && value is 2 or 4 ? value : 2;
    }

    [RelayCommand]
    private void SetUpscalingQualityMode(string qualityMode)
    {
        UpscalingQualityMode = qualityMode;
    }

    /// <summary>
    /// A count not listed in PixelArtColorCounts, or unparsable text, falls back to 16.
    /// </summary>
    [RelayCommand]
    private void SetPixelArtColorCount(string value) { PixelArtColorCount = int.TryParse(value, out var count) && PixelArtColorCounts.Contains(count) ? count : 16; }
    [RelayCommand]
    private void SetPixelArtDithering(string dithering) { PixelArtDithering = dithering; }
    [RelayCommand]
    private void SetPixelArtOutline(string outline) { PixelArtOutline = outline; }
    /// <summary>
    /// Only the exact text "2" selects width 2; any other value gives 1.
    /// </summary>
    [RelayCommand]
    private void SetPixelArtOutlineWidth(string value) { PixelArtOutlineWidth = value == "2" ? 2 : 1; }
    [RelayCommand]
    private void SetPixelArtOutputFormat(string format) { PixelArtOutputFormat = format; }
    [RelayCommand]
    private void SetCropRatioPreset(string preset)
    {
        // The preset is stored even for Custom, but Custom keeps the ratio fields the user typed.
        CropRatioPreset = preset;
        if (preset == "Custom")
        {
            return;
        }

        // A preset other than Custom must contain a colon: "16:9" sets width "16" and height "9",
        // while a value without one makes parts[1] throw.
        var parts = preset.Split(':');
        CropRatioWidth = parts[0];
        CropRatioHeight = parts[1];
    }

    [RelayCommand]
    private async Task SetTargetFormat(string targetFormat)
    {
        // Only PDF needs an entitlement; if it is refused, the previous target format stays
        // selected.
        if (targetFormat == "PDF"
            && !await EnsureEntitlementAsync(LicenseEntitlement.PdfConversion))
        {
            return;
        }

        TargetFormat = targetFormat;
    }

    [RelayCommand]
    private void SetResizeMethod(string resizeMethod)
    {
        ResizeMethod = resizeMethod;
    }

    [RelayCommand]
    private void SetTiffCompression(string tiffCompression)
    {
        TiffCompression = tiffCompression;
    }

    [RelayCommand]
    private void SetConvertTiffCompression(string tiffCompression)
    {
        ConvertTiffCompression = tiffCompression;
    }

    [RelayCommand]
    private void ResetOptions()
    {
        // Resets only the options of the active function. The status message is set even when no
        // branch matches.
        if (!CanChangeOptions)
        {
            return;
        }

        if (IsCompressActive)
        {
            ResetCompressionOptions();
        }
        else if (IsResizeActive)
        {
            ResetResizeOptions();
        }
        else if (IsCropActive)
        {
            ResetCropOptions();
        }
        else if (IsConvertActive)
        {
            ResetConvertOptions();
        }
        else if (IsWatermarkActive)
        {
            ResetWatermarkOptions();
        }
        else if (IsRemoveWatermarkActive)
        {
            ResetWatermarkRemovalOptions();
        }
        else if (IsRemoveBackgroundActive)
        {
            ResetBackgroundRemovalOptions();
        }
        else if (IsUpscaleActive)
        {
            ResetUpscalingOptions();
        }
        else if(IsPixelArtActive) 
        {
            ResetPixelArtOptions();
        }

        ActionDescription = T("status.optionsReset");
    }

    private void ResetConvertOptions()
    {
        // Restores every convert setting, including the target format, to the fixed defaults
        // shown.
        TargetFormat = "JPEG";
        ConvertJpegQuality = 85;
        ConvertPngCompressionLevel = 6;
        ConvertGifColors = 256;
        ConvertGifDither = true;
        ConvertWebpQuality = 80;
        ConvertWebpEffort = 4;
        ConvertWebpLossless = false;
        ConvertAvifQuality = 60;
        ConvertAvifEffort = 4;
        ConvertAvifLossless = false;
        ConvertHeifQuality = 45;
        ConvertTiffCompression = "deflate";
        ConvertTiffQuality = 85;
    }

    private void ResetWatermarkOptions()
    {
        WatermarkType = "Text";
        WatermarkText = T("app.title");
        // Uses the first system font, or "sans-serif" when the list is empty.
        WatermarkFontFamily = SystemFontFamilies.FirstOrDefault() ?? "sans-serif";
        WatermarkTextColor = OptionSelectedForegroundColor;
        WatermarkImagePath = null;
        WatermarkLayout = "Single";
        WatermarkPosition = "BottomRight";
        WatermarkOpacity = 35;
        WatermarkSizePercent = 10;
        WatermarkTileSpacing = 100;
    }

    private void ResetBackgroundRemovalOptions()
    {
        BackgroundRemovalMode = "Transparent";
        BackgroundRemovalQualityMode = "Standard";
        BackgroundRemovalColor = OptionSelectedForegroundColor;
    }

    private void ResetWatermarkRemovalOptions()
    {
        WatermarkRemovalQualityMode = "Standard";
        WatermarkRemovalCleanupStrength = "Balanced";
    }

    private void ResetUpscalingOptions()
    {
        UpscalingScale = 2;
        UpscalingQualityMode = "Standard";
    }

    private void ResetPixelArtOptions()
    {
        // The palette import is cleared before PaletteMode is set, and the swatches are rebuilt
        // last so they reflect the restored preset and mode.
        PixelArtPixelSize = 8;PixelArtColorCount=32;PixelArtUseCustomColor=false;PixelArtCustomColor="#008A70";PixelArtDetail=50;PixelArtDithering="None";PixelArtDitheringStrength=50;PixelArtOutline="None";PixelArtOutlineWidth=1;PixelArtOutputFormat="PNG";PixelArtOutputScale="Original";PixelArtSampling="Dominant";PixelArtOutlineScope="Both";PixelArtPalettePreset="Pico8";PixelArtAlphaThreshold=50;PixelArtCleanupIsolatedPixels=false;PixelArtProcessAllFrames=false;ResetPixelArtPaletteImport();PixelArtPaletteMode="Auto";RefreshPixelArtPaletteSwatches(); }

    [RelayCommand]
    private async Task ExecuteOperationAsync()
    {
        // A non-null _operationCancellation means a run is already active, so a second click is
        // ignored even if the command stayed enabled.
        if (!CanExecuteBatchOperation || _operationCancellation != null)
        {
            return;
        }

        if (!await EnsureEntitlementAsync(LicensePolicy.GetOperationEntitlement(ActiveFunction)))
        {
            return;
        }

        if (!await EnsureModelsReadyForFunctionAsync(ActiveFunction))
        {
            return;
        }

        // Only ready, error-free, idle files are sent; files already failed or still busy are
        // skipped.
        var filesToProcess = Files
            .Where(file => file.IsReady && !file.HasError && !file.IsBusy)
            .ToList();
        await ExecuteFilesAsync(filesToProcess);
    }

    private async Task ExecuteFilesAsync(IReadOnlyList<ImageFileItem> filesToProcess)
    {
        // Returns at once for an empty list or while another run owns _operationCancellation.
        if (filesToProcess.Count == 0 || _operationCancellation != null)
        {
            return;
        }

        // Files added while a licensed function is still chosen, for example one restored from
        // the saved settings after the licence lapsed, pass the same gate as the run button.
        if (!await EnsureEntitlementAsync(LicensePolicy.GetOperationEntitlement(ActiveFunction)))
        {
            RestoreCanceledFiles(filesToProcess);
            return;
        }

        // The PDF compression entitlement is asked for only when the batch actually holds a PDF.
        if (IsCompressActive && filesToProcess.Any(file => file.IsPdf)
            && !await EnsureEntitlementAsync(LicenseEntitlement.PdfCompression))
        {
            RestoreCanceledFiles(filesToProcess);
            return;
        }

        if (IsConvertActive && TargetFormat == "PDF"
            && !await EnsureEntitlementAsync(LicenseEntitlement.PdfConversion))
        {
            return;
        }

        if (IsWatermarkActive && WatermarkType == "Image"
            && !await EnsureEntitlementAsync(LicenseEntitlement.ImageWatermark))
        {
            return;
        }

        // A mutable copy, so a retry after missing model assets can narrow it to the files not yet
        // finished.
        var remainingFiles = filesToProcess.ToList();
        if (TryGetRequiredModelFeature(ActiveFunction, out var modelFeature, out _)
            && !await EnsureModelsReadyForFeatureAsync(modelFeature))
        {
            return;
        }

        // Each pass gets its own cancellation source. Success breaks out of the loop, and a
        // missing-assets error prompts for the models and retries once they are ready.
        while (true)
        {
            var operationCancellation = new CancellationTokenSource();
            _operationCancellation = operationCancellation;
            OnProcessingStateChanged();

            try
            {
                await ExecuteCurrentOperationForFilesAsync(
                    remainingFiles,
                    operationCancellation.Token);
                break;
            }
            catch (ModelAssetsMissingException exception)
                when (!operationCancellation.IsCancellationRequested)
            {
                if (!await EnsureModelsReadyForFeatureAsync(exception.Feature))
                {
                    break;
                }

                // Keeps only files still flagged busy, so items the failed pass had already
                // finished are not processed again.
                remainingFiles = remainingFiles.Where(file => file.IsBusy).ToList();
            }
            catch (OperationCanceledException)
            {
                // The canceled message is shown only if this pass's source is still the current
                // one.
                if (ReferenceEquals(_operationCancellation, operationCancellation))
                {
                    ActionDescription = T("status.processingCanceled");
                }

                break;
            }
            finally
            {
                // Cleanup runs only while this pass still owns _operationCancellation. Because
                // finally also runs after a retried pass, the state is cleared and the narrowed
                // list restored before the next loop creates a fresh source.
                operationCancellation.Dispose();
                if (ReferenceEquals(_operationCancellation, operationCancellation))
                {
                    RestoreCanceledFiles(remainingFiles);
                    _activeOperationInputs = null;
                    _operationCancellation = null;
                    IsRunAction = false;
                    OnProcessingStateChanged();
                    OnStatusSummaryChanged();
                }
            }
        }
    }

    [RelayCommand]
    private void CancelOperation()
    {
        // Ignored when no run is active or cancellation was already requested, so repeated clicks
        // do not reset the status text.
        if (_operationCancellation is null || _operationCancellation.IsCancellationRequested)
        {
            return;
        }

        // The status is set before Cancel, so anything reacting to the token already sees the
        // canceling message, and the state refresh afterwards updates CanCancelOperation.
        ActionDescription = T("status.canceling");
        _operationCancellation.Cancel();
        OnProcessingStateChanged();
    }

    private async Task ExecuteCurrentOperationForFilesAsync(
        IReadOnlyList<ImageFileItem> filesToProcess,
        CancellationToken cancellationToken)
    {
        if (filesToProcess.Count == 0)
        {
            return;
        }

        // Dispatch follows the active function, and only the first matching flag runs. Pixel art
        // is checked before watermarking.
        if (IsCompressActive)
        {
            await CompressFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsResizeActive)
        {
            await ResizeFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsCropActive)
        {
            await CropFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsConvertActive)
        {
            await ConvertFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsPixelArtActive)
        {
            await GeneratePixelArtFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsWatermarkActive)
        {
            await WatermarkFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsRemoveWatermarkActive)
        {
            await RemoveWatermarksAsync(filesToProcess, cancellationToken);
        }
        else if (IsRemoveBackgroundActive)
        {
            await RemoveBackgroundFilesAsync(filesToProcess, cancellationToken);
        }
        else if (IsUpscaleActive)
        {
            await UpscaleFilesAsync(filesToProcess, cancellationToken);
        }
        else
        {
            // A function with no handler marks each ready, error-free file as failed with the
            // unavailable texts instead of leaving it pending.
            IsRunAction = true;
            Progress = 100;
            ActionDescription = T("status.processingNotImplemented");
            foreach (var file in filesToProcess.Where(file => file.IsReady && !file.HasError))
            {
                file.IsBusy = false;
                file.HasError = true;
                SetFileText(
                    file,
                    "file.status.unavailable",
                    "file.operation.unavailable",
                    "",
                    "");
            }

            IsRunAction = false;
        }
    }

    private async Task ResizeFilesAsync(
        IReadOnlyList<ImageFileItem> files,
        CancellationToken cancellationToken)
    {
        // Filters again because this can be reached with a narrowed retry list. If the options
        // cannot be built, it returns without touching any file.
        var filesToProcess = files
            .Where(file => file.IsReady && !file.HasError)
            .ToList();
        if (filesToProcess.Count == 0)
        {
            return;
        }

        if (!TryCreateResizeOptions(out var options))
        {
            return;
        }

        // The batch status key, completion key, per-file status and operation keys, and the
        // per-file worker go to the shared bounded runner. The single options object is captured
        // by the lambda and shared by every file.
        await RunBoundedBatchAsync(
            filesToProcess,
            "status.resizingBatch",
            "status.resizeComplete",
            "file.status.resizing",
            "file.operation.resizing",
            (item, input, token) => ResizeImageFileAsync(item, input, options, token),
            cancellationToken);
    }

    private async Task CompressFilesAsync(
        IReadOnlyList<ImageFileItem> files,
        CancellationToken cancellationToken)
    {
        var filesToProcess = files
            .Where(file => file.IsReady && !file.HasError)
            .ToList();
        if (filesToProcess.Count == 0)
        {
            return;
        }

        // Compression options are built once without a validity check, unlike resize and crop, and
        // every file in the batch uses them.
        var options = CreateCompressionOptions();
        await RunBoundedBatchAsync(
            filesToProcess,
            "status.compressingBatch",
            "status.compressionComplete",
            "file.status.compressing",
            "file.operation.compressing",
            (item, input, token) => CompressImageFileAsync(item, input, options, token),
            cancellationToken);
    }

    private async Task CropFilesAsync(
        IReadOnlyList<ImageFileItem> files,
        CancellationToken cancellationToken)
    {
        var filesToProcess = files
            .Where(file => file.IsReady && !file.HasError)
            .ToList();
        if (filesToProcess.Count == 0)
        {
            return;
        }

        // Invalid crop settings end the batch before any file is marked as cropping.
        if (!TryCreateCropOptions(out var cropOptions))
        {
            return;
        }

        await RunBoundedBatchAsync(
            filesToProcess,
            "status.croppingBatch",
            "status.cropComplete",
            "file.status.cropping",
            "file.operation.cropping",
            (item, input, token) => CropImageFileAsync(item, input, cropOptions, token),
            cancellationToken);
    }

    private async Task ConvertFilesAsync(
        IReadOnlyList<ImageFileItem> files,
        CancellationToken cancellationToken)
    {
        var filesToProcess = files
            .Where(file => file.IsReady && !file.HasError)
            .ToList();
        if (filesToProcess.Count == 0)
        {
            return;
        }

        // Conversion options are captured once, so a setting changed mid-run does not affect files
        // still queued in this batch.
        var options = CreateConversionOptions();
        await RunBoundedBatchAsync(
            filesToProcess,
            "status.convertingBatch",
            "status.convertComplete",
            "file.status.converting",
            "file.operation.converting",
            (item, input, token) => ConvertImageFileAsync(item, input, options, token),
            cancellationToken);
    }
}
