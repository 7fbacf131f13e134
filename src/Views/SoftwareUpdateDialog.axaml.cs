/*
 * Shows an offered software update, downloads its installer while reporting progress, and launches
 * it. The primary button either launches an installer that is ready, then closes with true and
 * shuts down the desktop app, or starts a download. The secondary button, the close button and
 * Escape cancel any running download and close with false. `_downloadCancellation` marks a running
 * download and blocks a second start. `_isClosed` stops view model updates once the window is
 * gone.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class SoftwareUpdateDialog : Window
{
    private readonly SoftwareUpdateService? _updateService;
    private readonly SoftwareUpdateDialogViewModel? _viewModel;
    private readonly SoftwareUpdateInfo? _update;
    /// <summary>
    /// Non-null only while a download runs; closing and dismissing cancel through it.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Comes from the caller or a finished download; it is dropped when launching finds no file, so
    /// the next click downloads again.
    /// </summary>
    private string? _installerPath;
    private bool _isClosed;
    /// <summary>
    /// Latest progress, so a new download's display starts from it rather than from zero.
    /// </summary>
    private SoftwareUpdateProgress? _lastProgress;

    /// <summary>
    /// Only loads the XAML; with the service fields left null, PrimaryButton_Click does nothing.
    /// </summary>
    public SoftwareUpdateDialog()
    {
        InitializeComponent();
    }

    public SoftwareUpdateDialog(
        SoftwareUpdateService updateService,
        SoftwareUpdateInfo update,
        SoftwareUpdateDialogText text,
        string? installerPath,
        SoftwareUpdateProgress? savedProgress)
        : this()
    {
        _updateService = updateService;
        _update = update;
        _installerPath = installerPath;
        _lastProgress = savedProgress;
        // The view model starts install-ready exactly when an installer path was supplied.
        _viewModel = new SoftwareUpdateDialogViewModel(
            update,
            text,
            installerPath is not null,
            savedProgress);
        DataContext = _viewModel;

        ToolTip.SetTip(CloseButton, text.Close);
        AutomationProperties.SetName(CloseButton, text.Close);

        Opened += (_, _) => SecondaryButton.Focus();
        // Cancels and disposes any running download; the awaiting click handler then sees
        // `_isClosed` and leaves the view model alone.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _downloadCancellation?.Cancel();
            _downloadCancellation?.Dispose();
            _downloadCancellation = null;
        };
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private async void PrimaryButton_Click(object? sender, RoutedEventArgs e)
    {
        // Returns for a dialog built without services, or while a download is already running.
        if (_viewModel is null || _updateService is null || _update is null || _downloadCancellation is not null)
            return;

        if (_viewModel.IsInstallReady)
        {
            try
            {
                _updateService.LaunchInstaller(_installerPath!);
                // Close(true) reports acceptance to the caller before the app shuts down.
                Close(true);
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            }
            catch (FileNotFoundException)
            {
                // A missing installer counts as a failed download.
                _installerPath = null;
                _viewModel.ShowDownloadFailed();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                _viewModel.ShowInstallFailed();
            }
            return;
        }

        // Disposed when this method returns; `_downloadCancellation` points to it until then.
        using var cancellation = new CancellationTokenSource();
        _downloadCancellation = cancellation;
        // With no saved progress, the display starts from a zero first value and a null second
        // value.
        _viewModel.ShowDownloading(_lastProgress ?? new SoftwareUpdateProgress(0, null));

        // Progress<T> posts each update to the UI thread captured here; updates are always recorded
        // in _lastProgress, even after close, but only pushed to the view model while the dialog is open.
        var progress = new Progress<SoftwareUpdateProgress>(value =>
        {
            _lastProgress = value;
            if (!_isClosed)
            {
                _viewModel.ShowDownloading(value);
            }
        });
        try
        {
            _installerPath = await _updateService.DownloadAsync(_update, progress, cancellation.Token);

            if (!_isClosed)
            {
                _viewModel.ShowInstallReady();
                PrimaryButton.Focus();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from dismissing or closing returns an open dialog to the available
            // state.
            if (!_isClosed)
            {
                _viewModel.ShowAvailable();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            if (!_isClosed)
            {
                _viewModel.ShowDownloadFailed();
            }
        }
        finally
        {
            // The Closed handler may already have nulled the field, so it is cleared only if it
            // still refers to this download's source.
            if (ReferenceEquals(_downloadCancellation, cancellation))
            {
                _downloadCancellation = null;
            }
        }
    }

    private void SecondaryButton_Click(object? sender, RoutedEventArgs e)
    {
        // Cancels before closing; the Closed handler would also cancel.
        _downloadCancellation?.Cancel();
        Close(false);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        SecondaryButton_Click(sender, e);
    }

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape always dismisses, while Enter acts only when the view model is not busy.
        if (e.Key == Key.Escape)
        {
            SecondaryButton_Click(SecondaryButton, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _viewModel?.IsBusy != true)
        {
            // Starts the async handler without awaiting it.
            PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
