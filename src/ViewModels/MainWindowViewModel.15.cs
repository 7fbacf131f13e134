using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PicSmaller.Models;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel
{
    public string GifTitle => _localization["FileType.GIF"];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGifLossyOptions))]
    private bool _gifLossless;
    [ObservableProperty]
    private double _gifColors;
    [ObservableProperty]
    private double _gifLossy;
    public string GifLosslessText => _localization["ImageCompressionSettings.Lossless"];
    public string GifLosslessHintText => _localization["ImageCompressionSettings.GifLosslessHint"];
    /// <summary>
    /// These Has... properties read _compressionFormat but raise no change notification here, so
    /// they only refresh when notified from elsewhere.
    /// </summary>
    public bool HasGifCompressionOptions => _imageCompression.AnimatedImageFormats.Has(_compressionFormat);
    /// <summary>
    /// Lossy settings are hidden when lossless is on; the NotifyPropertyChangedFor on GifLossless
    /// keeps this in step.
    /// </summary>
    public bool HasGifLossyOptions => !GifLossless && HasGifCompressionOptions;
    public string GifColorsText => _localization["ImageCompressionSettings.GifColors"];
    public string GifLossyText => _localization["ImageCompressionSettings.GifLossy"];

    public string WebpTitle => _localization["FileType.WEBP"];
    public bool HasWebpCompressionOptions => _imageCompression.AnyImageHasOptionsFormats.Has(_compressionFormat);
    /// <summary>
    /// Same rule as GIF: turning lossless on hides the quality slider through the notification on
    /// WebpLossless.
    /// </summary>
    public bool HasWebpLossyCompressionOptions => !WebpLossless && HasWebpCompressionOptions;
    [ObservableProperty]
    private double _webpQuality;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWebpLossyCompressionOptions))]
    private bool _webpLossless;
    public string LosslessText => _localization["ImageCompressionSettings.Lossless"];

    public string AvifTitle => _localization["FileType.AVIF"];
    public bool HasAvifCompressionOptions => _imageCompression.AnyImageFormatAndAlphaSupport.Has(_compressionFormat);
    public bool HasAvifLossyCompressionOptions => !AvifLossless && HasAvifCompressionOptions;
    [ObservableProperty]
    private double _avifQuality;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvifLossyCompressionOptions))]
    private bool _avifLossless;

    public string HeifTitle => _localization["FileType.HEIF"];
    public bool HasHeifCompressionOptions => _imageCompression.AnyHasQualityFormats.Has(_compressionFormat);
    [ObservableProperty]
    private double _heifQuality;

    public string JxlTitle => _localization["FileType.JXL"];
    public bool HasJxlCompressionOptions => _imageCompression.AnyHasQualityFormats.Has(_compressionFormat);
    [ObservableProperty]
    private double _jxlQuality;

    public string TiffTitle => _localization["FileType.TIFF"];
    public bool HasTiffCompressionOptions => _imageCompression.AnyHasQualityFormats.Has(_compressionFormat);
    public string CompressionText => _localization["ImageCompressionSettings.Compression"];

    [RelayCommand]
    private void SetTiffCompression(string compression)
    {
        // Setting TiffCompression does not notify HasTiffJpegQualityOption on its own, so the next
        // line raises it; skipping it would leave the quality slider showing or hidden for the
        // previous compression.
        TiffCompression = compression;
        OnPropertyChanged(nameof(HasTiffJpegQualityOption));
    }

    /// <summary>
    /// Each option button gets its brushes from whether its own string matches TiffCompression, so
    /// the strings here must equal the command parameters the buttons pass, or no button
    /// highlights.
    /// </summary>
    public IBrush? DeflateTiffCompressionBackground => ActivityButtonBackground(TiffCompression == "deflate");
    public IBrush? DeflateTiffCompressionForeground => ActivityButtonForeground(TiffCompression == "deflate");
    public IBrush? DeflateTiffCompressionHoverBackground => ActivityButtonHoverBackground(TiffCompression == "deflate");
    public string TiffCompressionDeflateText => _localization["ImageCompressionSettings.Deflate"];

    public IBrush? LzwTiffCompressionBackground => ActivityButtonBackground(TiffCompression == "lzw");
    public IBrush? LzwTiffCompressionForeground => ActivityButtonForeground(TiffCompression == "lzw");
    public IBrush? LzwTiffCompressionHoverBackground => ActivityButtonHoverBackground(TiffCompression == "lzw");
    public string TiffCompressionLzwText => _localization["ImageCompressionSettings.Lzw"];

    public IBrush? JpegTiffCompressionBackground => ActivityButtonBackground(TiffCompression == "jpeg");
    public IBrush? JpegTiffCompressionForeground => ActivityButtonForeground(TiffCompression == "jpeg");
    public IBrush? JpegTiffCompressionHoverBackground => ActivityButtonHoverBackground(TiffCompression == "jpeg");
    public string TiffCompressionJpegText => _localization["ImageCompressionSettings.Jpeg"];
    /// <summary>
    /// The JPEG quality slider shows only when the target format supports it and the selected TIFF
    /// compression is "jpeg"; SetTiffCompression raises the change for this property by hand
    /// because it depends on TiffCompression.
    /// </summary>
    public bool HasTiffJpegQualityOption => _imageCompression.TiffHasQualityOptionFormats.Has(_compressionFormat) && TiffCompression == "jpeg";
    public string TiffQualityText => _localization["ImageCompressionSettings.Quality"];
    [ObservableProperty]
    private double _tiffQuality;

    public string PdfTitle => _localization["FileType.PDF"];
    public bool HasPdfCompressionOptions => _imageCompression.AnyHasQualityFormats.Has(_compressionFormat);
    public string PdfImageQualityText => _localization["ImageCompressionSettings.ImageQuality"];
    [ObservableProperty]
    private double _pdfImageQuality;
    public string PdfCompressionHintText => _localization["ImageCompressionSettings.PdfCompressionHint"];
    /// <summary>
    /// Read through on every access, so a change in activation state shows only after a change
    /// notification for this property.
    /// </summary>
    public bool PdfCompressionNeedsLicenseActivation => _imageCompression.PdfCompressionLicenseNeedsActivation;

    public string ResizeMethodText => _localization["ResizeSettings.ResizeMethod"];
    [RelayCommand]
    private void SetResizeMethod(string? method)
    {
        // HasResizeFitHeight and HasResizeFitWidth depend on ResizeMethod and are re-announced
        // here; without these calls the dependent inputs keep the state of the previous method.
        ResizeMethod = method;
        OnPropertyChanged(nameof(HasResizeFitHeight));
        OnPropertyChanged(nameof(HasResizeFitWidth));
    }
    /// <summary>
    /// As with TIFF, highlighting relies on an exact, case-sensitive match between ResizeMethod and
    /// these strings.
    /// </summary>
    public IBrush? FitWidthResizeMethodBackground => ActivityButtonBackground(ResizeMethod == "fitWidth");
    public IBrush? FitWidthResizeMethodForeground => ActivityButtonForeground(ResizeMethod == "fitWidth");
    public IBrush? FitWidthResizeMethodHoverBackground => ActivityButtonHoverBackground(ResizeMethod == "fitWidth");
    public string ResizeFitWidthText => _localization["ResizeSettings.ChangeWidthToMatch"];

    public IBrush? FitHeightResizeMethodBackground => ActivityButtonBackground(ResizeMethod == "fitHeight");
    public IBrush? FitHeightResizeMethodForeground => ActivityButtonForeground(ResizeMethod == "fitHeight");
    public IBrush? FitHeightResizeMethodHoverBackground => ActivityButtonHoverBackground(ResizeMethod == "fitHeight");
    public string ResizeFitHeightText => _localization["ResizeSettings.ChangeHeightToMatch"];
}
