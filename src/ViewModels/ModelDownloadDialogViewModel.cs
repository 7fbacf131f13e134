/*
 * Drives a model download dialog through five states: ready, downloading, paused, succeeded and
 * failed. The constructor stores every localized string once. Each Show method then rewrites the
 * status, progress and button properties together, so the bound view switches state as a whole.
 * The progress states build their text from two templates whose named placeholders Format fills,
 * with byte counts rendered by ImageOperationService.FormatFileSize.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

public sealed partial class ModelDownloadDialogViewModel(
    string titleText,
    string messageText,
    string sizeText,
    string requirementText,
    string storageText,
    string pausedText,
    string downloadingText,
    string successText,
    string failedText,
    string progressFormatText,
    string fileProgressFormatText,
    string downloadNowText,
    string continueText,
    string retryText,
    string confirmText,
    string cancelText) : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field below generates a public property that raises change
    /// notification; the view binds to those properties and the Show methods set them.
    /// </summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _isProgressVisible;

    /// <summary>
    /// These initial button texts match what ShowDownloadReady sets.
    /// </summary>
    [ObservableProperty]
    private string _primaryButtonText = downloadNowText;

    [ObservableProperty]
    private string _secondaryButtonText = cancelText;

    [ObservableProperty]
    private string _closeButtonText = cancelText;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isPrimaryButtonEnabled = true;

    [ObservableProperty]
    private bool _isSecondaryButtonVisible = true;

    public string TitleText { get; } = titleText;

    public string MessageText { get; } = messageText;

    public string SizeText { get; } = sizeText;

    public string RequirementText { get; } = requirementText;

    public string StorageText { get; } = storageText;

    public string PausedText { get; } = pausedText;

    public string DownloadingText { get; } = downloadingText;

    public string SuccessText { get; } = successText;

    public string FailedText { get; } = failedText;

    public string ProgressFormatText { get; } = progressFormatText;

    public string FileProgressFormatText { get; } = fileProgressFormatText;

    public string DownloadNowText { get; } = downloadNowText;

    public string ContinueText { get; } = continueText;

    public string RetryText { get; } = retryText;

    public string ConfirmText { get; } = confirmText;

    public string CancelText { get; } = cancelText;

    /// <summary>
    /// Returns the dialog to its initial state and clears any progress left from an earlier
    /// attempt.
    /// </summary>
    public void ShowDownloadReady()
    {
        StatusText = string.Empty;
        ProgressText = string.Empty;
        ProgressValue = 0;
        IsProgressVisible = false;
        IsBusy = false;
        IsPrimaryButtonEnabled = true;
        IsSecondaryButtonVisible = true;
        PrimaryButtonText = DownloadNowText;
        SecondaryButtonText = CancelText;
        CloseButtonText = CancelText;
    }

    /// <summary>
    /// While bytes arrive, IsBusy is set and the primary button is disabled, but cancel stays
    /// visible. PrimaryButtonText is left with its previous value.
    /// </summary>
    public void ShowDownloadProgress(ModelDownloadProgress progress)
    {
        StatusText = DownloadingText;
        // Joins the byte template and the file template with a middle dot. The file number is
        // clamped into 1..TotalFileCount, so file 0 of 3 shows as 1 and file 5 of 3 shows as 3.
        // TotalFileCount must be at least 1, because Math.Clamp throws when max is below min. Both
        // templates use a {total} placeholder, which does not clash because each template is
        // formatted in its own call.
        ProgressText = $"{Format(ProgressFormatText, ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)), ("total", ImageOperationService.FormatFileSize(progress.TotalBytes)))} · {Format(FileProgressFormatText, ("current", Math.Clamp(progress.CurrentFileNumber, 1, progress.TotalFileCount)), ("total", progress.TotalFileCount))}";
        ProgressValue = progress.Percentage;
        IsProgressVisible = true;
        IsBusy = true;
        IsPrimaryButtonEnabled = false;
        IsSecondaryButtonVisible = true;
        SecondaryButtonText = CancelText;
        CloseButtonText = CancelText;
    }

    /// <summary>
    /// Shows the same progress text as the downloading state, but clears IsBusy and re-enables the
    /// primary button, relabelled to continue.
    /// </summary>
    public void ShowDownloadPaused(ModelDownloadProgress progress)
    {
        StatusText = PausedText;
        ProgressText = $"{Format(ProgressFormatText, ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)), ("total", ImageOperationService.FormatFileSize(progress.TotalBytes)))} · {Format(FileProgressFormatText, ("current", Math.Clamp(progress.CurrentFileNumber, 1, progress.TotalFileCount)), ("total", progress.TotalFileCount))}";
        ProgressValue = progress.Percentage;
        IsProgressVisible = true;
        IsBusy = false;
        IsPrimaryButtonEnabled = true;
        IsSecondaryButtonVisible = true;
        PrimaryButtonText = ContinueText;
        SecondaryButtonText = CancelText;
        CloseButtonText = CancelText;
    }

    /// <summary>
    /// Hides the secondary button instead of relabelling it, so SecondaryButtonText keeps its last
    /// value. ProgressValue is set to 100 even though the bar is hidden.
    /// </summary>
    public void ShowDownloadSucceeded()
    {
        StatusText = SuccessText;
        ProgressText = string.Empty;
        ProgressValue = 100;
        IsProgressVisible = false;
        IsBusy = false;
        IsPrimaryButtonEnabled = true;
        IsSecondaryButtonVisible = false;
        PrimaryButtonText = ConfirmText;
        CloseButtonText = ConfirmText;
    }

    /// <summary>
    /// Sets progress back to zero and offers retry as the primary action.
    /// </summary>
    public void ShowDownloadFailed()
    {
        StatusText = FailedText;
        ProgressText = string.Empty;
        ProgressValue = 0;
        IsProgressVisible = false;
        IsBusy = false;
        IsPrimaryButtonEnabled = true;
        IsSecondaryButtonVisible = true;
        PrimaryButtonText = RetryText;
        SecondaryButtonText = CancelText;
        CloseButtonText = CancelText;
    }

    /// <summary>
    /// Replaces each {name} token with its value, formatted in the current culture and matched
    /// ordinally. Tokens with no matching pair stay as written. For example, "{current}/{total}"
    /// with current 2 and total 3 gives "2/3". Each replacement runs on the output of the earlier
    /// ones.
    /// </summary>
    private static string Format(string template, params (string Name, object Value)[] values)
    {
        var result = template;
        foreach (var (name, value) in values)
        {
            result = result.Replace($"{{{name}}}", Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture), StringComparison.Ordinal);
        }

        return result;
    }
}
