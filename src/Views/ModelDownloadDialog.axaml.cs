/*
 * Runs a download supplied by the caller in a modal dialog, shows its progress through the view
 * model, and closes with true only after the download has succeeded. The constructor wires the
 * window and view-model events, then picks the paused or ready state from the saved progress. The
 * primary button, or Return, starts the download and closes the dialog once the download has
 * completed. The click handler and the Closed handler share one cancellation source, so closing
 * the window cancels a running download, and the _isClosed flag stops the outcome from touching
 * the view model afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PicSmaller.Models;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class ModelDownloadDialog : Window
{
    private readonly ModelDownloadDialogViewModel? _viewModel;
    private readonly Func<IProgress<ModelDownloadProgress>, CancellationToken, Task>? _downloadAsync;
    /// <summary>
    /// Non-null only while a download runs, which also blocks a second start.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    private bool _downloadCompleted;
    private bool _isClosed;
    private ModelDownloadProgress? _lastProgress;

    public ModelDownloadDialog()
    {
        InitializeComponent();
    }

    public ModelDownloadDialog(
        ModelDownloadDialogViewModel viewModel,
        Func<IProgress<ModelDownloadProgress>, CancellationToken, Task> downloadAsync,
        ModelDownloadProgress savedProgress) : this()
    {
        _viewModel = viewModel;
        _downloadAsync = downloadAsync;
        DataContext = viewModel;
        ToolTip.SetTip(CloseButton, _viewModel.CloseButtonText);
        AutomationProperties.SetName(CloseButton, _viewModel.CloseButtonText);

        Opened += (_, _) => SecondaryButton.Focus();
        // Cancels any running download. The click handler's catch then sees _isClosed and returns
        // without changing the view model.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _downloadCancellation?.Cancel();
            _downloadCancellation?.Dispose();
            _downloadCancellation = null;
        };
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ModelDownloadDialogViewModel.CloseButtonText))
            {
                ToolTip.SetTip(CloseButton, _viewModel.CloseButtonText);
                AutomationProperties.SetName(CloseButton, _viewModel.CloseButtonText);
            }
        };
        // A partial earlier download, such as 40 of 100 bytes, is shown as paused and kept for the
        // next start. Zero bytes, or a count at or above the total, falls back to the ready state.
        if (savedProgress.DownloadedBytes > 0 && savedProgress.DownloadedBytes < savedProgress.TotalBytes)
        {
            _lastProgress = savedProgress;
            _viewModel.ShowDownloadPaused(savedProgress);
            return;
        }

        _viewModel.ShowDownloadReady();
    }

    /// <summary>
    /// A left-button press on the title bar starts a move drag of the window.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void PrimaryButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_downloadCompleted)
        {
            Close(true);
            return;
        }

        if (_downloadCancellation is not null || _viewModel is null || _downloadAsync is null)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _downloadCancellation = cancellation;

        try
        {
            // Progress<T> already posts to the UI thread captured at construction, so the callback
            // runs there directly, and the flag check drops reports that arrive after success or close.
            var progress = new Progress<ModelDownloadProgress>(value =>
            {
                if (_downloadCompleted || _isClosed)
                {
                    return;
                }

                _lastProgress = value;
                _viewModel.ShowDownloadProgress(value);
            });
            // Shows the last known progress right away, before the first report arrives. If there
            // is none, it shows a placeholder of 0 out of 1.
            _viewModel.ShowDownloadProgress(
                _lastProgress ?? new ModelDownloadProgress(string.Empty, 0, 1, 0, 1, 1));

            await _downloadAsync(progress, cancellation.Token);
            if (_isClosed)
            {
                return;
            }

            _downloadCompleted = true;
            _viewModel.ShowDownloadSucceeded();
        }
        catch (OperationCanceledException)
        {
            if (_isClosed)
            {
                return;
            }

            // Cancellation returns the dialog to the ready state. _lastProgress is kept, so a
            // restart first shows the last reported progress.
            _viewModel.ShowDownloadReady();
        }
        catch
        {
            if (_isClosed)
            {
                return;
            }

            _viewModel.ShowDownloadFailed();
        }
        finally
        {
            // Clears the field only if it still refers to this run's source, because the Closed
            // handler may already have set it to null.
            if (ReferenceEquals(_downloadCancellation, cancellation))
            {
                _downloadCancellation = null;
            }
        }
    }

    private void SecondaryButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // The title-bar close button and Escape report success only if the download has completed.
        Close(_downloadCompleted);
    }

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(_downloadCompleted);
            e.Handled = true;
        }
        else if (e.Key == Key.Return && _viewModel?.IsBusy != true)
        {
            if (_downloadCompleted)
            {
                Close(true);
            }
            else
            {
                // Reuses the primary-button handler to start the download. The enclosing check
                // ignores Return while the view model reports busy.
                PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
            }

            e.Handled = true;
        }
    }
}
