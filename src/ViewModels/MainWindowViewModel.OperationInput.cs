using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Threading;
using PicSmaller.Models;
using ImageMagick.Formats;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{

    /// <summary>
    /// Describes the input handed to the optimizer for a single file.
    /// </summary>
    private sealed record OperationInput(
        string Path,
        string Format,
        string Dimensions,
        long Bytes,
        bool IsAnimated,
        ImageContentMapping? ContentMapping,
        ProcessedResultSnapshot PreviousResult);
}
