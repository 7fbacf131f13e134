using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PicSmaller.Views;

/// <summary>
/// Tone of a confirmation dialog, either Standard or Danger.
/// </summary>
public enum ConfirmationDialogTone
{
    Standard,
    Danger
}

/// <summary>
/// Asks the user to confirm an action; the dialog result is true only for the confirm button.
/// </summary>
public partial class ConfirmationDialog : Window
{
    private readonly ConfirmationDialogTone _tone;

    public ConfirmationDialog()
    {
        InitializeComponent();
    }

    public ConfirmationDialog(
        string title,
        string message,
        string confirmText,
        string cancelText,
        ConfirmationDialogTone tone) : this()
    {
        _tone = tone;
        Title = title;
        TitleTextBlock.Text = title;
        MessageTextBlock.Text = message;
        ConfirmButton.Content = confirmText;
        CancelButton.Content = cancelText;
        ToolTip.SetTip(CloseButton, cancelText);
        AutomationProperties.SetName(CloseButton, cancelText);
        // A dangerous action gets the red button and starts with focus on Cancel, so a stray
        // Enter or Space does not confirm it.
        var isDanger = tone == ConfirmationDialogTone.Danger;
        ConfirmButton.Classes.Set("danger", isDanger);
        StandardIcon.IsVisible = !isDanger;
        DangerIcon.IsVisible = isDanger;
        Opened += (_, _) => (isDanger ? CancelButton : ConfirmButton).Focus();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void ConfirmButton_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _tone == ConfirmationDialogTone.Standard)
        {
            Close(true);
            e.Handled = true;
        }
    }
}
