/*
 * Forwards changes in the view model's observable state to the properties derived from that state.
 * Each partial method runs after its source property changes. It raises PropertyChanged for the
 * dependent read-only properties so bound views re-read them. The adding-files flag and the run
 * flag both go through one shared processing-state handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Math = System.Math;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PicSmaller.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{

    public event EventHandler<string>? RequestOpenPath;

    partial void OnIsAddingFilesChanged(bool value)
    {
        // This shares the processing-state refresh with IsRunAction, so either flag updates
        // whatever depends on work being in progress.
        OnProcessingStateChanged();
    }

    partial void OnActiveFunctionChanged(string value)
    {
        // Every flag, label, size text and panel width that depends on the selected function is
        // re-announced here. A new derived property that reads ActiveFunction must be added to
        // this list, or its bindings keep showing the old value.
        OnPropertyChanged(nameof(IsCompressActive));
        OnPropertyChanged(nameof(IsResizeActive));
        OnPropertyChanged(nameof(IsCropActive));
        OnPropertyChanged(nameof(IsConvertActive));
        OnPropertyChanged(nameof(IsPixelArtActive));
        OnPropertyChanged(nameof(IsWatermarkActive));
        OnPropertyChanged(nameof(IsRemoveWatermarkActive));
        OnPropertyChanged(nameof(IsRemoveBackgroundActive));
        OnPropertyChanged(nameof(IsUpscaleActive));
        OnPropertyChanged(nameof(ActiveFunctionNeedsLicenseActivation));
        OnPropertyChanged(nameof(CanAddPdfForCompression));
        OnPropertyChanged(nameof(ActiveFunctionTitle));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(EmptyStateTitleText));
        OnPropertyChanged(nameof(UploadHintText));
        OnPropertyChanged(nameof(TotalSizeComparisonLabelText));
        OnPropertyChanged(nameof(OriginalTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeText));
        OnPropertyChanged(nameof(ProcessedTotalSizeBrush));
        OnPropertyChanged(nameof(HasTotalSizeChange));
        OnPropertyChanged(nameof(TotalSizeChangeLabelText));
        OnPropertyChanged(nameof(TotalSizeChangeValueText));
        OnPropertyChanged(nameof(HasVisibleOptionsPanel));
        OnPropertyChanged(nameof(OptionsPanelWidth));
        // Validation and each per-function warning are refreshed too, because they also depend on
        // the selected function.
        OnOperationValidationChanged();
        OnConvertFormatWarningChanged();
        OnBackgroundRemovalWarningChanged();
        OnWatermarkRemovalWarningChanged();
        OnUpscalingWarningChanged();
        OnPixelArtWarningChanged();
    }

    partial void OnIsRunActionChanged(bool value)
    {
        OnProcessingStateChanged();
    }

    partial void OnProgressChanged(double value)
    {
        // ProgressText is derived from Progress, so it is re-raised on every progress update.
        OnPropertyChanged(nameof(ProgressText));
    }

    partial void OnProcessedFileCountChanged(int value)
    {
        OnPropertyChanged(nameof(ProcessedFileCountText));
    }
}
