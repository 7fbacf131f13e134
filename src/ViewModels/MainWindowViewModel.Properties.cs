/*
 * Computed flags the view binds to: whether files exist, whether any are busy, whether batch runs,
 * cancellation and saving are allowed, and which compression and conversion options to show for
 * the current formats. Each flag is recomputed on every read from Files, the run state and the
 * current option values.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PicSmaller.Models;
using PicSmaller.Services;
using System;
using System.Linq;
using System.Net.Http;

namespace PicSmaller.ViewModels;

partial class MainWindowViewModel
{
    public bool HasFiles => Files.Count > 0;
    public bool IsEmpty => !HasFiles;
    /// <summary>
    /// Constant true, so OptionsPanelWidth always resolves to 300.
    /// </summary>
    public bool HasVisibleOptionsPanel => true;
    public GridLength OptionsPanelWidth => HasVisibleOptionsPanel
        ? new GridLength(300)
        : new GridLength(0);
    /// <summary>
    /// Adding files, a running action, or any single busy file all count as processing.
    /// </summary>
    public bool HasProcessingFiles => IsAddingFiles || IsRunAction || Files.Any(file => file.IsBusy);
    public bool CanInteractWithFiles => !HasProcessingFiles;
    /// <summary>
    /// Failed files do not block readiness. Each file only has to be idle and either ready or
    /// errored.
    /// </summary>
    public bool IsListReady => HasFiles && Files.All(file => !file.IsBusy && (file.IsReady || file.HasError));
    public bool CanChangeOptions => !HasFiles || IsListReady;
    /// <summary>
    /// Also requires that no cancellation source remains from an earlier run.
    /// </summary>
    public bool CanExecuteBatchOperation => IsListReady && !IsRunAction && _operationCancellation == null && HasValidOperationOptions;
    /// <summary>
    /// Turns off as soon as cancellation is requested, so repeated cancel clicks do nothing.
    /// </summary>
    public bool CanCancelOperation => IsRunAction && _operationCancellation is { IsCancellationRequested: false };
    public bool CanSaveProcessedFiles => !IsRunAction && Files.Any(file => file.HasProcessedOutput && !file.IsBusy);

    public bool HasJpegCompressionOptions => HasAnyImageFormat("jpg", "jpeg");
    public bool HasPngCompressionOptions => HasAnyImageFormat("png");
    public bool HasGifCompressionOptions => HasAnyImageFormat("gif");
    public bool HasWebpCompressionOptions => HasAnyImageFormat("webp");
    /// <summary>
    /// Lossy-only WebP settings are hidden while lossless is selected.
    /// </summary>
    public bool HasWebpLossyCompressionOptions => HasWebpCompressionOptions && !WebpLossless;
    public bool HasAvifCompressionOptions => HasAnyImageFormat("avif");
    public bool HasAvifLossyCompressionOptions => HasAvifCompressionOptions && !AvifLossless;
    public bool HasHeifCompressionOptions => HasAnyImageFormat("heic", "heif");
    public bool HasJxlCompressionOptions => HasAnyImageFormat("jxl");
    public bool HasTiffCompressionOptions => HasAnyImageFormat("tif", "tiff");
    public bool HasTiffJpegQualityOption => HasTiffCompressionOptions && string.Equals(TiffCompression, "jpeg", StringComparison.OrdinalIgnoreCase);
    public bool HasPdfCompressionOptions => HasAnyImageFormat("pdf");

    /// <summary>
    /// Quality applies only to the listed lossy-capable formats, and crop shares the same rule.
    /// </summary>
    public bool HasResizeQualityOption => HasApplicableImageFormat("jpg", "jpeg", "webp", "avif", "heic", "heif", "jxl");
    public bool HasCropQualityOption => HasResizeQualityOption;

    public bool HasConvertFormatWarning => IsConvertActive && !string.IsNullOrWhiteSpace(ConvertFormatWarningText);
    /// <summary>
    /// Targets are matched case-sensitively against uppercase format names.
    /// </summary>
    public bool HasConvertJpegOptions => TargetFormat is "JPEG" or "JPG";
    public bool HasConvertPngOptions => TargetFormat == "PNG";
    public bool HasConvertGifOptions => TargetFormat == "GIF";
    public bool HasConvertWebpOptions => TargetFormat == "WEBP";
    public bool HasConvertWebpQualityOption => HasConvertWebpOptions && !ConvertWebpLossless;
    public bool HasConvertAvifOptions => TargetFormat == "AVIF";
    public bool HasConvertAvifQualityOption => HasConvertAvifOptions && !ConvertAvifLossless;
    public bool HasConvertHeifOptions => TargetFormat is "HEIC" or "HEIF";
}
