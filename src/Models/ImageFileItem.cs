/*
 * Holds the state of one file in the image list for an Avalonia view: identity and paths, source
 * and processed metadata, change directions and status flags. Most values are source-generated
 * observable properties. The computed properties (brushes, Can* flags, direction booleans) have no
 * storage, so the partial On…Changed hooks raise PropertyChanged for each computed property that
 * reads the changed value. This keeps bindings on computed properties in step with their inputs.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;

namespace PicSmaller.Models;

public sealed partial class ImageFileItem : ObservableObject
{
    /// <summary>
    /// These brushes are static and built once, so every item shares the same instances for each
    /// status colour.
    /// </summary>
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#C42B1C"));
    private static readonly IBrush BusyBrush = new SolidColorBrush(Color.Parse("#2563A6"));
    private static readonly IBrush KeptOriginalBrush = new SolidColorBrush(Color.Parse("#B45309"));
    private static readonly IBrush ReadyBrush = new SolidColorBrush(Color.Parse("#107C10"));
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.Parse("#5B6673"));
    private static readonly IBrush OperationIdleBrush = new SolidColorBrush(Color.Parse("#526071"));

    private string _name = string.Empty;

    private string _localPath = string.Empty;

    [ObservableProperty]
    private string? _thumbnailPath;

    [ObservableProperty]
    private string? _processedLocalPath;

    /// <summary>
    /// This property checks the disk on every read. Bound views only re-read it when a change
    /// notification is raised for it, which the ProcessedLocalPath hook and no other code in this
    /// class does.
    /// </summary>
    public bool HasProcessedOutput => !string.IsNullOrWhiteSpace(ProcessedLocalPath) && File.Exists(ProcessedLocalPath);

    public bool CanSaveProcessedOutput => HasProcessedOutput && !IsBusy;

    /// <summary>
    /// Preview is refused if either the source or the output is a PDF, compared case-insensitively,
    /// so a Format of "PDF" blocks it just as "pdf" does.
    /// </summary>
    public bool CanPreviewProcessedOutput => HasProcessedOutput && !IsPdf && !ProcessedFormat.Equals("pdf", StringComparison.OrdinalIgnoreCase);
    [ObservableProperty]
    private string format = string.Empty;

    public bool IsPdf => Format.Equals("pdf", StringComparison.OrdinalIgnoreCase);
    public bool IsNotPdf => !IsPdf;

    /// <summary>
    /// This is a plain auto-property, so assigning it raises no change notification.
    /// </summary>
    public ImageContentMapping? ProcessedContentMapping { get; set; }

    [ObservableProperty]
    private string _processedFormat = "-";

    [ObservableProperty]
    private bool _isAnimated;

    [ObservableProperty]
    private string _originalSize = string.Empty;

    [ObservableProperty]
    private long _originalBytes;

    [ObservableProperty]
    private string _processedSize = string.Empty;

    [ObservableProperty]
    private long _processedBytes;

    [ObservableProperty]
    private string _processedDimensions = string.Empty;

    [ObservableProperty]
    private bool _processedIsAnimated;

    /// <summary>
    /// Only the sign of the direction values is read: above zero sets the matching Positive flag,
    /// below zero sets the Negative flag, and zero sets neither.
    /// </summary>
    [ObservableProperty]
    private int _formatChangeDirection;

    [ObservableProperty]
    private int _dimensionsChangeDirection;

    [ObservableProperty]
    private int _sizeChangeDirection;

    [ObservableProperty]
    private string _processedOperation = string.Empty;

    [ObservableProperty]
    private string _dimensions = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _statusKey = string.Empty;

    [ObservableProperty]
    private string _operationInfo = string.Empty;

    [ObservableProperty]
    private string _operationInfoKey = string.Empty;

    [ObservableProperty]
    private string _operationInfoParameterName = string.Empty;

    [ObservableProperty]
    private string _operationInfoParameterValue = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isReady;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _keptOriginalResult;

    /// <summary>
    /// The value is fixed once the object initializer sets it.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Name and LocalPath are hand-written but use SetProperty, so PropertyChanged fires only when
    /// the new value differs. Being required, they must be set in the object initializer.
    /// </summary>
    public required string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public required string LocalPath
    {
        get => _localPath;
        set => SetProperty(ref _localPath, value);
    }

    public bool IsFormatChangePositive => FormatChangeDirection > 0;

    public bool IsFormatChangeNegative => FormatChangeDirection < 0;

    public bool IsDimensionsChangePositive => DimensionsChangeDirection > 0;

    public bool IsDimensionsChangeNegative => DimensionsChangeDirection < 0;

    public bool IsSizeChangePositive => SizeChangeDirection > 0;

    public bool IsSizeChangeNegative => SizeChangeDirection < 0;

    public bool CanOperate => !IsBusy;

    /// <summary>
    /// Colour is chosen by priority: error beats busy, busy beats ready, and ready falls back to
    /// idle. For example, HasError and IsBusy both true yield ErrorBrush. IsReady with
    /// KeptOriginalResult true yields the amber kept-original brush instead of the green ready
    /// brush.
    /// </summary>
    public IBrush StatusBrush => HasError
        ? ErrorBrush
        : IsBusy
            ? BusyBrush
            : IsReady
                ? (KeptOriginalResult ? KeptOriginalBrush : ReadyBrush)
                : IdleBrush;

    /// <summary>
    /// This uses the same priority as StatusBrush, differing only in its idle fallback colour.
    /// </summary>
    public IBrush OperationInfoBrush => HasError
        ? ErrorBrush
        : IsBusy
            ? BusyBrush
            : IsReady
                    ? (KeptOriginalResult ? KeptOriginalBrush : ReadyBrush)
                    : OperationIdleBrush;

    /// <summary>
    /// The generated setter calls this hook after ProcessedLocalPath has changed. The three Can/Has
    /// properties all read that path, so they are refreshed here.
    /// </summary>
    partial void OnProcessedLocalPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasProcessedOutput));
        OnPropertyChanged(nameof(CanSaveProcessedOutput));
        OnPropertyChanged(nameof(CanPreviewProcessedOutput));
    }

    partial void OnFormatChanged(string value)
    {
        OnPropertyChanged(nameof(IsPdf));
        OnPropertyChanged(nameof(IsNotPdf));
        OnPropertyChanged(nameof(CanPreviewProcessedOutput));
    }

    partial void OnProcessedFormatChanged(string value)
    {
        OnPropertyChanged(nameof(CanPreviewProcessedOutput));
    }

    partial void OnFormatChangeDirectionChanged(int value)
    {
        OnPropertyChanged(nameof(IsFormatChangePositive));
        OnPropertyChanged(nameof(IsFormatChangeNegative));
    }

    partial void OnDimensionsChangeDirectionChanged(int value)
    {
        OnPropertyChanged(nameof(IsDimensionsChangePositive));
        OnPropertyChanged(nameof(IsDimensionsChangeNegative));
    }

    partial void OnSizeChangeDirectionChanged(int value)
    {
        OnPropertyChanged(nameof(IsSizeChangePositive));
        OnPropertyChanged(nameof(IsSizeChangeNegative));
    }

    /// <summary>
    /// IsBusy feeds four computed properties. Without these calls, the Save button state and the
    /// status colours would go stale during processing.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanSaveProcessedOutput));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(OperationInfoBrush));
    }

    /// <summary>
    /// Both brushes read IsReady, so each must be re-announced here.
    /// </summary>
    partial void OnIsReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(OperationInfoBrush));
    }

    /// <summary>
    /// HasError has top priority in both brushes, so they are refreshed when it changes.
    /// </summary>
    partial void OnHasErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(OperationInfoBrush));
    }

    /// <summary>
    /// KeptOriginalResult only chooses between the ready colours, but both brushes still have to be
    /// re-announced.
    /// </summary>
    partial void OnKeptOriginalResultChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(OperationInfoBrush));
    }
}
