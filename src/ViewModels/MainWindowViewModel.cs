/*
 * Holds the compression, conversion and crop option logic of the main window view model, plus two
 * of its constructors. Preset commands write a bundle of compression values through
 * ApplyCompressionPreset while _isApplyingCompressionPreset is set. That flag tells
 * OnCompressionPresetInputChanged to leave the preset name alone. Once the flag is cleared, a user
 * edit to any preset-driven property relabels the preset as "Custom". CreateCompressionOptions and
 * TryCreateCropOptions turn the bound, loosely typed UI values into clamped option objects for the
 * image services. Invalid text input never throws here; it falls back to defaults or reports
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    public bool IsCompressionPresetEmail => CompressionPreset == "Email";

    public bool IsCompressionPresetArchive => CompressionPreset == "Archive";

    public bool IsCompressionPresetCustom => CompressionPreset == "Custom";

    public bool IsCompressionMetadataAll => CompressionMetadata == "All";

    public bool IsCompressionMetadataColorProfile => CompressionMetadata == "ColorProfile";

    public bool IsCompressionMetadataNone => CompressionMetadata == "None";

    public bool IsJpegChromaAuto => JpegChroma == "Auto";

    public bool IsJpegChromaFull => JpegChroma == "Full";

    public bool HasPngLossyOptions => HasPngCompressionOptions && !PngLossless;

    public bool HasGifLossyOptions => HasGifCompressionOptions && !GifLossless;

    /// <summary>
    /// A disabled target size always counts as valid. When enabled, the text must parse as an int
    /// within the minimum and maximum, so "abc" or an out-of-range number makes this false.
    /// </summary>
    public bool IsCompressionTargetSizeValid =>
        !CompressionTargetSizeEnabled ||
        (int.TryParse(CompressionTargetSizeKilobytes, out var targetSizeKilobytes) &&
         targetSizeKilobytes is >= MinimumTargetSizeKilobytes and <= MaximumTargetSizeKilobytes);

    public string CompressionTargetSizeErrorText =>
        _localizationService.Format("compress.targetSize.range",
            ("min", MinimumTargetSizeKilobytes),
            ("max", MaximumTargetSizeKilobytes));

    /// <summary>
    /// True when no files are loaded, or when at least one ready, error-free file has an input
    /// format the service accepts for target-size compression. The format is normalized and
    /// prefixed with "." before the check.
    /// </summary>
    public bool HasCompressionTargetSizeSupport =>
        !HasFiles || Files.Any(file =>
            file.IsReady && !file.HasError &&
            ImageCompressionService.SupportsTargetSize("." + NormalizeImageFormat(GetCurrentInputFormat(file))));

    [RelayCommand]
    private void SetCompressionPreset(string preset)
    {
        // Unknown preset names are ignored, leaving both the current values and the label
        // untouched.
        if (!CompressionPresets.Contains(preset))
        {
            return;
        }

        // Choosing "Custom" only changes the label; every option keeps its current value.
        if (preset == "Custom")
        {
            CompressionPreset = "Custom";
            return;
        }

        // The flag makes every property change raised during ApplyCompressionPreset skip the
        // switch to "Custom" in OnCompressionPresetInputChanged. Without it, the first value
        // written would overwrite the preset being applied. The finally block clears the flag even
        // if a setter throws.
        _isApplyingCompressionPreset = true;
        try
        {
            ApplyCompressionPreset(preset);
            CompressionPreset = preset;
        }
        finally
        {
            _isApplyingCompressionPreset = false;
        }
    }

    [RelayCommand]
    private void SetCompressionMetadata(string metadata)
    {
        // Any value other than "All" or "None", including null, falls back to "ColorProfile".
        CompressionMetadata = metadata switch
        {
            "All" => "All",
            "None" => "None",
            _ => "ColorProfile"
        };
    }

    [RelayCommand]
    private void SetJpegChroma(string chroma)
    {
        // Anything other than exactly "Full" is stored as "Auto".
        JpegChroma = chroma == "Full" ? "Full" : "Auto";
    }

    /// <summary>
    /// Only Web, Social, Email and Archive change values; any other name does nothing. Properties a
    /// case does not assign keep their previous values. For example, Archive leaves the PNG and GIF
    /// quality and color counts alone because it turns lossless on. Only Archive sets JxlQuality
    /// and TiffCompression, and only Email enables a target size, at "2048" KB.
    /// </summary>
    private void ApplyCompressionPreset(string preset)
    {
        switch (preset)
        {
            case "Web":
                JpegQuality = 80;
                JpegChroma = "Auto";
                PngLossless = false;
                PngQuality = 70;
                PngColors = 256;
                GifLossless = false;
                GifColors = 128;
                GifLossy = 30;
                WebpQuality = 78;
                WebpLossless = false;
                AvifQuality = 55;
                AvifLossless = false;
                HeifQuality = 45;
                CompressionMetadata = "None";
                CompressionTargetSizeEnabled = false;
                break;

            case "Social":
                JpegQuality = 85;
                JpegChroma = "Auto";
                PngLossless = false;
                PngQuality = 75;
                PngColors = 256;
                GifLossless = false;
                GifColors = 128;
                GifLossy = 20;
                WebpQuality = 82;
                WebpLossless = false;
                AvifQuality = 60;
                AvifLossless = false;
                HeifQuality = 50;
                CompressionMetadata = "None";
                CompressionTargetSizeEnabled = false;
                break;

            case "Email":
                JpegQuality = 85;
                JpegChroma = "Auto";
                PngLossless = false;
                PngQuality = 70;
                PngColors = 256;
                GifLossless = false;
                GifColors = 128;
                GifLossy = 30;
                WebpQuality = 80;
                WebpLossless = false;
                AvifQuality = 55;
                AvifLossless = false;
                HeifQuality = 45;
                CompressionMetadata = "None";
                CompressionTargetSizeEnabled = true;
                CompressionTargetSizeKilobytes = "2048";
                break;

            case "Archive":
                JpegQuality = 95;
                JpegChroma = "Full";
                PngLossless = true;
                GifLossless = true;
                WebpQuality = 95;
                WebpLossless = true;
                AvifQuality = 90;
                AvifLossless = true;
                HeifQuality = 85;
                JxlQuality = 95;
                TiffCompression = "deflate";
                CompressionMetadata = "All";
                CompressionTargetSizeEnabled = false;
                break;
        }
    }

    /// <summary>
    /// Relabels the preset as "Custom" after a manual edit. This is skipped while a preset is being
    /// applied or settings are being restored, when the preset is already "Custom", or when the
    /// property is not one that presets control.
    /// </summary>
    private void OnCompressionPresetInputChanged(string propertyName)
    {
        if (_isApplyingCompressionPreset || _isRestoringOperationSettings ||
            CompressionPreset == "Custom" ||
            !CompressionPresetDrivenProperties.Contains(propertyName))
        {
            return;
        }

        CompressionPreset = "Custom";
    }

    /// <summary>
    /// Each numeric option is clamped to its accepted range, for example PNG and GIF colors to
    /// 2–256 and PDF image quality to 30–95. A few positional arguments are fixed constants rather
    /// than bound properties. Target size is only enabled when the entered text is also valid. The
    /// kilobyte value is clamped when it parses, and becomes 500 when it does not (e.g. "abc").
    /// </summary>
    private ImageCompressionOptions CreateCompressionOptions()
    {
        return new ImageCompressionOptions(
            ClampOption(JpegQuality, 1, 100),
            false,
            ClampOption(PngQuality, 1, 100),
            ClampOption(PngColors, 2, 256),
            4,
            false,
            ClampOption(GifColors, 2, 256),
            ClampOption(GifLossy, 0, 200),
            2,
            ClampOption(WebpQuality, 1, 100),
            4,
            WebpLossless,
            ClampOption(AvifQuality, 1, 100),
            4,
            AvifLossless,
            ClampOption(HeifQuality, 1, 100),
            ClampOption(JxlQuality, 1, 100),
            TiffCompression,
            ClampOption(TiffQuality, 1, 100),
            ClampOption(PdfImageQuality, 30, 95))
        {
            PngLossless = PngLossless,
            GifLossless = GifLossless,
            JpegChroma = JpegChroma,
            Metadata = CompressionMetadata,
            TargetSizeEnabled = CompressionTargetSizeEnabled && IsCompressionTargetSizeValid,
            TargetSizeKilobytes = int.TryParse(CompressionTargetSizeKilobytes, out var targetSizeKilobytes)
                ? Math.Clamp(targetSizeKilobytes, MinimumTargetSizeKilobytes, MaximumTargetSizeKilobytes)
                : 500
        };
    }

    /// <summary>
    /// The three recognized outcome keys map to their own localization keys. Any other outcome,
    /// including null, is described by whether the original file was kept.
    /// </summary>
    private static string ResolveCompressionOperationKey(ImageCompressionResult result)
    {
        return result.OutcomeKey switch
        {
            "alreadyOptimized" => "file.operation.alreadyOptimized",
            "targetReached" => "file.operation.targetSizeReached",
            "targetMissed" => "file.operation.targetSizeMissed",
            _ => result.KeptOriginal ? "file.operation.keptOriginal" : "file.operation.compressed"
        };
    }

    /// <summary>
    /// Writes the defaults under the preset flag so that the individual setters do not each trigger
    /// a relabel. The preset then ends explicitly as "Custom".
    /// </summary>
    private void ResetCompressionOptions()
    {
        _isApplyingCompressionPreset = true;
        try
        {
            JpegQuality = 85;
            JpegExtremeMode = false;
            JpegChroma = "Auto";
            PngQuality = 65;
            PngColors = 256;
            PngSpeed = 4;
            PngExtremeMode = false;
            PngLossless = false;
            GifColors = 128;
            GifLossy = 20;
            GifOptimizeLevel = 2;
            GifLossless = false;
            WebpQuality = 80;
            WebpEffort = 4;
            WebpLossless = false;
            AvifQuality = 60;
            AvifEffort = 4;
            AvifLossless = false;
            HeifQuality = 45;
            JxlQuality = 65;
            TiffCompression = "deflate";
            TiffQuality = 85;
            PdfImageQuality = 75;
            CompressionMetadata = "ColorProfile";
            CompressionTargetSizeEnabled = false;
            CompressionTargetSizeKilobytes = "500";
            CompressionPreset = "Custom";
        }
        finally
        {
            _isApplyingCompressionPreset = false;
        }
    }

    public bool HasConvertJpeg2000Options => TargetFormat is "JP2" or "J2K";

    public bool HasConvertJxlOptions => TargetFormat == "JXL";

    /// <summary>
    /// Visibility depends on the TIFF compression as well as the target format, because
    /// transparency support is decided from both.
    /// </summary>
    public bool IsConvertBackgroundColorVisible =>
        !ImageConversionService.TargetSupportsTransparency(TargetFormat, ConvertTiffCompression);

    public bool IsConvertMetadataAll => ConvertMetadata == "All";

    public bool IsConvertMetadataColorProfile => ConvertMetadata == "ColorProfile";

    public bool IsConvertMetadataNone => ConvertMetadata == "None";

    public Color ConvertBackgroundColorValue
    {
        // An unparsable string shows as white. The setter stores "#RRGGBB" and drops alpha, so
        // R=255, G=128, B=0 becomes "#FF8000".
        get => Color.TryParse(ConvertBackgroundColor, out var color) ? color : Colors.White;
        set => ConvertBackgroundColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    [RelayCommand]
    private void SetConvertMetadata(string metadata)
    {
        ConvertMetadata = metadata switch
        {
            "All" => "All",
            "None" => "None",
            _ => "ColorProfile"
        };
    }

    public bool IsCropPositionAuto => CropPosition == "Auto";

    public bool IsCropMetadataAll => CropMetadata == "All";

    public bool IsCropMetadataColorProfile => CropMetadata == "ColorProfile";

    public bool IsCropMetadataNone => CropMetadata == "None";

    public bool IsCropPadColorVisible => IsCropSizeMode && CropPadWhenSmaller;

    public Color CropPadColorValue
    {
        get => Color.TryParse(CropPadColor, out var color) ? color : Colors.White;
        set => CropPadColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public string CropOutputSizeText
    {
        get
        {
            // The first ready, error-free file that has a dimensions string serves as the sample
            // for the preview.
            var sourceFile = Files.FirstOrDefault(static item => item.IsReady && !item.HasError && !string.IsNullOrEmpty(item.Dimensions));
            if (sourceFile is null || !TryParseDimensions(sourceFile.Dimensions, out var sourceWidth, out var sourceHeight) ||
                !TryCreateCropOptions(out var options))
            {
                return T("crop.outputSize.unknown");
            }

            // Argument or overflow errors from the preview calculation show the "unknown" text
            // instead of propagating to the binding.
            try
            {
                var (width, height) = ImageResizeService.PreviewCropSize(sourceWidth, sourceHeight, options);
                return _localizationService.Format("crop.outputSize", ("size", $"{width} × {height}"));
            }
            catch (Exception exception) when (exception is ArgumentException or OverflowException)
            {
                return T("crop.outputSize.unknown");
            }
        }
    }

    [RelayCommand]
    private void SetCropMetadata(string metadata)
    {
        CropMetadata = metadata switch
        {
            "All" => "All",
            "None" => "None",
            _ => "ColorProfile"
        };
    }

    /// <summary>
    /// Ratio mode reads the ratio fields, and size mode reads the width and height fields. The
    /// unused pair is filled with 1. For example, ratio "16","9" gives (Ratio, 1, 1, 16, 9), and
    /// size "400","300" gives (Size, 400, 300, 1, 1). When either text fails to parse, this returns
    /// false and options is left null.
    /// </summary>
    private bool TryCreateCropOptions(out ImageCropOptions options)
    {
        options = null!;
        var isRatio = CropMode == "Ratio";
        var width = isRatio ? CropRatioWidth : CropWidth;
        var height = isRatio ? CropRatioHeight : CropHeight;
        if (!TryParseDimension(width, out var firstValue) || !TryParseDimension(height, out var secondValue))
        {
            return false;
        }

        options = new ImageCropOptions(
            isRatio ? "Ratio" : "Size",
            isRatio ? 1 : firstValue,
            isRatio ? 1 : secondValue,
            isRatio ? firstValue : 1,
            isRatio ? secondValue : 1,
            CropPosition)
        {
            PadWhenSmaller = CropPadWhenSmaller,
            PadColor = CropPadColor,
            Quality = ClampOption(CropQuality, 1, 100),
            Metadata = CropMetadata
        };
        return true;
    }

    private void ResetCropOptions()
    {
        CropMode = "Size";
        CropWidth = "400";
        CropHeight = "300";
        CropRatioPreset = "1:1";
        CropRatioWidth = "1";
        CropRatioHeight = "1";
        CropPosition = "Center";
        CropPadWhenSmaller = false;
        // The default pad color is taken from OptionSelectedForegroundColor rather than a fixed
        // literal.
        CropPadColor = OptionSelectedForegroundColor;
        CropQuality = 92;
        CropMetadata = "ColorProfile";
    }

    /// <summary>
    /// External code can assign this prompt callback, but only this class can read it; the getter
    /// is private.
    /// </summary>
    public Func<ModelFeature, string, Task<bool>>? ShowModelDownloadPromptAsync { private get; set; }

    public IReadOnlyList<string> SystemFontFamilies { get; }

    /// <summary>
    /// Builds its own workspace, settings service and settings that use the system language and the
    /// workspace's default root. Initialize is then called on that freshly created workspace.
    /// </summary>
    public MainWindowViewModel()
        : this(new TemporaryImageWorkspace(), new AppSettingsService(), new AppSettings
        {
            Language = LocalizationService.ResolveSystemLanguage(),
            TemporaryBasePath = TemporaryImageWorkspace.DefaultRootPath
        })
    {
        _temporaryImageWorkspace.Initialize();
    }

    /// <summary>
    /// Reuses the given workspace and takes the temporary base path from its RootPath. This
    /// overload does not call Initialize itself.
    /// </summary>
    public MainWindowViewModel(TemporaryImageWorkspace temporaryImageWorkspace)
        : this(temporaryImageWorkspace, new AppSettingsService(), new AppSettings
        {
            Language = LocalizationService.ResolveSystemLanguage(),
            TemporaryBasePath = temporaryImageWorkspace.RootPath
        })
    {
    }
}
