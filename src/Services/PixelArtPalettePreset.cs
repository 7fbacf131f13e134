namespace PicSmaller.Services;

/// <summary>
/// A built-in pixel art palette: its id, as listed in PixelArtPalettes.PresetIds, and its colors
/// as "#RRGGBB" strings.
/// </summary>
public sealed record PixelArtPalettePreset(string Id, IReadOnlyList<string> Colors);
