/*
 * A dialog window shows a MembershipDialogViewModel, taking the copy button's tooltip and
 * accessible name from the view model's text. It focuses the primary button when opened and closes
 * on Escape or Enter. After the data context changes while the dialog is visible, it recenters
 * over its owner on the next layout pass. Copying the identifier swaps icons and tooltip for 1.5
 * seconds; a newer copy or closing cancels that wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class MembershipDialog : Window
{
    /// <summary>
    /// Holds the timer of the latest copy feedback, so a new copy or closing can cancel the earlier
    /// wait.
    /// </summary>
    private CancellationTokenSource? _copyFeedbackCancellation;
    private bool _recenterAfterLayout;

    public MembershipDialog()
    {
        InitializeComponent();
    }

    public MembershipDialog(MembershipDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        ToolTip.SetTip(CloseButton, viewModel.CloseText);
        AutomationProperties.SetName(CloseButton, viewModel.CloseText);
        ToolTip.SetTip(CopyIdentifierButton, viewModel.CopyIdentifierText);
        AutomationProperties.SetName(CopyIdentifierButton, viewModel.CopyIdentifierText);
        Opened += (_, _) => PrimaryButton.Focus();
        Closed += (_, _) => _copyFeedbackCancellation?.Cancel();
        // Recentering waits for layout so the new content's size is used; while hidden, nothing is
        // flagged.
        DataContextChanged += (_, _) => _recenterAfterLayout = IsVisible;
        LayoutUpdated += (_, _) =>
        {
            if (_recenterAfterLayout)
            {
                // Cleared first so each data context change recenters once, not on every later
                // layout pass.
                _recenterAfterLayout = false;
                CenterOnOwner();
            }
        };
    }

    private void CenterOnOwner()
    {
        if (Owner is not Window owner)
        {
            return;
        }

        // ClientSize is in device-independent units but Position is in pixels, hence the scaling:
        // owner 800 wide, dialog 400, scaling 1.5 gives an offset of 300 pixels.
        var renderScaling = owner.RenderScaling;
        Position = new PixelPoint(
            owner.Position.X + (int)Math.Round((owner.ClientSize.Width - ClientSize.Width) * renderScaling / 2),
            owner.Position.Y + (int)Math.Round((owner.ClientSize.Height - ClientSize.Height) * renderScaling / 2));
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void CopyIdentifierButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MembershipDialogViewModel viewModel
            || string.IsNullOrWhiteSpace(viewModel.IdentifierValue)
            || Clipboard is null)
        {
            return;
        }

        await Clipboard.SetTextAsync(viewModel.IdentifierValue);
        // Cancelling the previous wait stops the earlier click from restoring the icons, so a
        // quick second copy keeps the copied state for a full 1.5 seconds.
        _copyFeedbackCancellation?.Cancel();
        var feedbackCancellation = new CancellationTokenSource();
        _copyFeedbackCancellation = feedbackCancellation;

        CopyIdentifierIcon.IsVisible = false;
        IdentifierCopiedIcon.IsVisible = true;
        ToolTip.SetTip(CopyIdentifierButton, viewModel.IdentifierCopiedText);
        AutomationProperties.SetName(CopyIdentifierButton, viewModel.IdentifierCopiedText);
        ToolTip.SetIsOpen(CopyIdentifierButton, true);

        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1500), feedbackCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer copy or closing took over, so the icons and tooltip are left as they are.
            return;
        }

        ToolTip.SetIsOpen(CopyIdentifierButton, false);
        CopyIdentifierIcon.IsVisible = true;
        IdentifierCopiedIcon.IsVisible = false;
        ToolTip.SetTip(CopyIdentifierButton, viewModel.CopyIdentifierText);
        AutomationProperties.SetName(CopyIdentifierButton, viewModel.CopyIdentifierText);
    }

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape ||
            (e.Key is Key.Enter && !CopyIdentifierButton.IsFocused))
        {
            Close();
            e.Handled = true;
        }
    }
}
