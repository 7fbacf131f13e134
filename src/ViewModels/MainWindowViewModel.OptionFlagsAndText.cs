/*
 * Computed properties that the main window binds to, all read-only views over option fields, the
 * file list, the active function and the localization service. Radio-style flags compare one
 * string or number field against a single literal, so the view can mark the selected choice.
 * Validation properties decide whether the active function may run, and warning properties report
 * when animated inputs would come out as still images. Color adapters turn stored hex strings into
 * Avalonia colors and back, and the rest fetch localized labels through T. Nothing is cached, so
 * each read recomputes from current state, and a binding updates only when a change notification
 * is raised for that property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PicSmaller.Models;
using PicSmaller.Services;
using SkiaSharp;
using PDFtoImage;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// TargetFormat is matched exactly and case-sensitively, so both spellings enable the TIFF
    /// panel but a lowercase "tiff" would not.
    /// </summary>
    public bool HasConvertTiffOptions => TargetFormat is "TIFF" or "TIF";

    /// <summary>
    /// The TIFF quality control is offered only when JPEG compression is chosen inside TIFF; unlike
    /// TargetFormat, the compression name is compared ignoring case.
    /// </summary>
    public bool HasConvertTiffQualityOption =>
        HasConvertTiffOptions &&
        string.Equals(ConvertTiffCompression, "jpeg", StringComparison.OrdinalIgnoreCase);

    public bool HasConvertReencodeSameFormatOption
    {
        get
        {
            // Both the target and each file's current input format pass through
            // NormalizeEquivalentFormat, so formats it maps to one name count as the same format.
            string targetFormat = NormalizeEquivalentFormat(TargetFormat);
            // True when at least one error-free file would be converted to its own format, which
            // is when a same-format re-encode choice matters; an empty list gives false.
            return Files.Any(file => !file.HasError && NormalizeEquivalentFormat(GetCurrentInputFormat(file)) == targetFormat);
        }
    }

    public string ConvertFormatWarningText
    {
        get
        {
            // Only ready, error-free files count. The query is materialized once because the list
            // may be scanned twice below.
            List<ImageFileItem> readyFiles = Files.Where(file => file.IsReady && !file.HasError).ToList();
            // GIF and WEBP are the only targets treated as able to keep animation.
            bool targetSupportsAnimation = TargetFormat is "GIF" or "WEBP";
            // Losing animation outranks the other message. With a PNG target, one animated file is
            // enough to return this warning, even if static files are also present.
            if (!targetSupportsAnimation && readyFiles.Any(GetCurrentInputIsAnimated))
            {
                return _localizationService.Format("convert.warning.animationLost", ("format", TargetFormat));
            }

            // For an animated target, any static ready file gives this note. For example, a GIF
            // target with one animated and one static file returns the staticRemainsStatic text.
            if (targetSupportsAnimation && readyFiles.Any(file => !GetCurrentInputIsAnimated(file)))
            {
                return _localizationService.Format("convert.warning.staticRemainsStatic", ("format", TargetFormat));
            }

            // An empty string covers no ready files, and also an animated-capable target whose
            // ready files are all animated.
            return string.Empty;
        }
    }

    /// <summary>
    /// Each Is…Active flag tests ActiveFunction against one exact name. These nine names are the
    /// ones the title, button and hint switches below recognize.
    /// </summary>
    public bool IsCompressActive => ActiveFunction == "Compress";

    public bool IsResizeActive => ActiveFunction == "Resize";

    public bool IsCropActive => ActiveFunction == "Crop";

    public bool IsConvertActive => ActiveFunction == "Convert";

    public bool IsPixelArtActive => ActiveFunction == "PixelArt";

    public bool IsWatermarkActive => ActiveFunction == "Watermark";

    public bool IsRemoveWatermarkActive => ActiveFunction == "RemoveWatermark";

    public bool IsRemoveBackgroundActive => ActiveFunction == "RemoveBackground";

    public bool IsUpscaleActive => ActiveFunction == "Upscale";

    /// <summary>
    /// Each flag tests one exact count. A PixelArtColorCount outside 4, 8, 16, 32, 64, 128 and 256
    /// leaves all seven false.
    /// </summary>
    public bool IsPixelArtColorCount4 => PixelArtColorCount == 4;

    public bool IsPixelArtColorCount8 => PixelArtColorCount == 8;

    public bool IsPixelArtColorCount16 => PixelArtColorCount == 16;

    public bool IsPixelArtColorCount32 => PixelArtColorCount == 32;

    public bool IsPixelArtColorCount64 => PixelArtColorCount == 64;

    public bool IsPixelArtColorCount128 => PixelArtColorCount == 128;

    public bool IsPixelArtColorCount256 => PixelArtColorCount == 256;

    /// <summary>
    /// The dithering, outline and output-format flags below also compare exact, case-sensitive
    /// strings, so an unrecognized value selects none of them.
    /// </summary>
    public bool IsPixelArtDitheringNone => PixelArtDithering == "None";

    public bool IsPixelArtDitheringFloydSteinberg => PixelArtDithering == "FloydSteinberg";

    public bool IsPixelArtDitheringAtkinson => PixelArtDithering == "Atkinson";

    public bool IsPixelArtDitheringBayer => PixelArtDithering == "Bayer";

    public bool IsPixelArtOutlineNone => PixelArtOutline == "None";

    public bool IsPixelArtOutlineBlack => PixelArtOutline == "Black";

    public bool IsPixelArtOutlineDark => PixelArtOutline == "Dark";

    public bool IsPixelArtOutlineColored => PixelArtOutline == "Colored";

    public bool IsPixelArtOutlineWidth1 => PixelArtOutlineWidth == 1;

    public bool IsPixelArtOutlineWidth2 => PixelArtOutlineWidth == 2;

    public bool IsPixelArtOutputPng => PixelArtOutputFormat == "PNG";

    public bool IsPixelArtOutputWebp => PixelArtOutputFormat == "WEBP";

    public bool IsPixelArtOutputJpeg => PixelArtOutputFormat == "JPEG";

    /// <summary>
    /// True for any value other than "None", including a value that matches none of the named
    /// dithering flags.
    /// </summary>
    public bool HasPixelArtDithering => PixelArtDithering != "None";

    /// <summary>
    /// Like HasPixelArtDithering, any value other than "None", known or not, counts as having an
    /// outline.
    /// </summary>
    public bool HasPixelArtOutline => PixelArtOutline != "None";

    /// <summary>
    /// Frames would be dropped either when all-frame processing is off or when
    /// SupportsPixelArtAnimation is false. The warning needs PixelArt active and at least one
    /// ready, error-free animated file.
    /// </summary>
    public bool HasPixelArtAnimationWarning =>
        IsPixelArtActive &&
        (!PixelArtProcessAllFrames || !SupportsPixelArtAnimation) &&
        Files.Any(file => file.IsReady && !file.HasError && GetCurrentInputIsAnimated(file));

    public string PixelArtAnimationWarningText => T("pixelArt.warning.animationLost");

    /// <summary>
    /// UpscalingScale is compared as an exact integer, so any scale other than 2 or 4 leaves both
    /// flags false.
    /// </summary>
    public bool IsUpscaling2X => UpscalingScale == 2;

    public bool IsUpscaling4X => UpscalingScale == 4;

    public bool IsStandardUpscalingQuality => UpscalingQualityMode == "Standard";

    public bool IsDetailedUpscalingQuality => UpscalingQualityMode == "Detailed";

    /// <summary>
    /// No upscale setting keeps animation, so the warning depends only on the active function and
    /// on an animated ready file being present.
    /// </summary>
    public bool HasUpscalingAnimationWarning =>
        IsUpscaleActive && Files.Any(file => file.IsReady && !file.HasError && GetCurrentInputIsAnimated(file));

    public string UpscalingAnimationWarningText => T("upscale.warning.animationLost");

    public bool IsStandardWatermarkRemovalQuality => WatermarkRemovalQualityMode == "Standard";

    public bool IsDetailedWatermarkRemovalQuality => WatermarkRemovalQualityMode == "Detailed";

    /// <summary>
    /// Cleanup strength flags compare exact names. Any other stored value selects none of the
    /// three.
    /// </summary>
    public bool IsConservativeWatermarkRemoval => WatermarkRemovalCleanupStrength == "Conservative";

    public bool IsBalancedWatermarkRemoval => WatermarkRemovalCleanupStrength == "Balanced";

    public bool IsStrongWatermarkRemoval => WatermarkRemovalCleanupStrength == "Strong";

    /// <summary>
    /// Like the upscale warning, this is raised whenever the function is active and any ready,
    /// error-free input is animated.
    /// </summary>
    public bool HasWatermarkRemovalAnimationWarning =>
        IsRemoveWatermarkActive &&
        Files.Any(file => file.IsReady && !file.HasError && GetCurrentInputIsAnimated(file));

    public string WatermarkRemovalAnimationWarningText => T("removeWatermark.warning.animationLost");

    public bool IsTransparentBackgroundRemoval => BackgroundRemovalMode == "Transparent";

    public bool IsSolidBackgroundRemoval => BackgroundRemovalMode == "Solid";

    public bool IsStandardBackgroundRemovalQuality => BackgroundRemovalQualityMode == "Standard";

    public bool IsHighBackgroundRemovalQuality => BackgroundRemovalQualityMode == "High";

    /// <summary>
    /// The getter falls back to white when the stored string does not parse, so the picker always
    /// has a color. The setter writes #RRGGBB and drops alpha, so an orange with partial
    /// transparency is saved as "#FF8000".
    /// </summary>
    public Color BackgroundRemovalColorValue
    {
        get
        {
            return Color.TryParse(BackgroundRemovalColor, out Color color)
                ? color
                : Colors.White;
        }

        set
        {
            BackgroundRemovalColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        }
    }

    /// <summary>
    /// Same round trip as BackgroundRemovalColorValue, but an unparsable string falls back to a
    /// fixed default color instead of white.
    /// </summary>
    public Color PixelArtCustomColorValue
    {
        get
        {
            return Color.TryParse(PixelArtCustomColor, out Color color)
                ? color
                : Color.Parse("#008A70");
        }

        set
        {
            PixelArtCustomColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        }
    }

    /// <summary>
    /// Background removal has no animated output path here, so any animated ready file while the
    /// function is active triggers the warning.
    /// </summary>
    public bool HasBackgroundRemovalAnimationWarning =>
        IsRemoveBackgroundActive &&
        Files.Any(file => file.IsReady && !file.HasError && GetCurrentInputIsAnimated(file));

    public string BackgroundRemovalAnimationWarningText => T("removeBackground.warning.animationLost");

    /// <summary>
    /// Any WatermarkType other than "Text" is treated as an image watermark by
    /// HasValidWatermarkOptions, even though IsImageWatermark would then be false.
    /// </summary>
    public bool IsTextWatermark => WatermarkType == "Text";

    public bool IsImageWatermark => WatermarkType == "Image";

    public bool IsSingleWatermark => WatermarkLayout == "Single";

    public bool IsTiledWatermark => WatermarkLayout == "Tile";

    public bool IsWatermarkTopLeft => WatermarkPosition == "TopLeft";

    public bool IsWatermarkTopRight => WatermarkPosition == "TopRight";

    public bool IsWatermarkCenter => WatermarkPosition == "Center";

    public bool IsWatermarkBottomLeft => WatermarkPosition == "BottomLeft";

    public bool IsWatermarkBottomRight => WatermarkPosition == "BottomRight";

    /// <summary>
    /// A new FontFamily is built from the stored name on every read, so the preview follows each
    /// font change once the property is re-queried.
    /// </summary>
    public FontFamily WatermarkFontPreview => new(WatermarkFontFamily);

    /// <summary>
    /// An unparsable stored text color shows as white, and the setter stores opaque #RRGGBB with
    /// alpha discarded.
    /// </summary>
    public Color WatermarkTextColorValue
    {
        get
        {
            return Color.TryParse(WatermarkTextColor, out Color color)
                ? color
                : Colors.White;
        }

        set
        {
            WatermarkTextColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        }
    }

    /// <summary>
    /// The file system is checked on each read, so an image deleted after it was chosen makes this
    /// false and blocks processing through HasValidWatermarkOptions.
    /// </summary>
    public bool HasWatermarkImage => !string.IsNullOrWhiteSpace(WatermarkImagePath) && File.Exists(WatermarkImagePath);

    /// <summary>
    /// A text watermark needs non-blank text and a non-blank font name. Every other type needs an
    /// existing image file.
    /// </summary>
    public bool HasValidWatermarkOptions => IsTextWatermark
        ? !string.IsNullOrWhiteSpace(WatermarkText) && !string.IsNullOrWhiteSpace(WatermarkFontFamily)
        : HasWatermarkImage;

    /// <summary>
    /// Every width, height, edge and ratio field is checked by the same IsDimensionValid rule, and
    /// the range it enforces is the one DimensionInputErrorText reports.
    /// </summary>
    public bool IsResizeWidthValid => IsDimensionValid(ResizeWidth);

    public bool IsResizeHeightValid => IsDimensionValid(ResizeHeight);

    public bool IsResizeShortValid => IsDimensionValid(ResizeShort);

    public bool IsResizeLongValid => IsDimensionValid(ResizeLong);

    public bool IsResizeRatioWidthValid => IsDimensionValid(ResizeRatioWidth);

    public bool IsResizeRatioHeightValid => IsDimensionValid(ResizeRatioHeight);

    public bool IsCropWidthValid => IsDimensionValid(CropWidth);

    public bool IsCropHeightValid => IsDimensionValid(CropHeight);

    public bool IsCropRatioWidthValid => IsDimensionValid(CropRatioWidth);

    public bool IsCropRatioHeightValid => IsDimensionValid(CropRatioHeight);

    public bool IsCropSizeMode => CropMode == "Size";

    /// <summary>
    /// HasValidCropOptions validates any mode other than "Size" as ratio mode, so an unknown
    /// CropMode is checked against the ratio fields.
    /// </summary>
    public bool IsCropRatioMode => CropMode == "Ratio";

    /// <summary>
    /// Preset flags compare the exact preset string. A ratio written another way, such as "16/9",
    /// selects no preset button.
    /// </summary>
    public bool IsCustomCropRatio => CropRatioPreset == "Custom";

    public bool IsCropRatio1To1 => CropRatioPreset == "1:1";

    public bool IsCropRatio4To3 => CropRatioPreset == "4:3";

    public bool IsCropRatio3To2 => CropRatioPreset == "3:2";

    public bool IsCropRatio16To9 => CropRatioPreset == "16:9";

    public bool IsCropRatio9To16 => CropRatioPreset == "9:16";

    public bool IsCropRatio4To5 => CropRatioPreset == "4:5";

    public bool IsCropRatio3To4 => CropRatioPreset == "3:4";

    public bool IsCropRatio2To1 => CropRatioPreset == "2:1";

    /// <summary>
    /// Each resize method validates only the fields it uses, so FitWidth passes with an invalid
    /// height. An unrecognized method yields false and blocks processing.
    /// </summary>
    public bool HasValidResizeOptions => ResizeMethod switch
    {
        "FitWidth" => IsResizeWidthValid,
        "FitHeight" => IsResizeHeightValid,
        "SetShort" => IsResizeShortValid,
        "SetLong" => IsResizeLongValid,
        "SetPercent" => IsResizePercentValid,
        "SetRatio" => IsResizeRatioWidthValid && IsResizeRatioHeightValid,
        "SetSize" => IsResizeWidthValid && IsResizeHeightValid,
        _ => false
    };

    /// <summary>
    /// Only the pair of fields for the current mode is checked. An invalid ratio does not block a
    /// size-mode crop.
    /// </summary>
    public bool HasValidCropOptions => IsCropSizeMode
        ? IsCropWidthValid && IsCropHeightValid
        : IsCropRatioWidthValid && IsCropRatioHeightValid;

    /// <summary>
    /// Each clause passes when its function is inactive, so only the active function's options can
    /// fail. Convert, PixelArt, the removal functions and Upscale have no check here and always
    /// pass.
    /// </summary>
    public bool HasValidOperationOptions =>
        (!IsResizeActive || HasValidResizeOptions) &&
        (!IsCropActive || HasValidCropOptions) &&
        (!IsCompressActive || IsCompressionTargetSizeValid) &&
        (!IsWatermarkActive || HasValidWatermarkOptions);

    /// <summary>
    /// Fills the min and max placeholders from MinimumDimension and MaximumDimension, the bounds
    /// the IsDimensionValid checks above are reported against.
    /// </summary>
    public string DimensionInputErrorText => _localizationService.Format(
        "validation.dimension.range",
        ("min", MinimumDimension),
        ("max", MaximumDimension));

    /// <summary>
    /// An unknown or empty ActiveFunction falls back to the generic process label rather than an
    /// empty title.
    /// </summary>
    public string ActiveFunctionTitle => ActiveFunction switch
    {
        "Compress" => T("compress.title"),
        "Resize" => T("resize.title"),
        "Crop" => T("crop.title"),
        "Convert" => T("convert.title"),
        "PixelArt" => T("pixelArt.title"),
        "Watermark" => T("watermark.title"),
        "RemoveWatermark" => T("removeWatermark.title"),
        "RemoveBackground" => T("removeBackground.title"),
        "Upscale" => T("upscale.title"),
        _ => T("action.process")
    };

    /// <summary>
    /// Mirrors ActiveFunctionTitle with the action.* keys, and uses the same generic fallback.
    /// </summary>
    public string ActionButtonText => ActiveFunction switch
    {
        "Compress" => T("action.compress"),
        "Resize" => T("action.resize"),
        "Crop" => T("action.crop"),
        "Convert" => T("action.convert"),
        "PixelArt" => T("action.pixelArt"),
        "Watermark" => T("action.watermark"),
        "RemoveWatermark" => T("action.removeWatermark"),
        "RemoveBackground" => T("action.removeBackground"),
        "Upscale" => T("action.upscale"),
        _ => T("action.process")
    };

    /// <summary>
    /// Each label resolves its key through T on every read, so it shows the current language
    /// whenever the binding is refreshed.
    /// </summary>
    public string CancelProcessingText => T("action.cancelProcessing");
    public string AppTitle => T("app.title");
    public string AppSubtitle => T("app.subtitle");
    public string SettingsText => T("header.settings");
    public string MinimizeWindowText => T("window.minimize");
    public string MaximizeWindowText => T("window.maximize");
    public string RestoreWindowText => T("window.restore");
    public string CloseWindowText => T("window.close");
    public string EnterFullScreenWindowText => T("window.enterFullScreen");
    public string ExitFullScreenWindowText => T("window.exitFullScreen");
    public string SettingsLanguageText => T("settings.language");
    /// <summary>
    /// Exposes the localization service's static list, so the language choices do not depend on
    /// this instance.
    /// </summary>
    public IReadOnlyList<SupportedLanguage> LanguageOptions => LocalizationService.SupportedLanguages;
    public string SettingsTemporaryFolderText => T("settings.temporaryFolder");
    public string ChooseTemporaryFolderText => T("settings.temporaryFolder.choose");
    public string OpenTemporaryFolderText => T("settings.temporaryFolder.open");
    public string SelectTemporaryFolderTitleText => T("settings.temporaryFolder.selectTitle");
    public string TemporaryFolderInvalidText => T("settings.temporaryFolder.invalid");
    public string SaveLastOperationSettingsText => T("settings.saveLastOperationSettings");
    public string ContinuousProcessingText => T("settings.continuousProcessing");
    public string ContinuousProcessingDescriptionText => T("settings.continuousProcessing.description");
    public string SaveSettingsText => T("settings.save");
    public string CloseSettingsText => T("settings.close");
    public string AppInfoTitleText => T("settings.appInfo.title");
    public string AppVersionLabelText => T("settings.appInfo.version");
    public string AppBuildHashLabelText => T("settings.appInfo.buildHash");
    public string AppBuildTimeLabelText => T("settings.appInfo.buildTime");
    public string AppPlatformLabelText => T("settings.appInfo.platform");
    public string AppLocalBuildText => T("settings.appInfo.localBuild");

    /// <summary>
    /// Builds a new dialog model with every label resolved at call time, so a dialog opened after a
    /// language switch uses the new language.
    /// </summary>
    public AboutDialogViewModel CreateAboutDialogViewModel()
    {
        // Blank build hash or build time values are shown as the local-build label instead of an
        // empty field.
        ApplicationBuildInfo buildInfo = ApplicationBuildInfo.Current;
        return new AboutDialogViewModel(
            AppInfoTitleText,
            T("about.versionDetails"),
            AppVersionLabelText,
            buildInfo.Version,
            AppBuildHashLabelText,
            string.IsNullOrWhiteSpace(buildInfo.BuildHash) ? AppLocalBuildText : buildInfo.BuildHash,
            AppBuildTimeLabelText,
            string.IsNullOrWhiteSpace(buildInfo.BuildTime) ? AppLocalBuildText : buildInfo.BuildTime,
            AppPlatformLabelText,
            buildInfo.Platform,
            T("about.contact.title"),
            T("about.contact.description"),
            "support@app.example",
            T("about.website"),
            "https://app.example",
            "https://app.example",
            T("about.privacy.title"),
            T("about.privacy.description"),
            _localizationService.Format("about.copyright", ("year", DateTime.UtcNow.Year)),
            T("about.openFailed"),
            CloseWindowText);
    }
    public string MenuCompressText => T("menu.compress");
    public string MenuResizeText => T("menu.resize");
    public string MenuCropText => T("menu.crop");
    public string MenuConvertText => T("menu.convert");
    public string MenuPixelArtText => T("menu.pixelArt");
    public string MenuWatermarkText => T("menu.watermark");
    public string MenuRemoveWatermarkText => T("menu.removeWatermark");
    public string MenuRemoveBackgroundText => T("menu.removeBackground");
    public string MenuUpscaleText => T("menu.upscale");
    public string UploadSelectFilesText => T("upload.selectFiles");
    /// <summary>
    /// Follows the same ActiveFunction mapping as the title, with its own empty.default.title
    /// fallback.
    /// </summary>
    public string EmptyStateTitleText => ActiveFunction switch
    {
        "Compress" => T("empty.compress.title"),
        "Resize" => T("empty.resize.title"),
        "Crop" => T("empty.crop.title"),
        "Convert" => T("empty.convert.title"),
        "PixelArt" => T("empty.pixelArt.title"),
        "Watermark" => T("empty.watermark.title"),
        "RemoveWatermark" => T("empty.removeWatermark.title"),
        "RemoveBackground" => T("empty.removeBackground.title"),
        "Upscale" => T("empty.upscale.title"),
        _ => T("empty.default.title")
    };
    public string UploadHintText
    {
        get
        {
            string text = ActiveFunction switch
            {
                "Compress" => T("upload.hint.compress"),
                "Resize" => T("upload.hint.resize"),
                "Crop" => T("upload.hint.crop"),
                "Convert" => T("upload.hint.convert"),
                "PixelArt" => T("upload.hint.pixelArt"),
                "Watermark" => T("upload.hint.watermark"),
                "RemoveWatermark" => T("upload.hint.removeWatermark"),
                "RemoveBackground" => T("upload.hint.removeBackground"),
                "Upscale" => T("upload.hint.upscale"),
                _ => T("upload.hint.default")
            };

            // A zero-width space after each ideographic comma gives the text layout a break point
            // there, so long hints can wrap. Text without that comma is returned unchanged.
            return text.Replace("、", "、\u200B", StringComparison.Ordinal);
        }
    }
    public string LoadDemoText => T("upload.loadDemo");
    public string AddImagesText => T("file.addImages");
    public string AddFoldersText => T("file.addFolders");
    public string ClearText => T("file.clear");
    public string ResetOptionsText => T("file.resetOptions");
    public string PreviewText => T("file.preview");
    public string PreviewWindowTitleText => T("preview.title");
    public string PreviewOriginalText => T("preview.original");
    public string PreviewProcessedText => T("preview.processed");
    public string PreviewLoadingText => T("preview.loading");
    public string PreviewLoadFailedText => T("preview.loadFailed");
    public string PreviewDimensionsFormatText => T("preview.dimensionsFormat");
    public string PreviewSizeFormatText => T("preview.sizeFormat");
    public string PreviewZoomFormatText => T("preview.zoomFormat");
    public string PreviewFitText => T("preview.fit");
    public string PreviewZoomInText => T("preview.zoomIn");
    public string PreviewZoomOutText => T("preview.zoomOut");
    public string OverwriteSaveText => T("file.overwriteSave");
    public string SaveAsText => T("file.saveAs");
    public string BatchOverwriteSaveText => T("file.batchOverwriteSave");
    public string SaveAllAsText => T("file.saveAllAs");
    public string RemoveFromListText => T("file.removeFromList");
    public string LocateFileText => T("file.locateFile");
    public string OverwriteSaveWarningTitleText => T("dialog.overwriteSave.title");
    public string OverwriteSaveWarningMessageText => T("dialog.overwriteSave.message");
    public string OverwriteSaveConfirmText => T("dialog.overwriteSave.confirm");
    public string SaveAllConflictTitleText => T("dialog.saveAllConflict.title");
    public string SaveAllConflictMessageText => T("dialog.saveAllConflict.message");
    public string SaveAllConflictConfirmText => T("dialog.saveAllConflict.confirm");
    public string CancelText => T("dialog.cancel");
    public string SelectOutputFolderTitleText => T("dialog.selectOutputFolder.title");
    public string SaveAsDialogTitleText => T("dialog.saveAs.title");
    public string SaveAsImageFileTypeText => T("dialog.saveAs.imageFileType");
    public string ModelDownloadNowText => T("dialog.modelDownload.downloadNow");
    public string ModelDownloadRetryText => T("dialog.modelDownload.retry");
    public string ModelDownloadConfirmText => T("dialog.modelDownload.confirm");
    /// <summary>
    /// Per-format section titles for the compression panel, each a plain key lookup.
    /// </summary>
    public string JpegTitle => T("compress.jpeg.title");
    public string PngTitle => T("compress.png.title");
    public string GifTitle => T("compress.gif.title");
    public string WebpTitle => T("compress.webp.title");
    public string AvifTitle => T("compress.avif.title");
    public string HeifTitle => T("compress.heif.title");
    public string JxlTitle => T("compress.jxl.title");
    public string TiffTitle => T("compress.tiff.title");
    public string PdfTitle => T("compress.pdf.title");
    public string PdfImageQualityText => T("compress.pdf.imageQuality");
    /// <summary>
    /// The hint key depends on NeedsLicenseActivation, so the PDF hint text changes when activation
    /// status changes, provided a notification is raised for it.
    /// </summary>
    public string PdfCompressionHintText => T(NeedsLicenseActivation ? "compress.pdf.activationHint" : "compress.pdf.hint");
    public string QualityText => T("compress.quality");
    public string JpegExtremeModeText => T("compress.jpeg.extremeMode");
    public string JpegExtremeModeHintText => T("compress.jpeg.extremeModeHint");
    public string PngColorsText => T("compress.png.colors");
    public string PngSpeedText => T("compress.png.speed");
    public string PngExtremeModeText => T("compress.png.extremeMode");
    public string PngExtremeModeHintText => T("compress.png.extremeModeHint");
    public string GifColorsText => T("compress.gif.colors");
    public string GifLossyText => T("compress.gif.lossy");
    public string GifOptimizeLevelText => T("compress.gif.optimizeLevel");
    public string EffortText => T("compress.webp.effort");
    /// <summary>
    /// The lossless label is shared through one compressionType key rather than a per-format key.
    /// </summary>
    public string LosslessText => T("compress.compressionType.lossless");
    public string CompressionText => T("compress.tiff.compression");
    public string TiffCompressionDeflateText => T("compress.tiff.compression.deflate");
    public string TiffCompressionLzwText => T("compress.tiff.compression.lzw");
    public string TiffCompressionJpegText => T("compress.tiff.compression.jpeg");
    public string TiffQualityText => T("compress.tiff.quality");
    /// <summary>
    /// Preset labels for the compression preset selector. Custom appears alongside the named
    /// presets as its own entry.
    /// </summary>
    public string CompressionPresetText => T("compress.preset");
    public string CompressionPresetWebText => T("compress.preset.web");
    public string CompressionPresetSocialText => T("compress.preset.social");
    public string CompressionPresetEmailText => T("compress.preset.email");
    public string CompressionPresetArchiveText => T("compress.preset.archive");
    public string CompressionPresetCustomText => T("compress.preset.custom");
}
