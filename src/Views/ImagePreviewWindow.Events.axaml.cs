/*
 * Handles the preview window's input and lifetime events: dragging in a viewport moves one pan
 * vector shared by the views, Escape closes the window, and closing stops playback and loading and
 * disposes their resources. A drag is tracked through _dragViewport, which these handlers check
 * and clear.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using Material.Icons.Avalonia;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Views
{
    public partial class ImagePreviewWindow : Window
    {
        private void Viewport_PointerMoved(object? sender, PointerEventArgs e)
        {
            // Only the viewport that started the drag moves the pan, so moves with no active drag
            // are ignored.
            if (sender is not Control viewport || !ReferenceEquals(_dragViewport, viewport))
            {
                return;
            }

            // Moves without the left button held are ignored, but the drag stays active.
            if (!e.GetCurrentPoint(viewport).Properties.IsLeftButtonPressed)
            {
                return;
            }

            var position = e.GetPosition(viewport);
            // The pan at drag start plus the pointer's offset since then, e.g. start pan (10,0),
            // start point (100,50) and pointer (130,40) give (40,-10).
            _sharedPan = new Vector(
                _dragStartPan.X + (position.X - _dragStartPoint.X),
                _dragStartPan.Y + (position.Y - _dragStartPoint.Y));
            ApplySharedPan();
            e.Handled = true;
        }

        private void Viewport_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_dragViewport is null)
            {
                return;
            }

            // Releasing capture and clearing _dragViewport ends the drag.
            e.Pointer.Capture(null);
            _dragViewport = null;
            e.Handled = true;
        }

        private void Viewport_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // Ends the drag when capture is lost without a release.
            _dragViewport = null;
        }

        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void OnClosed(object? sender, System.EventArgs e)
        {
            _originalAnimationTimer.Stop();
            _processedAnimationTimer.Stop();
            // Cancel comes before disposing its source, since cancelling a disposed source throws.
            _loadCancellation.Cancel();
            _originalAnimationDecoder?.Dispose();
            _processedAnimationDecoder?.Dispose();
            _originalAnimationFrame?.Bitmap.Dispose();
            _processedAnimationFrame?.Bitmap.Dispose();
            _loadCancellation.Dispose();
            _originalData?.Dispose();
            _processedData?.Dispose();
        }

        private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty)
            {
                UpdateWindowChromeState();
            }
        }
    }
}
