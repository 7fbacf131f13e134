using Avalonia.Controls;

namespace PicSmaller.Views;

/// <summary>
/// Tone of a confirmation dialog, either Standard or Danger.
/// </summary>
public enum ConfirmationDialogTone
{
    Standard,
    Danger
}
