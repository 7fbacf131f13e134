/*
 * Runs a settings window that edits a draft of the app's settings: the language, a temporary base
 * folder, whether to save the last operation's settings, and continuous processing. The full
 * constructor fills the labels, accessibility names and tooltips from a text bundle, and it loads
 * the draft values into the controls. Turning on continuous processing may first run an activation
 * dialog. Saving builds a new draft from the controls and hands it to a callback: a null or blank
 * result closes the window with true, and any other result is shown as an error. Cancel and Escape
 * close the window with false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Builds the activation dialog; when null, checking continuous processing never asks for
    /// activation.
    /// </summary>
    private readonly Func<ActivationDialog>? _createActivationDialog;
    /// <summary>
    /// While true, the continuous processing option is styled as needing membership; it is cleared
    /// only when the activation dialog returns true.
    /// </summary>
    private bool _continuousProcessingRequiresActivation;
    /// <summary>
    /// The default callback returns null, so a dialog made with the parameterless constructor
    /// closes with true on Save.
    /// </summary>
    private readonly Func<AppSettingsDraft, string?> _applySettings = _ => null;
    private SettingsDialogText _text = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty);

    /// <summary>
    /// Loads only the XAML, so every field keeps its default value.
    /// </summary>
    public SettingsDialog()
    {
        InitializeComponent();
    }

    public SettingsDialog(
        AppSettingsDraft draft,
        IReadOnlyList<SupportedLanguage> languageOptions,
        SettingsDialogText text,
        Func<AppSettingsDraft, string?> applySettings,
        bool continuousProcessingRequiresActivation,
        Func<ActivationDialog>? createActivationDialog)
        : this()
    {
        _text = text;
        _applySettings = applySettings;
        _continuousProcessingRequiresActivation = continuousProcessingRequiresActivation;
        _createActivationDialog = createActivationDialog;
        Title = text.Title;
        DialogTitleText.Text = text.Title;
        LanguageLabelText.Text = text.Language;
        TemporaryFolderLabelText.Text = text.TemporaryFolder;
        ChooseFolderButtonText.Text = text.ChooseFolder;
        SaveLastOperationSettingsCheckBox.Content = text.SaveLastOperationSettings;
        ContinuousProcessingTextBlock.Text = text.ContinuousProcessing;
        ContinuousProcessingDescriptionTextBlock.Text = text.ContinuousProcessingDescription;
        SaveButton.Content = text.Save;
        CancelButton.Content = text.Cancel;

        LanguageComboBox.ItemsSource = languageOptions;
        // Matches the draft's language code without regard to case, so "EN" selects the "en"
        // option; with no match it falls back to "en", and First throws if the list has no "en"
        // option.
        LanguageComboBox.SelectedItem = languageOptions.FirstOrDefault(option =>
                                           string.Equals(option.Code, draft.Language, StringComparison.OrdinalIgnoreCase))
                                       ?? languageOptions.First(option => option.Code == "en");
        TemporaryFolderTextBlock.Text = draft.TemporaryBasePath;
        SaveLastOperationSettingsCheckBox.IsChecked = draft.SaveLastOperationSettings;
        ContinuousProcessingCheckBox.IsChecked = draft.ContinuousProcessing;
        UpdateContinuousProcessingActivationState();
        AutomationProperties.SetName(LanguageComboBox, text.Language);
        // The screen reader name joins the label and the current path, for example "Folder:
        // /tmp/x".
        AutomationProperties.SetName(TemporaryFolderContainer, $"{text.TemporaryFolder}: {draft.TemporaryBasePath}");
        AutomationProperties.SetName(ChooseFolderButton, text.ChooseFolder);
        AutomationProperties.SetName(OpenFolderButton, text.OpenFolder);
        AutomationProperties.SetName(CloseButton, text.Close);
        ToolTip.SetTip(TemporaryFolderContainer, draft.TemporaryBasePath);
        ToolTip.SetTip(OpenFolderButton, text.OpenFolder);
        ToolTip.SetTip(CloseButton, text.Close);
        // The open-folder button is enabled only if the folder already exists on disk.
        UpdateOpenFolderState();
        // Focus starts on Cancel; Dialog_KeyDown leaves Enter alone while a button has focus.
        Opened += (_, _) => CancelButton.Focus();
    }

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void ChooseFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = _text.SelectTemporaryFolderTitle
        });
        // A cancelled picker or a folder with no local path gives null, and the method returns
        // without changing anything.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        TemporaryFolderTextBlock.Text = path;
        AutomationProperties.SetName(
            TemporaryFolderContainer,
            $"{_text.TemporaryFolder}: {path}");
        ToolTip.SetTip(TemporaryFolderContainer, path);
        // Clears any error left by an earlier failed save or open.
        HideValidationError();
        UpdateOpenFolderState();
        ChooseFolderButton.Focus();
    }

    private void OpenFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        // An empty path makes CreateDirectory throw ArgumentException, which shows the
        // invalid-folder message; exception types not in the filter propagate.
        var path = TemporaryFolderTextBlock.Text ?? string.Empty;
        try
        {
            // Creates the folder first, so a path that does not exist yet can still be opened.
            Directory.CreateDirectory(path);
            if (OperatingSystem.IsMacOS())
            {
                // On macOS the path goes to "open" as its own argument, so spaces in it need no
                // quoting.
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = false, ArgumentList = { path } })?.Dispose();
            }
            else
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true })?.Dispose();
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or System.ComponentModel.Win32Exception)
        {
            ShowValidationError(_text.TemporaryFolderInvalid);
        }
    }

    private async void ContinuousProcessingCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        // Acts only when the box has just been checked, activation is still required, and a
        // factory exists; unchecking the box, or checking it once activated, does nothing here.
        if (ContinuousProcessingCheckBox.IsChecked != true
            || !_continuousProcessingRequiresActivation
            || _createActivationDialog is null)
        {
            return;
        }

        var activated = await _createActivationDialog().ShowDialog<bool>(this);
        // A failed or dismissed activation unchecks the box again; a success removes the
        // requirement for the rest of the dialog's life.
        _continuousProcessingRequiresActivation = !activated;
        if (_continuousProcessingRequiresActivation)
        {
            ContinuousProcessingCheckBox.IsChecked = false;
        }

        UpdateContinuousProcessingActivationState();
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no language selected, Save does nothing.
        if (LanguageComboBox.SelectedItem is not SupportedLanguage language)
        {
            return;
        }

        var draft = new AppSettingsDraft(
            language.Code,
            TemporaryFolderTextBlock.Text ?? string.Empty,
            SaveLastOperationSettingsCheckBox.IsChecked == true,
            ContinuousProcessingCheckBox.IsChecked == true);

        // The callback validates and applies the draft; a null or whitespace result means success.
        var validationError = _applySettings(draft);
        if (string.IsNullOrWhiteSpace(validationError))
        {
            Close(true);
            return;
        }

        ShowValidationError(validationError);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void Dialog_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
            return;
        }

        // Enter saves unless the language drop-down is open or a button has focus.
        if (e.Key == Key.Enter && !LanguageComboBox.IsDropDownOpen && FocusManager?.GetFocusedElement() is not Button)
        {
            SaveButton_Click(SaveButton, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Directory.Exists returns false for a null or empty path, so the button stays disabled.
    /// </summary>
    private void UpdateOpenFolderState() => OpenFolderButton.IsEnabled = Directory.Exists(TemporaryFolderTextBlock.Text);

    private void ShowValidationError(string message)
    {
        ValidationErrorText.Text = message;
        ValidationErrorText.IsVisible = true;
    }

    private void HideValidationError()
    {
        ValidationErrorText.Text = string.Empty;
        ValidationErrorText.IsVisible = false;
    }

    private void UpdateContinuousProcessingActivationState()
    {
        // Sets or clears the same style class on the option and the checkbox, and shows the badge
        // only while activation is needed.
        ContinuousProcessingOption.Classes.Set("membershipRequired", _continuousProcessingRequiresActivation);
        ContinuousProcessingCheckBox.Classes.Set("membershipRequired", _continuousProcessingRequiresActivation);
        ContinuousProcessingMembershipBadge.IsVisible = _continuousProcessingRequiresActivation;
    }
}
