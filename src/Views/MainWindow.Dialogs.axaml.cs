/*
 * Window event handlers for saving all files, previewing a processed file, and adding files by
 * drag-and-drop or Ctrl+V, plus the helpers that show every modal dialog. All dialogs go through
 * ShowAppDialogAsync, which copies the window's flow direction and wraps the modal call in the
 * overlay helpers. Those helpers share the _modalOverlayDepth counter, so the overlay stays
 * visible until the last open dialog closes. Save-all runs its checks in a fixed order:
 * interaction state, entitlement, folder choice, conflict confirmation, then saving.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PicSmaller.Services;
using PicSmaller.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PicSmaller.Views
{
    public partial class MainWindow : Window
    {

        private async void SaveAllAsButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel { CanInteractWithFiles: true } viewModel)
            {
                return;
            }

            // The entitlement is checked before the folder picker opens, so a user without it is
            // never asked for a folder.
            if (!await viewModel.EnsureEntitlementAsync(Models.LicenseEntitlement.SaveAll))
            {
                return;
            }

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = viewModel.SelectOutputFolderTitleText,
                AllowMultiple = false
            });

            // Only the first picked folder is used. A cancelled picker gives an empty list and a
            // folder without a local path gives null, and in both cases the method ends without
            // saving.
            var outputPath = folders.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // The confirmation appears only when the view model reports conflicts in that
                // folder; otherwise saving starts at once.
                if (viewModel.HasSaveAllAsConflicts(outputPath))
                {
                    var confirmed = await this.ShowAppDialogAsync<bool>(new ConfirmationDialog(
                        viewModel.SaveAllConflictTitleText,
                        viewModel.SaveAllConflictMessageText,
                        viewModel.SaveAllConflictConfirmText,
                        viewModel.CancelText,
                        ConfirmationDialogTone.Standard));
                    // Any result other than true cancels the save.
                    if (!confirmed)
                    {
                        return;
                    }
                }

                await viewModel.SaveAllAsAsync(outputPath);
            }
        }

        private async void PreviewFileButton_Click(object? sender, RoutedEventArgs e)
        {
            // The item comes from the button's Tag; a busy item or one without previewable
            // processed output opens nothing.
            if (DataContext is not MainWindowViewModel viewModel
                || sender is not Button { Tag: Models.ImageFileItem item }
                || item.IsBusy
                || !item.CanPreviewProcessedOutput)
            {
                return;
            }

            var previewWindow = new ImagePreviewWindow(
                item.Name,
                item.LocalPath,
                item.ProcessedLocalPath,
                item.ProcessedContentMapping,
                new ImagePreviewWindowText(
                    viewModel.PreviewWindowTitleText,
                    viewModel.PreviewOriginalText,
                    viewModel.PreviewProcessedText,
                    viewModel.PreviewLoadingText,
                    viewModel.PreviewLoadFailedText,
                    viewModel.PreviewDimensionsFormatText,
                    viewModel.PreviewSizeFormatText,
                    viewModel.PreviewZoomFormatText,
                    viewModel.PreviewFitText,
                    viewModel.PreviewZoomInText,
                    viewModel.PreviewZoomOutText,
                    viewModel.MinimizeWindowText,
                    viewModel.MaximizeWindowText,
                    viewModel.RestoreWindowText,
                    viewModel.CloseWindowText,
                    viewModel.EnterFullScreenWindowText,
                    viewModel.ExitFullScreenWindowText));
            // Awaiting keeps the modal overlay up until the preview window closes.
            await ShowAppDialogAsync(previewWindow);
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            var canDrop = DataContext is MainWindowViewModel { CanInteractWithFiles: true };
            // Copy is offered only when interaction is allowed and the drag carries files; every
            // other case shows None.
            e.DragEffects = canDrop && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object? sender, DragEventArgs e)
        {
            // The interaction state is checked again on drop, because it may have changed since
            // the drag-over.
            if (DataContext is MainWindowViewModel { CanInteractWithFiles: true } && e.DataTransfer.TryGetFiles() is { } storageItems)
            {
                await AddStorageItemsAsync(storageItems);
            }

            e.Handled = true;
        }

        private async void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // HasFlag only requires Control to be set, so Ctrl+Shift+V also reaches the paste
            // path.
            if (DataContext is not MainWindowViewModel { CanInteractWithFiles: true }
                || e.Key != Key.V
                || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                return;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            // If the clipboard holds no files, the event is left unhandled.
            if (await clipboard.TryGetFilesAsync() is { } storageItems)
            {
                await AddStorageItemsAsync(storageItems);
                e.Handled = true;
            }
        }

        private async Task AddStorageItemsAsync(IEnumerable<IStorageItem> storageItems)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            // Items without a local path are dropped. For example, three items where one yields
            // null become two paths. A list that ends up empty is still passed on.
            var paths = storageItems
                .Select(item => item.TryGetLocalPath())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!)
                .ToList();

            await viewModel.AddImageFilesAsync(paths);
        }

        private async Task<bool> ShowOverwriteSaveWarningAsync(MainWindowViewModel viewModel)
        {
            // Danger tone marks overwriting as destructive, unlike the Standard tone of the
            // save-all conflict prompt.
            var dialog = new ConfirmationDialog(
                viewModel.OverwriteSaveWarningTitleText,
                viewModel.OverwriteSaveWarningMessageText,
                viewModel.OverwriteSaveConfirmText,
                viewModel.CancelText,
                ConfirmationDialogTone.Danger);
            return await this.ShowAppDialogAsync<bool>(dialog);
        }

        private async Task<bool> ShowModelDownloadDialogAsync(
            MainWindowViewModel viewModel,
            Models.ModelFeature feature,
            string qualityMode)
        {
            // The current progress is read before the dialog opens, so the dialog can start from
            // assets that were already partly downloaded.
            var downloadViewModel = viewModel.CreateModelDownloadDialogViewModel(feature, qualityMode);
            var initialProgress = viewModel.GetModelDownloadProgress(feature, qualityMode);
            var dialog = new ModelDownloadDialog(
                downloadViewModel,
                (progress, cancellationToken) => viewModel.DownloadModelAssetsAsync(
                    feature,
                    qualityMode,
                    progress,
                    cancellationToken),
                initialProgress);
            return await this.ShowAppDialogAsync<bool>(dialog);
        }

        internal Task<TResult> ShowAppDialogAsync<TResult>(Window dialog)
        {
            // Copying FlowDirection makes a right-to-left window open its dialogs right-to-left as
            // well.
            dialog.FlowDirection = FlowDirection;
            return ShowWithModalOverlayAsync(() => dialog.ShowDialog<TResult>(this));
        }

        private Task ShowAppDialogAsync(Window dialog)
        {
            dialog.FlowDirection = FlowDirection;
            // Non-generic variant for windows whose result is not needed.
            return ShowWithModalOverlayAsync(() => dialog.ShowDialog(this));
        }

        /// <summary>
        /// A build with an update server checks once after the window opens and offers a newer
        /// version in the update dialog; a failed check is silent, as the next start checks again.
        /// </summary>
        private async Task CheckForSoftwareUpdateAsync()
        {
            try
            {
                // A build with no update service, a missing view model or no newer version returns
                // quietly at this step.
                if (DataContext is not MainWindowViewModel viewModel
                    || SoftwareUpdateService.CreateDefault() is not { } updateService
                    || await updateService.CheckForUpdateAsync(CancellationToken.None) is not { } update)
                {
                    return;
                }

                await ShowAppDialogAsync(new SoftwareUpdateDialog(
                    updateService,
                    update,
                    viewModel.CreateSoftwareUpdateDialogText(),
                    updateService.GetDownloadedInstallerPath(update),
                    updateService.GetSavedProgress(update)));
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
                or JsonException or InvalidOperationException)
            {
            }
        }

        private async Task<TResult> ShowWithModalOverlayAsync<TResult>(Func<Task<TResult>> showModalAsync)
        {
            // The overlay is shown before the modal opens and hidden in finally, so a dialog that
            // throws cannot leave the window dimmed.
            ShowModalOverlay();
            try
            {
                return await showModalAsync();
            }
            finally
            {
                HideModalOverlay();
            }
        }

        private async Task ShowWithModalOverlayAsync(Func<Task> showModalAsync)
        {
            ShowModalOverlay();
            try
            {
                await showModalAsync();
            }
            finally
            {
                HideModalOverlay();
            }
        }

        private void ShowModalOverlay()
        {
            // The counter supports nested dialogs. With two open, the depth is 2; closing one
            // leaves 1 and the overlay stays visible.
            _modalOverlayDepth++;
            ModalOverlay.IsVisible = true;
        }

        private void HideModalOverlay()
        {
            // Clamping at zero keeps an extra hide from driving the depth negative, which would
            // hide the overlay for the next dialog.
            _modalOverlayDepth = Math.Max(0, _modalOverlayDepth - 1);
            ModalOverlay.IsVisible = _modalOverlayDepth > 0;
        }
    }
}
