/*
 * Holds pixel-art settings as string modes, each with boolean helpers for the view. Commands
 * normalize their arguments to the allowed values, and this code also imports and exports palette
 * files. The palette state is the mode, the preset id, the imported colours and the palette name.
 * RefreshPixelArtPaletteSwatches turns whichever source is active into swatches and re-raises the
 * summaries. BuildPixelArtOptions folds all settings into the record passed to the processing
 * service. The output size text comes from the first ready file's dimension string.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

partial class MainWindowViewModel
{
    /// <summary>
    /// The setter raises change notifications for the two properties computed from this list,
    /// because nothing else would refresh them.
    /// </summary>
    public IReadOnlyList<string> PixelArtImportedPaletteColors
    {
        get => _pixelArtImportedPaletteColors;
        private set
        {
            _pixelArtImportedPaletteColors = value;
            OnPropertyChanged(nameof(HasPixelArtImportedPalette));
            OnPropertyChanged(nameof(PixelArtImportedPaletteSummaryText));
        }
    }

    public bool HasPixelArtImportedPalette => PixelArtImportedPaletteColors.Count > 0;
    public bool CanExportPixelArtPalette => PixelArtPaletteSwatches.Count > 0;
    public bool IsPixelArtOutputOriginal => PixelArtOutputScale == "Original";
    public bool IsPixelArtOutputGrid => PixelArtOutputScale == "Grid";
    public bool IsPixelArtSamplingAverage => PixelArtSampling == "Average";
    public bool IsPixelArtSamplingDominant => PixelArtSampling == "Dominant";
    public bool IsPixelArtOutlineScopeSubject => PixelArtOutlineScope == "Subject";
    public bool IsPixelArtOutlineScopeShapes => PixelArtOutlineScope == "Shapes";
    public bool IsPixelArtOutlineScopeBoth => PixelArtOutlineScope == "Both";
    public bool IsPixelArtPaletteAuto => PixelArtPaletteMode == "Auto";
    public bool IsPixelArtPaletteTheme => PixelArtPaletteMode == "Theme";
    public bool IsPixelArtPalettePreset => PixelArtPaletteMode == "Preset";
    public bool IsPixelArtPaletteCustom => PixelArtPaletteMode == "Custom";
    /// <summary>
    /// Colour count is used only when palettes are generated: Auto, and the Theme ramp built from
    /// the custom colour.
    /// </summary>
    public bool HasPixelArtColorCountOption => PixelArtPaletteMode is "Auto" or "Theme";
    public bool IsPixelArtDitheringBayerCoarse => PixelArtDithering == "BayerCoarse";
    public bool IsPixelArtDitheringBayerFine => PixelArtDithering == "BayerFine";
    public bool IsPixelArtDitheringBlueNoise => PixelArtDithering == "BlueNoise";
    public bool IsPixelArtOutputGif => PixelArtOutputFormat == "GIF";
    public bool SupportsPixelArtAnimation => ImagePixelArtService.SupportsAnimation(PixelArtOutputFormat);

    /// <summary>
    /// A width of zero means no ready file, or unparsable dimensions. Grid mode shows the cell
    /// count from CalculateGridSize. Original mode shows the source size.
    /// </summary>
    public string PixelArtOutputSizeText =>
        ResolvePixelArtGridSize() is var (width, height) && width > 0
            ? PixelArtOutputScale == "Grid"
                ? _localizationService.Format("pixelArt.outputSize.grid", ("size", $"{width} × {height}"))
                : _localizationService.Format("pixelArt.outputSize.original", ("size", $"{width} × {height}"))
            : T("pixelArt.outputSize.unknown");

    /// <summary>
    /// Auto has no fixed colour list, so a hint is shown instead of a swatch count.
    /// </summary>
    public string PixelArtPaletteSummaryText =>
        PixelArtPaletteMode == "Auto"
            ? T("pixelArt.palette.auto.hint")
            : _localizationService.Format("pixelArt.palette.count", ("count", PixelArtPaletteSwatches.Count.ToString()));

    public string PixelArtImportedPaletteSummaryText =>
        HasPixelArtImportedPalette
            ? _localizationService.Format("pixelArt.palette.imported", ("name", ResolvePixelArtPaletteName()), ("count", PixelArtImportedPaletteColors.Count.ToString()))
            : T("pixelArt.palette.notImported");

    [RelayCommand]
    private void SetPixelArtOutputScale(string value)
    {
        // Any value other than "Grid", including null, becomes "Original".
        PixelArtOutputScale = value == "Grid" ? "Grid" : "Original";
    }

    [RelayCommand]
    private void SetPixelArtSampling(string value)
    {
        // Any value other than "Average" becomes "Dominant".
        PixelArtSampling = value == "Average" ? "Average" : "Dominant";
    }

    [RelayCommand]
    private void SetPixelArtOutlineScope(string value)
    {
        // Unknown values fall back to "Both".
        PixelArtOutlineScope = value is "Subject" or "Shapes" ? value : "Both";
    }

    [RelayCommand]
    private void SetPixelArtPaletteMode(string value)
    {
        // Custom is refused while no palette is imported, so the mode is left as it was. Unknown
        // values become "Auto".
        if (value == "Custom" && !HasPixelArtImportedPalette)
        {
            return;
        }

        PixelArtPaletteMode = value is "Theme" or "Preset" or "Custom" ? value : "Auto";
    }

    [RelayCommand]
    private void SetPixelArtPalettePreset(string value)
    {
        // Unknown preset ids fall back to "Pico8". Choosing any preset also switches the mode to
        // Preset.
        PixelArtPalettePreset = PixelArtPalettes.TryGetPreset(value, out _) ? value : "Pico8";
        PixelArtPaletteMode = "Preset";
    }

    public void ImportPixelArtPalette(string path)
    {
        try
        {
            // Read runs before any state changes, so a failure of one of the filtered types leaves
            // the palette settings untouched. Other exception types propagate.
            var colors = PixelArtPalettes.Read(path);
            // The colour list's setter rebuilds the summary from the name and the mode, so both are
            // set first.
            PixelArtPaletteName = Path.GetFileNameWithoutExtension(path);
            PixelArtPaletteMode = "Custom";
            PixelArtImportedPaletteColors = colors;
            // Rebuilds the swatches only after the mode and the colours are both in place.
            RefreshPixelArtPaletteSwatches();
            ActionDescription = _localizationService.Format("pixelArt.palette.imported", ("name", ResolvePixelArtPaletteName()), ("count", colors.Count.ToString()));
        }
        catch (Exception exception) when (IsPaletteFileException(exception))
        {
            ActionDescription = T("pixelArt.palette.importFailed");
        }
    }

    /// <summary>
    /// Exports whatever swatches the current mode produced. In Auto there are none, so a failure is
    /// reported without writing anything.
    /// </summary>
    public void ExportPixelArtPalette(string path)
    {
        var colors = PixelArtPaletteSwatches.Select(swatch => swatch.Hex).ToArray();
        if (colors.Length == 0)
        {
            ActionDescription = T("pixelArt.palette.exportFailed");
            return;
        }

        try
        {
            PixelArtPalettes.Write(path, colors, ResolvePixelArtPaletteName());
            ActionDescription = T("pixelArt.palette.exported");
        }
        catch (Exception exception) when (IsPaletteFileException(exception))
        {
            ActionDescription = T("pixelArt.palette.exportFailed");
        }
    }

    /// <summary>
    /// This name appears in the summaries and is written into exported files. Outside Preset mode,
    /// and for a blank custom name, it defaults to "PicSmaller".
    /// </summary>
    public string ResolvePixelArtPaletteName()
    {
        return PixelArtPaletteMode switch
        {
            "Preset" => PixelArtPalettePreset,
            "Custom" => string.IsNullOrWhiteSpace(PixelArtPaletteName) ? "PicSmaller" : PixelArtPaletteName,
            _ => "PicSmaller"
        };
    }

    /// <summary>
    /// Exception filter for palette reads and writes. Types not listed here escape the catch
    /// blocks.
    /// </summary>
    private static bool IsPaletteFileException(Exception exception)
    {
        return exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or FormatException
            or ArgumentException
            or NotSupportedException;
    }

    private ImagePixelArtOptions BuildPixelArtOptions()
    {
        // Custom without imported colours degrades to Auto, so the service never receives Custom
        // with null colours.
        var paletteMode = PixelArtPaletteMode == "Custom" && !HasPixelArtImportedPalette ? "Auto" : PixelArtPaletteMode;
        return new ImagePixelArtOptions(
            ClampOption(PixelArtPixelSize, 1, 64),
            PixelArtColorCount,
            paletteMode == "Theme" ? PixelArtCustomColor : null,
            ClampOption(PixelArtDetail / 10, 0, 10),
            PixelArtDithering,
            ClampOption(PixelArtDitheringStrength / 10, 0, 10),
            PixelArtOutline,
            PixelArtOutlineWidth,
            PixelArtOutputFormat)
        {
            OutputScale = PixelArtOutputScale,
            Sampling = PixelArtSampling,
            OutlineScope = PixelArtOutlineScope,
            PaletteMode = paletteMode,
            PalettePreset = PixelArtPalettePreset,
            PaletteColors = paletteMode == "Custom" ? PixelArtImportedPaletteColors : null,
            AlphaThreshold = ClampOption(PixelArtAlphaThreshold * 255.0 / 100.0, 1, 255),
            CleanupIsolatedPixels = PixelArtCleanupIsolatedPixels,
            ProcessAllFrames = PixelArtProcessAllFrames
        };
    }

    private (int Width, int Height) ResolvePixelArtGridSize()
    {
        // Only the first ready, error-free file with dimensions is used. With none, the size is
        // (0, 0).
        var item = Files.FirstOrDefault(item => item.IsReady && !item.HasError && !string.IsNullOrEmpty(item.Dimensions));
        if (item == null || !TryParseDimensions(item.Dimensions, out var width, out var height))
        {
            return (0, 0);
        }

        return PixelArtOutputScale == "Grid"
            ? ImagePixelArtService.CalculateGridSize(width, height, ClampOption(PixelArtPixelSize, 1, 64))
            : (width, height);
    }

    private static bool TryParseDimensions(string value, out int width, out int height)
    {
        width = 0;
        height = 0;
        var parts = value.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Parses text such as "640 x 480" from FormatDimensions into (640, 480). Anything other
        // than two integer parts fails.
        return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height);
    }

    private void RefreshPixelArtPaletteSwatches()
    {
        // Auto yields no swatches, and Theme builds a ramp from the custom colour and the colour
        // count.
        var colors = PixelArtPaletteMode switch
        {
            "Theme" => PixelArtPalettes.CreateThemeRamp(PixelArtCustomColor, PixelArtColorCount),
            "Preset" => PixelArtPalettes.GetPreset(PixelArtPalettePreset).Colors,
            "Custom" => PixelArtImportedPaletteColors,
            _ => Array.Empty<string>()
        };
        PixelArtPaletteSwatches.Clear();
        foreach (var color in colors)
        {
            PixelArtPaletteSwatches.Add(new PixelArtSwatch(color));
        }

        // These two are computed from the swatch list, so they are re-raised after it changes.
        OnPropertyChanged(nameof(CanExportPixelArtPalette));
        OnPropertyChanged(nameof(PixelArtPaletteSummaryText));
    }

    private void InitializePixelArtPalettePresetOptions()
    {
        PixelArtPalettePresetOptions.Clear();
        foreach (var id in PixelArtPalettes.PresetIds)
        {
            var preset = PixelArtPalettes.GetPreset(id);
            // Each option previews at most the first 8 colours, and is marked selected when it
            // matches the current preset.
            PixelArtPalettePresetOptions.Add(new PixelArtPalettePresetOption(
                id,
                ResolvePixelArtPresetName(id),
                preset.Colors.Count,
                new ObservableCollection<PixelArtSwatch>(preset.Colors.Take(8).Select(color => new PixelArtSwatch(color))))
            {
                IsSelected = id == PixelArtPalettePreset
            });
        }
    }

    private void UpdatePixelArtPalettePresetSelection()
    {
        foreach (var option in PixelArtPalettePresetOptions)
        {
            // At most one option is selected, because preset ids are compared with the single
            // current id.
            option.IsSelected = option.Id == PixelArtPalettePreset;
        }
    }

    private void RefreshPixelArtPalettePresetNames()
    {
        foreach (var option in PixelArtPalettePresetOptions)
        {
            option.UpdateName(ResolvePixelArtPresetName(option.Id));
        }
    }

    private string ResolvePixelArtPresetName(string id)
    {
        // Lowercases the first character, so "Pico8" looks up "pixelArt.palette.preset.pico8". An
        // empty id would throw on id[0].
        return T($"pixelArt.palette.preset.{char.ToLowerInvariant(id[0])}{id[1..]}");
    }

    private void ResetPixelArtPaletteImport()
    {
        // Assigning through the property also raises the imported-palette summary changes.
        PixelArtImportedPaletteColors = Array.Empty<string>();
        PixelArtPaletteName = string.Empty;
    }
}
