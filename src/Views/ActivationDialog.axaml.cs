/*
 * Code-behind for a license activation window. It binds an ActivationDialogViewModel, lets the
 * title bar drag the window, and maps buttons and keys to activation or closing. Any pending
 * activation token is cancelled before the window closes. The Closed handler then cancels and
 * disposes that token source and sets _isClosed.
 */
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
    /// <summary>
    /// Null when the parameterless constructor is used, which is why members read it through
    /// null-conditional access.
    /// </summary>
    private readonly ActivationDialogViewModel? _viewModel;
    private readonly Func<string, CancellationToken, Task>? _activateAsync;
    /// <summary>
    /// The Closed handler disposes this source and sets it to null, so later Cancel calls through
    /// ?. do nothing.
    /// </summary>
    private CancellationTokenSource? _activationCancellation;
    private bool _isClosed;

    public ActivationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent runs before named controls such as CloseButton are
    /// touched.
    /// </summary>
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
        // Only a left-button press starts a window drag; right or middle presses are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void PrimaryButton_Click(object? sender, RoutedEventArgs e) => PerformActivationAsync();

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _activationCancellation?.Cancel();
        // Cancel always yields a false dialog result.
        Close(false);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        _activationCancellation?.Cancel();
        // The result is true only when the view model reports success; a null view model gives
        // false.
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

        // Enter is ignored while busy, so a second activation can't start; Escape above works
        // regardless.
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
