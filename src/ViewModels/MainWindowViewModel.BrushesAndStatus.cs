/*
 * Supplies the main window's bindable view state for format cards, option cards, the status bar
 * and the model download dialog. The brushes for format and option cards come from helper methods
 * that receive a card's identifier, and for option cards the current setting as well. The file
 * counts, size totals and summary texts are all worked out from the Files collection each time
 * they are read, with no caching, so every read reflects current file state. The model download
 * members build localized dialog texts and pass progress queries and downloads through to the
 * model asset service.
 */
using System.Net.Http;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PicSmaller.Models;
using PicSmaller.Services;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Each format card's foreground passes its uppercase format name to the shared helper, and a
    /// new brush is built on every read.
    /// </summary>
    public IBrush HeifConvertFormatForeground => CreateConvertFormatForeground("HEIF");

    public IBrush TiffConvertFormatForeground => CreateConvertFormatForeground("TIFF");

    public IBrush TifConvertFormatForeground => CreateConvertFormatForeground("TIF");

    public IBrush BmpConvertFormatForeground => CreateConvertFormatForeground("BMP");

    public IBrush SvgConvertFormatForeground => CreateConvertFormatForeground("SVG");

    public IBrush Jp2ConvertFormatForeground => CreateConvertFormatForeground("JP2");

    public IBrush J2kConvertFormatForeground => CreateConvertFormatForeground("J2K");

    public IBrush JxlConvertFormatForeground => CreateConvertFormatForeground("JXL");

    /// <summary>
    /// While PdfConversionNeedsLicenseActivation is true, a fixed gray brush replaces the helper's
    /// result, so the PDF card looks the same whatever else is selected. Once that flag is false,
    /// PDF is handled like every other format.
    /// </summary>
    public IBrush PdfConvertFormatForeground =>
        PdfConversionNeedsLicenseActivation
            ? new SolidColorBrush(Color.Parse("#7A8594"))
            : CreateConvertFormatForeground("PDF");

    /// <summary>
    /// Hover backgrounds follow the same pattern as the foregrounds, with JPEG and JPG as separate
    /// cards, each with its own name.
    /// </summary>
    public IBrush JpegConvertFormatHoverBackground => CreateConvertFormatHoverBackground("JPEG");

    public IBrush JpgConvertFormatHoverBackground => CreateConvertFormatHoverBackground("JPG");

    public IBrush PngConvertFormatHoverBackground => CreateConvertFormatHoverBackground("PNG");

    public IBrush GifConvertFormatHoverBackground => CreateConvertFormatHoverBackground("GIF");

    public IBrush WebpConvertFormatHoverBackground => CreateConvertFormatHoverBackground("WEBP");

    public IBrush AvifConvertFormatHoverBackground => CreateConvertFormatHoverBackground("AVIF");

    public IBrush HeicConvertFormatHoverBackground => CreateConvertFormatHoverBackground("HEIC");

    public IBrush HeifConvertFormatHoverBackground => CreateConvertFormatHoverBackground("HEIF");

    public IBrush TiffConvertFormatHoverBackground => CreateConvertFormatHoverBackground("TIFF");

    public IBrush TifConvertFormatHoverBackground => CreateConvertFormatHoverBackground("TIF");

    public IBrush BmpConvertFormatHoverBackground => CreateConvertFormatHoverBackground("BMP");

    public IBrush SvgConvertFormatHoverBackground => CreateConvertFormatHoverBackground("SVG");

    public IBrush Jp2ConvertFormatHoverBackground => CreateConvertFormatHoverBackground("JP2");

    public IBrush J2kConvertFormatHoverBackground => CreateConvertFormatHoverBackground("J2K");

    public IBrush JxlConvertFormatHoverBackground => CreateConvertFormatHoverBackground("JXL");

    /// <summary>
    /// Mirrors the PDF foreground: while license activation is pending, the hover colour is a fixed
    /// light gray instead of the helper's result.
    /// </summary>
    public IBrush PdfConvertFormatHoverBackground =>
        PdfConversionNeedsLicenseActivation
            ? new SolidColorBrush(Color.Parse("#E5E9EE"))
            : CreateConvertFormatHoverBackground("PDF");

    /// <summary>
    /// Each resize card passes the current ResizeMethod together with its own identifier, so one
    /// card's background, foreground and hover brushes differ only in which helper is called.
    /// </summary>
    public IBrush FitWidthResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "FitWidth");

    public IBrush FitHeightResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "FitHeight");

    public IBrush SetShortResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "SetShort");

    public IBrush SetLongResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "SetLong");

    public IBrush SetRatioResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "SetRatio");

    public IBrush SetPercentResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "SetPercent");

    public IBrush SetSizeResizeMethodBackground => CreateCardOptionBackground(ResizeMethod, "SetSize");

    public IBrush FitWidthResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "FitWidth");

    public IBrush FitHeightResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "FitHeight");

    public IBrush SetShortResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "SetShort");

    public IBrush SetLongResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "SetLong");

    public IBrush SetRatioResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "SetRatio");

    public IBrush SetPercentResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "SetPercent");

    public IBrush SetSizeResizeMethodForeground => CreateCardOptionForeground(ResizeMethod, "SetSize");

    public IBrush FitWidthResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "FitWidth");

    public IBrush FitHeightResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "FitHeight");

    public IBrush SetShortResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "SetShort");

    public IBrush SetLongResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "SetLong");

    public IBrush SetRatioResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "SetRatio");

    public IBrush SetPercentResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "SetPercent");

    public IBrush SetSizeResizeMethodHoverBackground => CreateCardOptionHoverBackground(ResizeMethod, "SetSize");

    /// <summary>
    /// The TIFF compression identifiers are lowercase, unlike the PascalCase resize identifiers, so
    /// each group must be compared against its own setting's spelling.
    /// </summary>
    public IBrush DeflateTiffCompressionBackground => CreateCardOptionBackground(TiffCompression, "deflate");

    public IBrush LzwTiffCompressionBackground => CreateCardOptionBackground(TiffCompression, "lzw");

    public IBrush JpegTiffCompressionBackground => CreateCardOptionBackground(TiffCompression, "jpeg");

    public IBrush DeflateTiffCompressionForeground => CreateCardOptionForeground(TiffCompression, "deflate");

    public IBrush LzwTiffCompressionForeground => CreateCardOptionForeground(TiffCompression, "lzw");

    public IBrush JpegTiffCompressionForeground => CreateCardOptionForeground(TiffCompression, "jpeg");

    public IBrush DeflateTiffCompressionHoverBackground => CreateCardOptionHoverBackground(TiffCompression, "deflate");

    public IBrush LzwTiffCompressionHoverBackground => CreateCardOptionHoverBackground(TiffCompression, "lzw");

    public IBrush JpegTiffCompressionHoverBackground => CreateCardOptionHoverBackground(TiffCompression, "jpeg");

    /// <summary>
    /// These cards read ConvertTiffCompression instead of TiffCompression, so the TIFF compression
    /// chosen in the convert panel is tracked separately from the other one, even though both use
    /// the same three identifiers.
    /// </summary>
    public IBrush DeflateConvertTiffCompressionBackground => CreateCardOptionBackground(ConvertTiffCompression, "deflate");

    public IBrush LzwConvertTiffCompressionBackground => CreateCardOptionBackground(ConvertTiffCompression, "lzw");

    public IBrush JpegConvertTiffCompressionBackground => CreateCardOptionBackground(ConvertTiffCompression, "jpeg");

    public IBrush DeflateConvertTiffCompressionForeground => CreateCardOptionForeground(ConvertTiffCompression, "deflate");

    public IBrush LzwConvertTiffCompressionForeground => CreateCardOptionForeground(ConvertTiffCompression, "lzw");

    public IBrush JpegConvertTiffCompressionForeground => CreateCardOptionForeground(ConvertTiffCompression, "jpeg");

    public IBrush DeflateConvertTiffCompressionHoverBackground => CreateCardOptionHoverBackground(ConvertTiffCompression, "deflate");

    public IBrush LzwConvertTiffCompressionHoverBackground => CreateCardOptionHoverBackground(ConvertTiffCompression, "lzw");

    public IBrush JpegConvertTiffCompressionHoverBackground => CreateCardOptionHoverBackground(ConvertTiffCompression, "jpeg");

    /// <summary>
    /// The total count is passed to the localization template under the name "count", and that name
    /// must match the placeholder in the template.
    /// </summary>
    public string FileCountText =>
        _localizationService.Format("status.totalFiles", ("count", Files.Count));

    public string ProcessedFileCountText =>
        _localizationService.Format("status.processedFiles", ("count", ProcessedFileCount));

    /// <summary>
    /// Each of these counts walks all of Files on every read, so one status refresh costs one pass
    /// per count property.
    /// </summary>
    public int ProcessingFileCount => Files.Count(file => file.IsBusy);

    /// <summary>
    /// Ready requires IsReady and also excludes busy and errored files, so a file marked ready that
    /// also has an error is counted only as failed.
    /// </summary>
    public int ReadyFileCount => Files.Count(file => file.IsReady && !file.HasError && !file.IsBusy);

    /// <summary>
    /// Failed counts HasError whether or not the file is busy, so a busy file with an error also
    /// appears in ProcessingFileCount.
    /// </summary>
    public int FailedFileCount => Files.Count(file => file.HasError);

    public bool HasFailedFiles => FailedFileCount > 0;

    /// <summary>
    /// Pending means none of the three flags is set. For example, with files {busy}, {ready},
    /// {error} and {nothing}, the counts are processing 1, ready 1, failed 1 and pending 1.
    /// </summary>
    public int PendingFileCount => Files.Count(file => !file.IsBusy && !file.IsReady && !file.HasError);

    public string TotalProcessedSummaryLabelText => T("status.summary.totalProcessedLabel");

    /// <summary>
    /// A plain number with no localization template, unlike FileCountText.
    /// </summary>
    public string TotalFileCountText => Files.Count.ToString();

    public string ReadySummaryText => _localizationService.Format("status.summary.ready", ("count", ReadyFileCount));

    public string FailedSummaryText => _localizationService.Format("status.summary.failed", ("count", FailedFileCount));

    public string PendingSummaryText => _localizationService.Format("status.summary.pending", ("count", PendingFileCount));

    public string TotalSizeComparisonLabelText
    {
        get
        {
            // Any ActiveFunction value not listed, including null, falls back to the compress
            // wording.
            var operation = ActiveFunction switch
            {
                "Resize" => T("status.operation.resize"),
                "Crop" => T("status.operation.crop"),
                "Convert" => T("status.operation.convert"),
                "Watermark" => T("status.operation.watermark"),
                "RemoveWatermark" => T("status.operation.removeWatermark"),
                "RemoveBackground" => T("status.operation.removeBackground"),
                "Upscale" => T("status.operation.upscale"),
                "PixelArt" => T("status.operation.pixelArt"),
                _ => T("status.operation.compress")
            };

            // Error files are left out of the size totals, so when any file has failed the label
            // switches to the template that describes only the successful files.
            return _localizationService.Format(
                HasFailedFiles ? "status.summary.successfulSizeComparisonLabel" : "status.summary.sizeComparisonLabel",
                ("operation", operation));
        }
    }

    /// <summary>
    /// Shows "-" when no file qualifies for comparison, which avoids showing a zero total.
    /// </summary>
    public string OriginalTotalSizeText =>
        TryGetComparableTotalBytes(out var originalBytes, out _) ? ImageOperationService.FormatFileSize(originalBytes) : "-";

    public string ProcessedTotalSizeText =>
        TryGetComparableTotalBytes(out _, out var processedBytes) ? ImageOperationService.FormatFileSize(processedBytes) : "-";

    public IBrush ProcessedTotalSizeBrush
    {
        get
        {
            // Neutral gray is used both when there is no data and when the totals are equal, as
            // the default arm below shows.
            if (!TryGetComparableTotalBytes(out var originalBytes, out var processedBytes))
            {
                return new SolidColorBrush(Color.Parse("#5B6673"));
            }

            // Green when the processed total is smaller than the original, red when it is larger.
            return processedBytes.CompareTo(originalBytes) switch
            {
                < 0 => new SolidColorBrush(Color.Parse("#107C10")),
                > 0 => new SolidColorBrush(Color.Parse("#C42B1C")),
                _ => new SolidColorBrush(Color.Parse("#5B6673"))
            };
        }
    }

    /// <summary>
    /// Lets the view hide the size-change row when no finished, error-free file produced output for
    /// the current function.
    /// </summary>
    public bool HasTotalSizeChange => TryGetComparableTotalBytes(out _, out _);

    public string TotalSizeChangeLabelText
    {
        get
        {
            // Every counted file has OriginalBytes above zero, so the original total is normally
            // positive. The check still protects the division in TotalSizeChangeValueText, which
            // uses the same guard.
            if (!TryGetComparableTotalBytes(out var originalBytes, out var processedBytes) || originalBytes <= 0)
            {
                return string.Empty;
            }

            // The label gives the direction of the change, because the percentage text is always
            // unsigned.
            var key = processedBytes.CompareTo(originalBytes) switch
            {
                < 0 => "status.summary.sizeReduced",
                > 0 => "status.summary.sizeIncreased",
                _ => "status.summary.sizeUnchanged"
            };

            return T(key);
        }
    }

    public string TotalSizeChangeValueText
    {
        get
        {
            // Equal totals return an empty string, so no "0%" appears next to the unchanged label.
            if (!TryGetComparableTotalBytes(out var originalBytes, out var processedBytes)
                || originalBytes <= 0
                || originalBytes == processedBytes)
            {
                return string.Empty;
            }

            // The absolute difference is taken as a share of the original total. For example,
            // 2,000,000 original and 1,500,000 processed gives 500,000 / 2,000,000 * 100 = 25,
            // shown as "25%". A value of 12.34 is shown as "12.3%".
            var percentage = (double)Math.Abs(processedBytes - originalBytes) / originalBytes * 100.0d;
            return $"{percentage:0.#}%";
        }
    }

    /// <summary>
    /// Progress is shown rounded to a whole percent only while IsRunAction is true, so 42.6 appears
    /// as "43%". Otherwise the idle text is shown.
    /// </summary>
    public string ProgressText => IsRunAction ? $"{Progress:0}%" : T("status.idle");

    /// <summary>
    /// A file counts only if it is not busy, has no error, has both byte sizes above zero and was
    /// last processed with the currently active function. This keeps a file compressed earlier out
    /// of the totals shown for a resize.
    /// </summary>
    private bool TryGetComparableTotalBytes(out long originalBytes, out long processedBytes)
    {
        // For example, with files (1000 to 600, Resize) and (500 to 0, Resize) while Resize is
        // active, only the first file counts, giving totals of 1000 and 600.
        var comparableFiles = Files
            .Where(file =>
                !file.IsBusy
                && !file.HasError
                && file.OriginalBytes > 0
                && file.ProcessedBytes > 0
                && file.ProcessedOperation == ActiveFunction)
            .ToList();

        originalBytes = comparableFiles.Sum(file => file.OriginalBytes);
        processedBytes = comparableFiles.Sum(file => file.ProcessedBytes);
        return comparableFiles.Count > 0;
    }

    public ModelDownloadDialogViewModel CreateModelDownloadDialogViewModel(
        ModelFeature feature,
        string qualityMode)
    {
        // The size shown is the sum of every asset the service reports as required for this
        // feature and quality mode.
        var requiredSize = _modelAssetService
            .GetRequiredAssets(feature, qualityMode)
            .Sum(asset => asset.Size);

        // Any feature other than background removal or upscaling gets the watermark texts.
        var title = feature switch
        {
            ModelFeature.BackgroundRemoval => T("dialog.modelDownload.background.title"),
            ModelFeature.Upscaling => T("dialog.modelDownload.upscale.title"),
            _ => T("dialog.modelDownload.watermark.title")
        };
        var message = feature switch
        {
            ModelFeature.BackgroundRemoval => T("dialog.modelDownload.background.message"),
            ModelFeature.Upscaling => T("dialog.modelDownload.upscale.message"),
            _ => T("dialog.modelDownload.watermark.message")
        };
        // A blank quality mode lists both tiers' requirements on separate lines. Otherwise the
        // match is exact and case-sensitive, so only "High" or "Detailed" selects the higher tier,
        // and "high" falls back to standard.
        var requirement = feature switch
        {
            ModelFeature.BackgroundRemoval when string.IsNullOrWhiteSpace(qualityMode) =>
                T("dialog.modelDownload.background.requirement.standard")
                + Environment.NewLine
                + T("dialog.modelDownload.background.requirement.high"),
            ModelFeature.BackgroundRemoval => T(
                string.Equals(qualityMode, "High", StringComparison.Ordinal)
                    ? "dialog.modelDownload.background.requirement.high"
                    : "dialog.modelDownload.background.requirement.standard"),
            ModelFeature.Upscaling when string.IsNullOrWhiteSpace(qualityMode) =>
                T("dialog.modelDownload.upscale.requirement.standard")
                + Environment.NewLine
                + T("dialog.modelDownload.upscale.requirement.detailed"),
            ModelFeature.Upscaling => T(
                string.Equals(qualityMode, "Detailed", StringComparison.Ordinal)
                    ? "dialog.modelDownload.upscale.requirement.detailed"
                    : "dialog.modelDownload.upscale.requirement.standard"),
            _ => T("dialog.modelDownload.watermark.requirement")
        };

        // The arguments are positional, so their order must match the ModelDownloadDialogViewModel
        // constructor's parameter order exactly. Swapping two strings would put text on the wrong
        // dialog element without any compile error.
        return new ModelDownloadDialogViewModel(
            title,
            message,
            _localizationService.Format(
                "dialog.modelDownload.size",
                ("size", ImageOperationService.FormatFileSize(requiredSize))),
            requirement,
            T("dialog.modelDownload.storage"),
            T("dialog.modelDownload.paused"),
            T("dialog.modelDownload.downloading"),
            T("dialog.modelDownload.success"),
            T("dialog.modelDownload.failed"),
            T("dialog.modelDownload.progress"),
            T("dialog.modelDownload.fileProgress"),
            ModelDownloadNowText,
            T("dialog.modelDownload.continue"),
            ModelDownloadRetryText,
            ModelDownloadConfirmText,
            CancelText);
    }

    /// <summary>
    /// A direct pass-through, so the dialog and the service agree on which assets count for this
    /// feature and quality mode.
    /// </summary>
    public ModelDownloadProgress GetModelDownloadProgress(ModelFeature feature, string qualityMode)
    {
        return _modelAssetService.GetDownloadProgress(feature, qualityMode);
    }

    /// <summary>
    /// The service's task is returned without awaiting, so failures and cancellation from the
    /// download reach the caller when it awaits. The progress reporter and cancellation token are
    /// passed through unchanged.
    /// </summary>
    public Task DownloadModelAssetsAsync(
        ModelFeature feature,
        string qualityMode,
        IProgress<ModelDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        return _modelAssetService.DownloadAsync(feature, qualityMode, progress, cancellationToken);
    }

    /// <summary>
    /// A shorthand for plain key lookups. Templates with placeholders go through
    /// _localizationService.Format instead.
    /// </summary>
    private string T(string key) => _localizationService.T(key);
}
