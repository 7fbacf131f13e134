/*
 * Two immutable records hold the settings for a pixel-art conversion and describe its output. The
 * positional parameters must be given, while the init-only properties keep the defaults written
 * here unless an object initializer sets them.
 */
using System;
using System.Collections.Generic;

namespace PicSmaller.Services
{
    public sealed record ImagePixelArtOptions(
        int PixelSize,
        int ColorCount,
        string CustomColor,
        int Detail,
        string Dithering,
        int DitheringStrength,
        string Outline,
        int OutlineWidth,
        string OutputFormat)
    {
        public string OutputScale { get; init; } = "Original";
        public string Sampling { get; init; } = "Dominant";
        public string OutlineScope { get; init; } = "Both";
        public string PaletteMode { get; init; } = "Auto";
        public string PalettePreset { get; init; } = "Pico8";
        /// <summary>
        /// Unlike the result's list, this one has no default and stays null unless set. Record
        /// equality compares it by reference, not by its contents.
        /// </summary>
        public IReadOnlyList<string> PaletteColors { get; init; }
        public int AlphaThreshold { get; init; } = 128;
        public bool CleanupIsolatedPixels { get; init; }
        public bool ProcessAllFrames { get; init; }
    }

    public sealed record ImagePixelArtResult(
        string OutputPath,
        int Width,
        int Height)
    {
        public bool IsAnimated { get; init; }
        public IReadOnlyList<string> PaletteColors { get; init; } = Array.Empty<string>();
    }

}
