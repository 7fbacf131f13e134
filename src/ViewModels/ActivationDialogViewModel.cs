/*
 * Holds the bindable state of a license activation dialog: the entered code, a status message, the
 * primary button's label and enablement, and busy, success and error flags. Callers move it
 * between states with ShowActivating, ShowSucceeded and the ShowError overloads. Each of these
 * sets all the flags together, so at most one of busy, success or error is true.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PicSmaller.ViewModels;

public sealed partial class ActivationDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _licenseCode = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _primaryButtonText;

    [ObservableProperty]
    private bool _isPrimaryButtonEnabled = true;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isSuccessful;

    [ObservableProperty]
    private bool _hasError;

    public ActivationDialogViewModel(ActivationDialogText text, bool isOnlineActivationConfigured)
    {
        Text = text;
        PrimaryButtonText = text.Activate;
        // Without online activation, the dialog opens in an error state with the button disabled.
        // Only a later ShowActivating, ShowSucceeded or ShowError call changes that.
        if (!isOnlineActivationConfigured)
        {
            StatusText = text.ConfigurationUnavailable;
            HasError = true;
            IsPrimaryButtonEnabled = false;
        }
    }

    public ActivationDialogText Text { get; }

    public void ShowRequired()
    {
        ShowError(Text.Required);
    }

    public void ShowActivating()
    {
        StatusText = Text.Activating;
        PrimaryButtonText = Text.Activating;
        // The button stays disabled until ShowSucceeded or an error state enables it again.
        IsPrimaryButtonEnabled = false;
        IsBusy = true;
        IsSuccessful = false;
        HasError = false;
    }

    public void ShowSucceeded()
    {
        StatusText = Text.Success;
        PrimaryButtonText = Text.Complete;
        IsPrimaryButtonEnabled = true;
        IsBusy = false;
        IsSuccessful = true;
        HasError = false;
    }

    public void ShowError(int errorCode)
    {
        // Codes 21001 to 21005 get their own messages; any other code, such as 500, shows the
        // network message.
        string message = errorCode switch
        {
            21001 => Text.Unavailable,
            21002 => Text.Deadline,
            21003 => Text.Expired,
            21004 => Text.DeviceLimit,
            21005 => Text.DeviceBlocked,
            _ => Text.Network
        };
        ShowError(message);
    }

    public void ShowNetworkError()
    {
        ShowError(Text.Network);
    }

    private void ShowError(string message)
    {
        StatusText = message;
        // Puts back the Activate label that ShowActivating replaced, so the re-enabled button can
        // start another attempt.
        PrimaryButtonText = Text.Activate;
        IsPrimaryButtonEnabled = true;
        IsBusy = false;
        IsSuccessful = false;
        HasError = true;
    }
}
