using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.ML.OnnxRuntime;
using PicSmaller.Infrastructure;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.Behaviors;
using AvaloniaApplication = Avalonia.Application;

namespace PicSmaller.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Properties whose values come from the selected compression preset.
    /// </summary>
    private static readonly HashSet<string> CompressionPresetDrivenProperties =
    [
        nameof(JpegQuality),
        nameof(JpegChroma),
        nameof(PngQuality),
        nameof(PngColors),
        nameof(PngLossless),
        nameof(GifColors),
        nameof(GifLossy),
        nameof(GifLossless),
        nameof(WebpQuality),
        nameof(WebpLossless),
        nameof(AvifQuality),
        nameof(AvifLossless),
        nameof(HeifQuality),
        nameof(JxlQuality),
        nameof(TiffCompression),
        nameof(TiffQuality),
        nameof(CompressionMetadata),
        nameof(CompressionTargetSizeEnabled),
        nameof(CompressionTargetSizeKilobytes)
    ];

    /// <summary>
    /// Metadata reads use half the processors, capped at 4 and never below 1; for example, 16 cores
    /// give 4 and 1 core gives 1.
    /// </summary>
    private static readonly int MetadataReadConcurrency =
        Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

    /// <summary>
    /// Operations use one task per processor, capped at 6; for example, 4 cores give 4 and 12 give
    /// 6.
    /// </summary>
    private static readonly int OperationConcurrency =
        Math.Max(1, Math.Min(Environment.ProcessorCount, 6));

    /// <summary>
    /// Paths compare without case on Windows and with case elsewhere, following the usual
    /// file-system behaviour of each platform.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Overwrite targets always compare without case, even off Windows, so names that differ only
    /// in case count as the same target.
    /// </summary>
    private static readonly StringComparer OverwriteTargetComparer =
        StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Option properties that are saved between sessions; a reset clears their touched marks for
    /// every option area at once.
    /// </summary>
    private static readonly HashSet<string> PersistedOperationPropertyNames =
    [
        nameof(ActiveFunction),
        nameof(JpegQuality),
        nameof(PngQuality),
        nameof(PngColors),
        nameof(GifColors),
        nameof(GifLossy),
        nameof(WebpQuality),
        nameof(WebpLossless),
        nameof(AvifQuality),
        nameof(AvifLossless),
        nameof(HeifQuality),
        nameof(JxlQuality),
        nameof(TiffCompression),
        nameof(TiffQuality),
        nameof(PdfImageQuality),
        nameof(PngLossless),
        nameof(GifLossless),
        nameof(JpegChroma),
        nameof(CompressionMetadata),
        nameof(CompressionTargetSizeEnabled),
        nameof(CompressionTargetSizeKilobytes),
        nameof(CompressionPreset),
        nameof(ResizeMethod),
        nameof(ResizeWidth),
        nameof(ResizeHeight),
        nameof(ResizeShort),
        nameof(ResizeLong),
        nameof(ResizeRatioWidth),
        nameof(ResizeRatioHeight),
        nameof(ResizeOnlyShrink),
        nameof(ResizePercent),
        nameof(ResizeFit),
        nameof(ResizeRatioFit),
        nameof(ResizePadColor),
        nameof(ResizeResampling),
        nameof(ResizeQuality),
        nameof(ResizeMetadata),
        nameof(CropPosition),
        nameof(CropMode),
        nameof(CropRatioPreset),
        nameof(CropRatioWidth),
        nameof(CropRatioHeight),
        nameof(CropWidth),
        nameof(CropHeight),
        nameof(CropPadWhenSmaller),
        nameof(CropPadColor),
        nameof(CropQuality),
        nameof(CropMetadata),
        nameof(TargetFormat),
        nameof(ConvertJpegQuality),
        nameof(ConvertPngCompressionLevel),
        nameof(ConvertGifColors),
        nameof(ConvertGifDither),
        nameof(ConvertWebpQuality),
        nameof(ConvertWebpLossless),
        nameof(ConvertAvifQuality),
        nameof(ConvertAvifLossless),
        nameof(ConvertHeifQuality),
        nameof(ConvertTiffCompression),
        nameof(ConvertTiffQuality),
        nameof(ConvertJpeg2000Quality),
        nameof(ConvertJxlQuality),
        nameof(ConvertMetadata),
        nameof(ConvertBackgroundColor),
        nameof(ConvertReencodeSameFormat),
        nameof(WatermarkType),
        nameof(WatermarkText),
        nameof(WatermarkFontFamily),
        nameof(WatermarkTextColor),
        nameof(WatermarkImagePath),
        nameof(WatermarkLayout),
        nameof(WatermarkPosition),
        nameof(WatermarkOpacity),
        nameof(WatermarkSizePercent),
        nameof(WatermarkTileSpacing),
        nameof(BackgroundRemovalMode),
        nameof(BackgroundRemovalQualityMode),
        nameof(BackgroundRemovalColor),
        nameof(WatermarkRemovalQualityMode),
        nameof(WatermarkRemovalCleanupStrength),
        nameof(UpscalingScale),
        nameof(UpscalingQualityMode),
        nameof(PixelArtPixelSize),
        nameof(PixelArtColorCount),
        nameof(PixelArtUseCustomColor),
        nameof(PixelArtCustomColor),
        nameof(PixelArtDetail),
        nameof(PixelArtDithering),
        nameof(PixelArtDitheringStrength),
        nameof(PixelArtOutline),
        nameof(PixelArtOutlineWidth),
        nameof(PixelArtOutputFormat),
        nameof(PixelArtOutputScale),
        nameof(PixelArtSampling),
        nameof(PixelArtPaletteMode),
        nameof(PixelArtPalettePreset),
        nameof(PixelArtPaletteName),
        nameof(PixelArtAlphaThreshold),
        nameof(PixelArtCleanupIsolatedPixels),
        nameof(PixelArtProcessAllFrames)
    ];

    [RelayCommand]
    private async Task SetActiveFunction(string? value)
    {
        // Any value that matches no known mode, including null, falls back to Compress, so the
        // active function is always a valid mode value. Matching ignores case, and the stored
        // value is the canonical ToValue() form.
        var nextFunction = string.Equals(value, MainOperationMode.Convert.ToValue(), StringComparison.OrdinalIgnoreCase)
            ? MainOperationMode.Convert.ToValue()
            : string.Equals(value, MainOperationMode.Resize.ToValue(), StringComparison.OrdinalIgnoreCase)
                ? MainOperationMode.Resize.ToValue()
                : string.Equals(value, MainOperationMode.Crop.ToValue(), StringComparison.OrdinalIgnoreCase)
                    ? MainOperationMode.Crop.ToValue()
                    : string.Equals(value, MainOperationMode.Watermark.ToValue(), StringComparison.OrdinalIgnoreCase)
                        ? MainOperationMode.Watermark.ToValue()
                        : string.Equals(value, MainOperationMode.BackgroundRemoval.ToValue(), StringComparison.OrdinalIgnoreCase)
                            ? MainOperationMode.BackgroundRemoval.ToValue()
                            : string.Equals(value, MainOperationMode.WatermarkRemoval.ToValue(), StringComparison.OrdinalIgnoreCase)
                                ? MainOperationMode.WatermarkRemoval.ToValue()
                                : string.Equals(value, MainOperationMode.Upscaling.ToValue(), StringComparison.OrdinalIgnoreCase)
                                    ? MainOperationMode.Upscaling.ToValue()
                                    : string.Equals(value, MainOperationMode.PixelArt.ToValue(), StringComparison.OrdinalIgnoreCase)
                                        ? MainOperationMode.PixelArt.ToValue()
                                        : MainOperationMode.Compress.ToValue();

        // The lock check uses the mode current before the switch, so a premium mode the user may
        // no longer use is reset to free before anything else happens.
        if (_premiumAccess.IsPremiumOperationLocked(CurrentMode, _currentUser))
        {
            SetBackMemberModesToFree(restoreSelectedProcessOptions: false);
            await RefreshTranslationsAsync().ConfigureAwait(false);
        }

        // Reselecting the current function does not reassign ActiveFunction; only the Crop
        // normalisation and the CPU 8x upscaling warning are repeated, and the result panel is
        // closed.
        if (string.Equals(ActiveFunction, nextFunction, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(nextFunction, MainOperationMode.Crop.ToValue(), StringComparison.OrdinalIgnoreCase))
            {
                await NormalizeCropEffectOptionsAsync(manualOverride: false).ConfigureAwait(false);
            }

            if (string.Equals(nextFunction, MainOperationMode.Upscaling.ToValue(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(UpscalingScale, UpscalingScaleOption.Scale8.Value, StringComparison.OrdinalIgnoreCase) &&
                UpscalingExecutionProvider == OnnxExecutionProvider.Cpu)
            {
                await ShowLocalizedInfoDialogAsync(
                    StatusTextKeys.DialogUpscalingHighScaleCpuTitle,
                    StatusTextKeys.DialogUpscalingHighScaleCpuMessage(UpscalingScaleOption.Scale8.Label)).ConfigureAwait(false);
            }

            IsResultInfoOpen = false;

            return;
        }

        ActiveFunction = nextFunction;
        IsResultInfoOpen = false;

        // The status is refreshed here only when no operation change is in progress; otherwise the
        // change handling is expected to refresh it.
        if (operationChangeGeneration == 0)
        {
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetCropPosition(string? value)
    {
        value = CropPositionPreset.Normalize(value);
        if (!string.Equals(CropPosition, value, StringComparison.OrdinalIgnoreCase))
        {
            CropPosition = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetCropMode(string? value)
    {
        value = CropModePreset.Normalize(value);
        if (!string.Equals(CropMode, value, StringComparison.OrdinalIgnoreCase))
        {
            CropMode = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private async Task SetWatermarkType(string? value)
    {
        value = WatermarkTypePreset.Normalize(value);
        if (!string.Equals(WatermarkType, value, StringComparison.OrdinalIgnoreCase))
        {
            WatermarkType = value;
            DisplayCurrentModeStatus();
            await RebuildCurrentPreviewAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private async void SetWatermarkLayout(string? value)
    {
        value = WatermarkLayoutPreset.Normalize(value);
        if (!string.Equals(WatermarkLayout, value, StringComparison.OrdinalIgnoreCase))
        {
            WatermarkLayout = value;
            DisplayCurrentModeStatus();
            await RebuildCurrentPreviewAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private async void SetWatermarkPosition(string? value)
    {
        value = WatermarkPositionPreset.Normalize(value);
        if (!string.Equals(WatermarkPosition, value, StringComparison.OrdinalIgnoreCase))
        {
            WatermarkPosition = value;
            DisplayCurrentModeStatus();
            await RebuildCurrentPreviewAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private async void SetBackgroundRemovalMode(string? value)
    {
        value = BackgroundRemovalModePreset.Normalize(value);
        if (!string.Equals(BackgroundRemovalMode, value, StringComparison.OrdinalIgnoreCase))
        {
            BackgroundRemovalMode = value;
            DisplayCurrentModeStatus();
            await RebuildCurrentPreviewAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void SetBackgroundRemovalQualityMode(string? value)
    {
        value = BackgroundRemovalQualityModePreset.Normalize(value);
        if (!string.Equals(BackgroundRemovalQualityMode, value, StringComparison.OrdinalIgnoreCase))
        {
            BackgroundRemovalQualityMode = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetWatermarkRemovalQualityMode(string? value)
    {
        value = WatermarkRemovalQualityModePreset.Normalize(value);
        if (!string.Equals(WatermarkRemovalQualityMode, value, StringComparison.OrdinalIgnoreCase))
        {
            WatermarkRemovalQualityMode = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetWatermarkRemovalCleanupStrength(string? value)
    {
        value = WatermarkRemovalCleanupStrengthPreset.Normalize(value);
        if (!string.Equals(WatermarkRemovalCleanupStrength, value, StringComparison.OrdinalIgnoreCase))
        {
            WatermarkRemovalCleanupStrength = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetUpscalingScale(string? value)
    {
        value = UpscalingScaleOption.Normalize(value);
        if (!string.Equals(UpscalingScale, value, StringComparison.OrdinalIgnoreCase))
        {
            UpscalingScale = value;
            // The 10x and 100x scales always force Fast quality mode.
            if (string.Equals(value, UpscalingScaleOption.Scale10.Value, StringComparison.Ordinal) ||
                string.Equals(value, UpscalingScaleOption.Scale100.Value, StringComparison.Ordinal))
            {
                UpscalingQualityMode = UpscalingQualityModePreset.Fast.ToValue();
            }

            DisplayCurrentModeStatus();
            // The CPU warning for 8x is fire-and-forget so the synchronous command returns at
            // once; unlike SetActiveFunction it is not awaited.
            if (string.Equals(value, UpscalingScaleOption.Scale8.Value, StringComparison.Ordinal) &&
                UpscalingExecutionProvider == OnnxExecutionProvider.Cpu)
            {
                _ = ShowLocalizedInfoDialogAsync(
                    StatusTextKeys.DialogUpscalingHighScaleCpuTitle,
                    StatusTextKeys.DialogUpscalingHighScaleCpuMessage(UpscalingScaleOption.Scale8.Label));
            }
        }
    }

    [RelayCommand]
    private void SetUpscalingQualityMode(string? value)
    {
        value = UpscalingQualityModePreset.Normalize(value);
        if (!string.Equals(UpscalingQualityMode, value, StringComparison.OrdinalIgnoreCase))
        {
            UpscalingQualityMode = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtColorCount(string? value)
    {
        value = PixelArtColorCountPreset.Normalize(value);
        if (!string.Equals(PixelArtColorCount, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtColorCount = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtDithering(string? value)
    {
        value = PixelArtDitheringPreset.Normalize(value);
        if (!string.Equals(PixelArtDithering, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtDithering = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtOutline(string? value)
    {
        value = PixelArtOutlinePreset.Normalize(value);
        if (!string.Equals(PixelArtOutline, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtOutline = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtOutlineWidth(string? value)
    {
        // Normalize maps null or unknown input to a preset value, so the comparison below always
        // compares normalized values.
        var next = PixelArtOutlineWidthPreset.Normalize(value);
        if (!string.Equals(PixelArtOutlineWidth, next, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtOutlineWidth = next;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtOutputFormat(string? value)
    {
        value = PixelArtOutputFormatPreset.Normalize(value);
        if (!string.Equals(PixelArtOutputFormat, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtOutputFormat = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetCropRatioPreset(string? value)
    {
        value = CropRatioOption.Normalize(value);
        if (!string.Equals(CropRatioPreset, value, StringComparison.OrdinalIgnoreCase))
        {
            CropRatioPreset = value;
            DisplayCurrentModeStatus();
        }
    }
    
    [RelayCommand]
    private async Task SetTargetFormat(string? value)
    {
        var next = ConvertTargetFormatPreset.Normalize(value);

        // In Convert mode, picking the format the source already has asks for same-format
        // re-encoding instead of changing the target format.
        if (string.Equals(ActiveFunction, MainOperationMode.Convert.ToValue(), StringComparison.OrdinalIgnoreCase) &&
            AreFormatsEquivalent(DetectedSourceFormat(), next))
        {
            await RequestSameFormatReencodeAsync(next).ConfigureAwait(false);
            return;
        }

        await TryChangeTargetFormatAsync(next).ConfigureAwait(false);
    }

    [RelayCommand]
    private void SetResizeMethod(string? value)
    {
        value = ResizeMethodPreset.Normalize(value);
        if (!string.Equals(ResizeMethod, value, StringComparison.OrdinalIgnoreCase))
        {
            ResizeMethod = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetTiffCompression(string? value)
    {
        value = TiffCompressionPreset.Normalize(value);
        if (!string.Equals(TiffCompression, value, StringComparison.OrdinalIgnoreCase))
        {
            TiffCompression = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetConvertTiffCompression(string? value)
    {
        value = TiffCompressionPreset.Normalize(value);
        if (!string.Equals(ConvertTiffCompression, value, StringComparison.OrdinalIgnoreCase))
        {
            ConvertTiffCompression = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private async void ResetOptions()
    {
        // The mode is captured once so the reset applies to the mode that was active when the
        // command started, even if awaits below let it change.
        var operationMode = CurrentMode;
        if (operationMode == MainOperationMode.Compress)
        {
            var currentUser = _currentUser;
            var defaultPreset = CompressionQualityPreset.Default.ToValue();
            // On the free tier a premium default preset is replaced by the free default, so a
            // reset never lands on a preset the user may not use.
            var presetForCurrentTier = FreeCompressionQualityPreset.IsPremiumPreset(defaultPreset) &&
                                       string.Equals(currentUser.Tier, MembershipTier.Free.ToValue(), StringComparison.OrdinalIgnoreCase)
                ? FreeCompressionQualityPreset.Default.ToValue()
                : defaultPreset;
            // Compression options count as changed when any of preset, target-size toggle,
            // target-size text or metadata mode differs from its default; only then are defaults
            // rewritten.
            var optionsChanged =
                !string.Equals(CompressionPreset, presetForCurrentTier, StringComparison.OrdinalIgnoreCase) ||
                CompressionTargetSizeEnabled ||
                !string.IsNullOrWhiteSpace(CompressionTargetSizeText) ||
                CompressionMetadata != AppSettings.MetadataModeKeepIfPossible;

            // Premium-only modes are reverted to free before the compression defaults are applied,
            // and translations are refreshed afterwards in both branches.
            SetBackMemberModesToFree(restoreSelectedProcessOptions: false);

            if (optionsChanged)
            {
                ResetCompressionOptionsToDefaults(markDefault: true, refreshOptionState: false);
            }
            else
            {
                RefreshOptionState();
                DisplayCurrentModeStatus();
            }

            await RefreshTranslationsAsync().ConfigureAwait(false);
            return;
        }

        // Translations are refreshed only when reverting premium modes actually changed the
        // option-relevant settings, comparing signatures taken before and after.
        var beforePremiumLockRefresh = GetOptionRelevantSettingsSignature();
        SetBackMemberModesToFree(restoreSelectedProcessOptions: false);
        if (GetOptionRelevantSettingsSignature() != beforePremiumLockRefresh)
        {
            await RefreshTranslationsAsync().ConfigureAwait(false);
        }

        switch (operationMode)
        {
            case MainOperationMode.Resize:
                ResizeMethod = ResizeMethodPreset.Default.ToValue();
                ResizeWidth = "";
                ResizeHeight = "";
                ResizeShort = "";
                ResizeLong = "";
                ResizeRatioWidth = "4";
                ResizeRatioHeight = "3";
                ResizeOnlyShrink = false;
                ResizePercent = "50";
                ResizeFit = ResizeFitPreset.Default.ToValue();
                ResizeRatioFit = ResizeRatioFitPreset.Default.ToValue();
                ResizePadColor = "#FFFFFF";
                ResizeResampling = ResizeResamplingPreset.Default.ToValue();
                ResizeQuality = "80";
                ResizeMetadata = AppSettings.MetadataModeKeepIfPossible;
                break;

            case MainOperationMode.Crop:
                CropPosition = CropPositionPreset.Default.ToValue();
                CropMode = CropModePreset.Default.ToValue();
                // Crop ratio resets to the Random option, not a fixed ratio, and the width/height
                // fields are cleared.
                CropRatioPreset = CropRatioOption.Random.Value;
                CropRatioWidth = "";
                CropRatioHeight = "";
                CropWidth = "";
                CropHeight = "";
                CropPadWhenSmaller = false;
                CropPadColor = "#FFFFFF";
                CropQuality = "95";
                CropMetadata = AppSettings.MetadataModeKeepIfPossible;
                await NormalizeCropEffectOptionsAsync(manualOverride: true).ConfigureAwait(false);
                break;

            case MainOperationMode.Convert:
                TargetFormat = ConvertTargetFormatPreset.Normalize(null);
                ConvertJpegQuality = ConvertPresetOptionDefaults.JpegQuality;
                ConvertPngCompressionLevel = ConvertPresetOptionDefaults.PngCompressionLevel;
                ConvertGifColors = ConvertPresetOptionDefaults.GifColors;
                ConvertGifDither = ConvertPresetOptionDefaults.GifDither;
                ConvertWebpQuality = ConvertPresetOptionDefaults.WebpQuality;
                ConvertWebpLossless = ConvertPresetOptionDefaults.WebpLossless;
                ConvertAvifQuality = ConvertPresetOptionDefaults.AvifQuality;
                ConvertAvifLossless = ConvertPresetOptionDefaults.AvifLossless;
                ConvertHeifQuality = ConvertPresetOptionDefaults.HeifQuality;
                ConvertTiffCompression = ConvertPresetOptionDefaults.TiffCompression;
                ConvertTiffQuality = ConvertPresetOptionDefaults.TiffQuality;
                ConvertJpeg2000Quality = ConvertPresetOptionDefaults.Jpeg2000Quality;
                ConvertJxlQuality = ConvertPresetOptionDefaults.JxlQuality;
                ConvertMetadata = AppSettings.MetadataModeKeepIfPossible;
                ConvertBackgroundColor = "#FFFFFF";
                ConvertReencodeSameFormat = false;
                break;

            case MainOperationMode.Watermark:
                WatermarkType = WatermarkTypePreset.Default.ToValue();
                WatermarkText = "";
                WatermarkTextColor = "#FFFFFF";
                WatermarkImagePath = "";
                WatermarkLayout = WatermarkLayoutPreset.Default.ToValue();
                WatermarkPosition = WatermarkPositionPreset.Default.ToValue();
                WatermarkOpacity = "100";
                WatermarkSizePercent = "12";
                WatermarkTileSpacing = "80";
                await NormalizeWatermarkEffectOptionsAsync(manualOverride: true).ConfigureAwait(false);
                break;

            case MainOperationMode.BackgroundRemoval:
                BackgroundRemovalMode = BackgroundRemovalModePreset.Default.ToValue();
                BackgroundRemovalQualityMode = BackgroundRemovalQualityModePreset.Default.ToValue();
                BackgroundRemovalColor = BackgroundRemovalColorPreset.Default.ToValue();
                await NormalizeBackgroundRemovalEffectOptionsAsync(manualOverride: true).ConfigureAwait(false);
                break;

            case MainOperationMode.WatermarkRemoval:
                WatermarkRemovalQualityMode = WatermarkRemovalQualityModePreset.Default.ToValue();
                WatermarkRemovalCleanupStrength = WatermarkRemovalCleanupStrengthPreset.Default.ToValue();
                // AI high quality is kept only when the quality model is ready; otherwise the mode
                // drops to Fast.
                if (string.Equals(WatermarkRemovalQualityMode,
                        WatermarkRemovalQualityModePreset.AiHighQuality.ToValue(),
                        StringComparison.OrdinalIgnoreCase) &&
                    !await QualityModelService.EnsureReadyAsync(_settingsStore, _currentLanguage()).ConfigureAwait(false))
                {
                    WatermarkRemovalQualityMode = WatermarkRemovalQualityModePreset.Fast.ToValue();
                }

                break;

            case MainOperationMode.Upscaling:
                UpscalingScale = UpscalingScaleOption.Default.Value;
                // Upscaling resets to Premium quality and falls back to Fast when premium
                // upscaling is rate-limited. Settings are saved before normalising so the
                // normalised options start from the persisted defaults.
                UpscalingQualityMode = UpscalingQualityModePreset.Premium.ToValue();
                if (IsPremiumUpscalingRateLimited())
                {
                    UpscalingQualityMode = UpscalingQualityModePreset.Fast.ToValue();
                }

                SaveSettings();
                await NormalizeUpscalingEffectOptionsAsync(manualOverride: true).ConfigureAwait(false);
                break;

            case MainOperationMode.PixelArt:
                PixelArtPixelSize = PixelArtPixelSizeOption.Default.Value;
                PixelArtColorCount = PixelArtColorCountPreset.Default.ToValue();
                PixelArtDithering = PixelArtDitheringPreset.Default.ToValue();
                PixelArtDitheringStrength = PixelArtDitheringStrengthPreset.Default.ToValue();
                PixelArtOutline = PixelArtOutlinePreset.Default.ToValue();
                PixelArtOutlineWidth = PixelArtOutlineWidthPreset.Default.ToValue();
                PixelArtOutputFormat = PixelArtOutputFormatPreset.Default.ToValue();
                PixelArtOutputScale = PixelArtOutputScalePreset.Default.ToValue();
                PixelArtSampling = PixelArtSamplingPreset.Default.ToValue();
                PixelArtPaletteMode = PixelArtPaletteModePreset.Default.ToValue();
                PixelArtPalettePreset = PixelArtPalettePreset.Default.ToValue();
                // The palette name and the palette preset are both set to the preset default,
                // matching SetPixelArtPalettePreset, which always writes both.
                PixelArtPaletteName = PixelArtPalettePreset.Default.ToValue();
                PixelArtAlphaThreshold = PixelArtAlphaThresholdPreset.Default.ToValue();
                PixelArtCleanupIsolatedPixels = true;
                PixelArtProcessAllFrames = true;
                break;

            // The default branch is not reached for Compress, which returns early above, so it
            // only covers mode values outside the listed cases.
            default:
                CompressionPreset = CompressionQualityPreset.Default.ToValue();
                CompressionTargetSizeEnabled = false;
                CompressionTargetSizeText = "";
                CompressionMetadata = AppSettings.MetadataModeKeepIfPossible;
                break;
        }

        RefreshOptionState();

        // Non-compression resets clear the touched marks for all persisted operation properties,
        // save, clear outputs and refresh previews without awaiting them; Compress handles this in
        // ResetCompressionOptionsToDefaults.
        if (operationMode != MainOperationMode.Compress)
        {
            _touchedOptionProperties.ExceptWith(PersistedOperationPropertyNames);
            SaveSettings();
            ResetOperationOutputs();
            _ = RefreshPreviewsAsync();
        }

        DisplayCurrentModeStatus();
    }

    [RelayCommand]
    private async Task ExecuteOperationAsync()
    {
        var activeFunctionBeforeClearance = ActiveFunction;
        if (_premiumAccess.IsPremiumOperationLocked(ToMainOperationMode(activeFunctionBeforeClearance), _currentUser))
        {
            SetBackMemberModesToFree(restoreSelectedProcessOptions: false);
            await RefreshTranslationsAsync().ConfigureAwait(false);
            await RefreshPreviewsAsync().ConfigureAwait(false);
        }

        // A run starts only when the current options range is an adjustment range; otherwise it
        // returns without a message.
        if (!OptionsManager.IsAdjustmentRange(GetCurrentOptionsRange()))
        {
            return;
        }

        if (!CheckOperationConfirmed())
        {
            await ShowLocalizedInfoDialogAsync(
                StatusTextKeys.DialogOperationLimitTitle,
                StatusTextKeys.DialogOperationLimitMessage).ConfigureAwait(false);
            return;
        }

        // When no option-relevant setting changed, the user must confirm running with unchanged
        // options.
        if (!HasOptionRelevantSettingsChanged())
        {
            var shouldRunWithoutChanges = await ConfirmRunWithoutOptionChangesAsync().ConfigureAwait(false);
            if (!shouldRunWithoutChanges)
            {
                return;
            }
        }

        var pendingTiffConfirmation = GetPendingTiffCompatibilityConfirmation();
        // The TIFF compatibility dialog appears only when a confirmation is pending; declining it
        // ends the run with no message.
        if (!pendingTiffConfirmation.ShouldConfirm ||
            await ConfirmTiffCompatibilityAsync(
                pendingTiffConfirmation.StatusKey,
                pendingTiffConfirmation.OperationKey).ConfigureAwait(false))
        {
            await EnsureSelectedCustomUpscalingModelSupportedAsync().ConfigureAwait(false);

            var plan = CreateExecutionPlan(_selectedFiles, _lastInputPath);
            // A cancelled plan closes the activity guide and clears the activity log before
            // returning.
            if (plan.Cancelled)
            {
                IsActivityGuideOpen = false;
                ClearActivity();
                return;
            }

            IsActivityGuideOpen = true;
            RecordActivity(StatusTextKeys.ActivityFilesSelected(plan.Tasks.Count));
            // With no token source present, the run uses CancellationToken.None and can't be
            // cancelled through CancelOperation.
            await ExecuteOperationAsync(plan, _cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
    }

    private bool CheckOperationConfirmed()
    {
        // When the free-preview compatibility can't be determined, the fallback preview's
        // watermark flag decides; a null fallback counts as no watermark.
        var hasRestrictedWatermarkedFile = !TryGetCurrentFreePreviewCompatibility(out var isRestrictedWatermarkCompatibility)
            ? ActionPreviewFallback?.HasWatermark == true
            : !isRestrictedWatermarkCompatibility;
        var removalService = _actionTryoutService.GetService(ActionTryoutArea.Removal);
        var successfulRemovalWasDisabled = false;
        // The free removal success is consumed only when no restricted watermarked file is
        // involved; the && short-circuit keeps TryConsumeFreeSuccess from running otherwise, so
        // that allowance is not spent on a run that needs confirmation anyway.
        var disableConfirmDialogForRemovalUsage = !hasRestrictedWatermarkedFile &&
                                                 removalService.TryConsumeFreeSuccess(out successfulRemovalWasDisabled);
        // When consuming the free success disabled the removal tryout, pending tryouts no longer
        // count toward confirmation for this run.
        var pendingRemovalTryoutCount = successfulRemovalWasDisabled
            ? 0
            : removalService.PendingTryoutCount;
        var shouldConfirmThisRun = !disableConfirmDialogForRemovalUsage && (hasRestrictedWatermarkedFile || pendingRemovalTryoutCount > 0);
        var shouldConfirmHighScaleCost = ShouldConfirmHighScaleUpscalingCost();
        // The run proceeds only when neither a restricted-watermark confirmation nor the CPU 8x
        // upscaling cost confirmation is needed; either one makes this return false and the caller
        // shows the limit dialog.
        _confirmed = !shouldConfirmThisRun && !shouldConfirmHighScaleCost;
        // This stays false whenever this method returns true, because it needs
        // shouldConfirmThisRun while _confirmed requires its negation.
        _runsRestrictedWatermarkCompatibilityTool = shouldConfirmThisRun && _confirmed;
        return _confirmed;
    }

    private bool ShouldConfirmHighScaleUpscalingCost()
    {
        // The 8x CPU cost confirmation applies only in Upscaling mode when at least one file or
        // folder is selected.
        return CurrentMode == MainOperationMode.Upscaling &&
               string.Equals(UpscalingScale, UpscalingScaleOption.Scale8.Value, StringComparison.Ordinal) &&
               UpscalingExecutionProvider == OnnxExecutionProvider.Cpu &&
               SelectedFilesAndFolders().Length > 0;
    }

    [RelayCommand]
    private void CancelOperation()
    {
        // The first cancel request only sets IsCanceled and returns; the token is cancelled and
        // external work cleaned up on a later request while IsCanceled is still true.
        if(IsCanceled == false)
        {
            IsCanceled = true;
            return;
        }

        // A token that is already cancelled means cleanup has run or is running, so repeated
        // clicks do nothing more.
        if(_cancellationTokenSource?.Token.IsCancellationRequested == true) return;
            
        // The token is cancelled before native and external work are cleaned up, so workers
        // observing it stop taking new items while their active work is torn down.
        _cancellationTokenSource?.Cancel();

        if(ImageMagickSessions.CanCleanupActiveSubmittedWork)
            ImageMagickSessions.CleanupActiveSubmittedWork();
            
        if(ExternalProcessRunner.CanCleanupActiveExternalProcessWork)
           ExternalProcessRunner.CleanupActiveExternalProcessWork();
    }

    [RelayCommand]
    private void SetPixelArtOutputScale(string? value)
    {
        value = PixelArtOutputScalePreset.Normalize(value);
        if (!string.Equals(PixelArtOutputScale, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtOutputScale = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtSampling(string? value)
    {
        value = PixelArtSamplingPreset.Normalize(value);
        if (!string.Equals(PixelArtSampling, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtSampling = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtOutlineScope(string? value)
    {
        value = PixelArtOutlineScopePreset.Normalize(value);
        if (!string.Equals(PixelArtOutlineScope, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtOutlineScope = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetPixelArtPaletteMode(string? value)
    {
        value = PixelArtPaletteModePreset.Normalize(value);
        if (!string.Equals(PixelArtPaletteMode, value, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtPaletteMode = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private async void SetPixelArtPalettePreset(string? value)
    {
        var normalized = PixelArtPalettePreset.Normalize(value);
        if (!string.Equals(PixelArtPaletteName, normalized, StringComparison.OrdinalIgnoreCase))
        {
            PixelArtPaletteName = normalized;
            PixelArtPalettePreset = normalized;
            DisplayCurrentModeStatus();
            await RebuildCurrentPreviewAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void SetResizeFit(string? value)
    {
        value = ResizeFitPreset.Normalize(value);
        if (!string.Equals(ResizeFit, value, StringComparison.OrdinalIgnoreCase))
        {
            ResizeFit = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetResizeRatioFit(string? value)
    {
        value = ResizeRatioFitPreset.Normalize(value);
        if (!string.Equals(ResizeRatioFit, value, StringComparison.OrdinalIgnoreCase))
        {
            ResizeRatioFit = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetResizeResampling(string? value)
    {
        value = ResizeResamplingPreset.Normalize(value);
        if (!string.Equals(ResizeResampling, value, StringComparison.OrdinalIgnoreCase))
        {
            ResizeResampling = value;
            DisplayCurrentModeStatus();
        }
    }

    [RelayCommand]
    private void SetResizeMetadata(string? value)
    {
        value = MetadataModePreset.Normalize(value);
        if (!string.Equals(ResizeMetadata, value, StringComparison.OrdinalIgnoreCase))
        {
            ResizeMetadata = value;
            DisplayCurrentModeStatus();
        }
    }

    private sealed partial record ProcessedResultSnapshot(
        string Path,
        string Format,
        string Dimensions,
        long Bytes,
        string Size,
        bool IsAnimated,
        int FormatChangeDirection,
        int DimensionsChangeDirection,
        int SizeChangeDirection,
        string Operation,
        ImageContentMapping ContentMapping,
        bool KeptOriginal,
        string StatusKey,
        string OperationInfoKey,
        string? OperationInfoParameterName,
        string OperationInfoParameterValue);
}
