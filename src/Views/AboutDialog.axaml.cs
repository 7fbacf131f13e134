using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class AboutDialog : Window
{
    /// <summary>
    /// The parameterless constructor is required by Avalonia's XAML loader and
    /// previewer; the parameterized constructor delegates to it.
    /// </summary>
    public AboutDialog()
    {
        InitializeComponent();
    }

    public AboutDialog(AboutDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Apply the localized tooltip and accessible names.
        ToolTip.SetTip(CloseButton, viewModel.CloseText);
        AutomationProperties.SetName(CloseButton, viewModel.CloseText);
        AutomationProperties.SetName(EmailButton, viewModel.EmailAddress);
        AutomationProperties.SetName(WebsiteButton, viewModel.WebsiteLabel);

        // Focus the OK (primary) button when the dialog opens so Enter dismisses
        // and the title-bar close affordance is not the obvious default action.
        Opened += (_, _) => PrimaryButton.Focus();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag; the window has no system title bar, so this is the
        // only way to move it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void EmailButton_Click(object? sender, RoutedEventArgs e)
    {
        // The DataContext check covers the parameterless constructor, which leaves no view model
        // set.
        if (DataContext is AboutDialogViewModel vm)
        {
            OpenExternal("mailto:" + vm.EmailAddress);
        }
    }

    private void WebsiteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AboutDialogViewModel vm)
        {
            OpenExternal(vm.WebsiteUri);
        }
    }

    /// <summary>
    /// Opens the given URI in the platform's default handler. On macOS the
    /// system /usr/bin/open utility is used; on other platforms the URI is
    /// started through the shell. A failure shows the error text.
    /// </summary>
    /// <param name="uri">Absolute URI with scheme (mailto:, https:).</param>
    private void OpenExternal(string uri)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // open receives the URI as its single argument and picks the default app itself,
                // so the shell is not needed here.
                Process.Start(new ProcessStartInfo("/usr/bin/open", uri)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            else
            {
                // UseShellExecute must be true so the OS resolves the mailto:/https: scheme to its
                // registered handler; with it false, Process.Start would try to run the URI as an
                // executable.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            // Hiding the error on success clears a message left by an earlier failed attempt.
            OpenLinkErrorText.IsVisible = false;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            OpenLinkErrorText.IsVisible = true;
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Handled on the Window, so Enter closes even when a contact button has focus instead of
    /// activating it.
    /// </summary>
    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape or Key.Enter)
        {
            Close();
            e.Handled = true;
        }
    }
}
