using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PicSmaller.Controls;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.Services.Codecs;
using PicSmaller.Services.Codecs.Pdf;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SysIO = System.IO;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The source generator turns each field into a public property that raises change
    /// notifications. Renaming a field renames its property, so any bindings to the old name stop
    /// updating.
    /// </summary>
    [ObservableProperty] private bool _webpLossless;
    [ObservableProperty] private double _avifQuality;
    [ObservableProperty] private double _avifEffort;
    [ObservableProperty] private bool _avifLossless;
    [ObservableProperty] private double _heifQuality;
    [ObservableProperty] private double _jxlQuality;
    /// <summary>
    /// These string fields are declared nullable but marked NotNull, which promises callers a
    /// non-null value when they read them. Each one must be assigned before anything reads it.
    /// </summary>
    [ObservableProperty, NotNull] private string? _tiffCompression;
    [ObservableProperty] private double _tiffQuality;
    [ObservableProperty] private double _pdfImageQuality;
    [ObservableProperty] private bool _pngLossless;
    [ObservableProperty] private bool _gifLossless;
    [ObservableProperty, NotNull] private string? _jpegChroma;
    [ObservableProperty, NotNull] private string? _compressionMetadata;
    [ObservableProperty] private bool _compressionTargetSizeEnabled;
    /// <summary>
    /// This is kept as text, not a number, so it must be parsed before use. It may be empty or hold
    /// something that is not a number.
    /// </summary>
    [ObservableProperty, NotNull] private string? _compressionTargetSizeKilobytes;
    [ObservableProperty, NotNull] private string? _compressionPreset;
    [ObservableProperty, NotNull] private string? _resizeMethod;
    /// <summary>
    /// The dimensions, ratios and percent below are also text and need the same parsing before use.
    /// </summary>
    [ObservableProperty, NotNull] private string? _resizeWidth;
    [ObservableProperty, NotNull] private string? _resizeHeight;
    [ObservableProperty, NotNull] private string? _resizeShort;
    [ObservableProperty, NotNull] private string? _resizeLong;
    [ObservableProperty, NotNull] private string? _resizeRatioWidth;
    [ObservableProperty, NotNull] private string? _resizeRatioHeight;
    [ObservableProperty] private bool _resizeOnlyShrink;
    [ObservableProperty, NotNull] private string? _resizePercent;
    [ObservableProperty, NotNull] private string? _resizeFit;
    [ObservableProperty, NotNull] private string? _resizeRatioFit;
    [ObservableProperty, NotNull] private string? _resizePadColor;
    [ObservableProperty, NotNull] private string? _resizeResampling;
    [ObservableProperty] private double _resizeQuality;
    [ObservableProperty, NotNull] private string? _resizeMetadata;
    [ObservableProperty, NotNull] private string? _cropPosition;
    [ObservableProperty, NotNull] private string? _cropMode;
    [ObservableProperty, NotNull] private string? _cropRatioPreset;
}
