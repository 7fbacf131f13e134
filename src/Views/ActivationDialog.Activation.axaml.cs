/*
 * Runs one license activation attempt from the dialog. It normalizes the entered code, passes it
 * to the `_activateAsync` delegate with a new cancellation source, and maps the result or
 * exception onto view-model states. While `_activationCancellation` is set, further calls return
 * at once.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Avalonia.Controls;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Views;

public partial class ActivationDialog : Window
{
    private async void PerformActivationAsync()
    {
        // After a successful activation, the next call closes the dialog with a true result
        // instead of activating again.
        if (_viewModel?.IsSuccessful ?? false)
        {
            Close(true);
            return;
        }

        if (_viewModel is null || _activateAsync is null || _activationCancellation is not null) return;

        var code = LicenseApiClient.NormalizeCode(_viewModel.LicenseCode);
        if (string.IsNullOrWhiteSpace(code))
        {
            _viewModel.ShowRequired();
            LicenseCodeInput.Focus();
            return;
        }

        // Writes the normalized code back so the input shows exactly what was sent.
        _viewModel.LicenseCode = code;
        var cancellation = new CancellationTokenSource();
        _activationCancellation = cancellation;
        _viewModel.ShowActivating();

        try
        {
            await _activateAsync(code, cancellation.Token);
            // The dialog may have closed during the await, so the UI is updated only while it is
            // open.
            if (!_isClosed)
            {
                _viewModel.ShowSucceeded();
                PrimaryButton.Focus();
            }
        }
        catch (OperationCanceledException)
        {
            if (!_isClosed)
                _viewModel.ShowNetworkError();
        }
        catch (LicenseApiException ex)
        {
            if (!_isClosed)
            {
                _viewModel.ShowError(ex.Code);
                FocusCodeInput();
            }
        }
        catch (Exception ex) when (ex is
            HttpRequestException or
            CryptographicException or
            InvalidOperationException)
        {
            if (!_isClosed)
            {
                _viewModel.ShowNetworkError();
                FocusCodeInput();
            }
        }
        finally
        {
            // The field is cleared only if it still holds this attempt's source, so a source
            // stored by other code is kept.
            if (ReferenceEquals(_activationCancellation, cancellation))
                _activationCancellation = null;
            cancellation.Dispose();
        }
    }
}
