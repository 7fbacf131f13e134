using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class ActivationDialog : Window
{
    private readonly ActivationDialogViewModel? _viewModel;
    private readonly Func<string, CancellationToken, Task>? _activateAsync;
    private CancellationTokenSource? _activationCancellation;
    private bool _isClosed;

    /// <summary>
    /// Parameterless constructor leaves the delegates null, so the primary button does nothing.
    /// </summary>
    public ActivationDialog()
    {
        InitializeComponent();
    }

    public ActivationDialog(
        ActivationDialogViewModel viewModel,
        Func<string, CancellationToken, Task> activateAsync) : this()
    {
        _viewModel = viewModel;
        _activateAsync = activateAsync;
        DataContext = viewModel;
        ToolTip.SetTip(CloseButton, viewModel.Text.Close);
        AutomationProperties.SetName(CloseButton, viewModel.Text.Close);
        Opened += (_, _) => LicenseCodeInput.Focus();
        Closed += (_, _) =>
        {
            _isClosed = true;
            _activationCancellation?.Cancel();
            _activationCancellation?.Dispose();
            _activationCancellation = null;
        };
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void PrimaryButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _activateAsync == null)
        {
            return;
        }

        // A second activation cancels the first, so at most one request is live and only the
        // latest owns _activationCancellation.
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _activationCancellation = cancellation;
        var existingValidationMessage = _viewModel.ValidationMessage;
        var existingPrimaryButtonText = PrimaryButton.Content;
        try
        {
            _viewModel.IsBusy = true;
            PrimaryButton.Content = _viewModel.Text.Activating;
            await _activateAsync(LicenseCodeInput.Text ?? string.Empty, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            _viewModel.ValidationMessage = existingValidationMessage;
        }
        catch (Exception)
        {
            _viewModel.ValidationMessage = _viewModel.Text.NetworkFailed;
        }
        finally
        {
            // A newer click may have replaced the source already; clearing it only when it is
            // still ours keeps the newer run's source reachable for Cancel and Close.
            if (ReferenceEquals(_activationCancellation, cancellation))
            {
                _activationCancellation = null;
            }
            cancellation.Dispose();
            // After Close the view model and button are left as they are, so a late completion
            // cannot touch a closed window.
            if (ReferenceEquals(DataContext, _viewModel) && !_isClosed)
            {
                _viewModel.IsBusy = false;
                PrimaryButton.Content = existingPrimaryButtonText;
                FocusCodeInput();
            }
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _activationCancellation?.Cancel();
        Close(false);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        _activationCancellation?.Cancel();
        // Escape and the close button report success if activation already succeeded; Cancel
        // always reports false.
        Close(_viewModel?.IsSuccessful == true);
    }

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseButton_Click(CloseButton, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Enter is ignored while busy, so repeated key presses cannot restart an activation in
        // progress.
        if (e.Key == Key.Enter && _viewModel?.IsBusy != true)
        {
            PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void FocusCodeInput()
    {
        LicenseCodeInput.Focus();
        LicenseCodeInput.SelectAll();
    }
}
