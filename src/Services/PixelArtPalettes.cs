/*
 * Loads, saves and generates palettes held as lists of "#RRGGBB" strings, and serves a fixed set
 * of built-in presets. Read chooses a binary Adobe color table reader or a line-based text reader
 * by extension. Both results then pass through Deduplicate and the 256-color cap. Write goes the
 * other way: it chooses JASC, bare hex or GIMP text by extension and turns each string back into
 * bytes through ToRgb. CreateThemeRamp builds a dark-to-light ramp around one accent by blending
 * in Oklab space and converting back to sRGB hex.
 */
using System.Globalization;
using System.Text;

namespace PicSmaller.Services;

public static class PixelArtPalettes
{
    /// <summary>
    /// Upper bound on palette size, used both when reading files and when clamping ramp length. It
    /// also equals the number of entries read from an Adobe color table.
    /// </summary>
    public const int MaximumColors = 256;
    /// <summary>
    /// Keys are matched ordinally, so lookups are case-sensitive, and each preset's colors are
    /// already deduplicated.
    /// </summary>
    private static readonly Dictionary<string, PixelArtPalettePreset> PresetsById = BuildPresets();
    public static IReadOnlyList<string> PresetIds { get; } =
    [
        "OneBit", "GameBoy", "Cga", "Commodore64", "Pico8", "Sweetie16", "Dawnbringer16", "Dawnbringer32",
        "Endesga32", "Nes", "Aap64"
    ];

    /// <summary>
    /// Null is handled first because Dictionary.TryGetValue throws on a null key. On failure,
    /// preset is null despite the non-nullable signature.
    /// </summary>
    public static bool TryGetPreset(string id, out PixelArtPalettePreset preset)
    {
        if (id is null)
        {
            preset = null!;
            return false;
        }
        return PresetsById.TryGetValue(id, out preset!);
    }

    /// <summary>
    /// A null or unknown id falls back to the Pico8 preset, so this never fails for a missing id.
    /// </summary>
    public static PixelArtPalettePreset GetPreset(string id) =>
        id is not null && PresetsById.TryGetValue(id, out PixelArtPalettePreset? preset) ? preset : PresetsById["Pico8"];

    /// <summary>
    /// Accepts only the exact "#RRGGBB" shape, in either letter case, so "#FFF" and "FF0000" are
    /// rejected. This is the form that ToRgb and the writers expect.
    /// </summary>
    public static bool IsHexColor(string value) =>
        value is not null && value.Length == 7 && value[0] == '#' && value.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;

    /// <summary>
    /// Returns at most MaximumColors unique colors in file order. Duplicates are dropped before the
    /// cap, so a file with repeats can still supply 256 distinct entries.
    /// </summary>
    public static IReadOnlyList<string> Read(string path)
    {
        var colors = Path.GetExtension(path).Equals(".act", StringComparison.OrdinalIgnoreCase)
            ? ReadAdobeColorTable(path)
            : ReadTextPalette(path);
        var deduplicated = Deduplicate(colors);
        // Throws rather than returning an empty palette, for example when a text file holds only
        // headers and comments.
        if (deduplicated.Count == 0)
        {
            throw new InvalidDataException("The palette file contains no readable colors.");
        }
        return deduplicated.Count <= MaximumColors ? deduplicated : deduplicated.Take(MaximumColors).ToArray();
    }

    /// <summary>
    /// .pal writes JASC, .hex and .txt write bare hex lines, and any other extension writes GIMP.
    /// Output is UTF-8 without a byte-order mark. Every color must be "#RRGGBB", because the
    /// writers slice or parse it.
    /// </summary>
    public static void Write(string path, IReadOnlyList<string> colors, string paletteName)
    {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".pal", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(path, BuildJascPalette(colors), new UTF8Encoding(false));
        }
        else if (extension.Equals(".hex", StringComparison.OrdinalIgnoreCase) ||
                 extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(path, BuildHexPalette(colors), new UTF8Encoding(false));
        }
        else
        {
            File.WriteAllText(path, BuildGimpPalette(colors, paletteName), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Each pair of digits after the '#' becomes one byte, so "#FF8000" gives (255, 128, 0). Input
    /// that fails IsHexColor throws.
    /// </summary>
    public static (byte Red, byte Green, byte Blue) ToRgb(string hex) => (
        byte.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        byte.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        byte.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    /// <summary>
    /// With colorCount 5 the blend positions are 0, 0.25, 0.5, 0.75 and 1, which gives black,
    /// halfway to the accent, the accent, halfway to white, and white. Clamping to at least 2 keeps
    /// count - 1 from being zero. The result can be shorter than requested when steps round to the
    /// same hex, as with a black accent.
    /// </summary>
    public static IReadOnlyList<string> CreateThemeRamp(string hex, int colorCount)
    {
        var count = Math.Clamp(colorCount, 2, MaximumColors);
        var (red, green, blue) = ToRgb(hex);
        var accent = ToOkLab(red, green, blue);
        var black = ToOkLab(0, 0, 0);
        var white = ToOkLab(255, 255, 255);
        var colors = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            var amount = index / (double)(count - 1);
            var color = amount <= 0.5
                ? Blend(black, accent, amount * 2)
                : Blend(accent, white, (amount - 0.5) * 2);
            colors.Add(FromOkLab(color));
        }
        return Deduplicate(colors);
    }

    /// <summary>
    /// Linearizes each channel, mixes the channels into three intermediate responses, takes cube
    /// roots, then mixes again into lightness and two opposing color axes. FromOkLab reverses these
    /// steps in the opposite order.
    /// </summary>
    private static (double L, double a, double b) ToOkLab(byte red, byte green, byte blue)
    {
        var r = ToLinear(red);
        var g = ToLinear(green);
        var b = ToLinear(blue);
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    private static string FromOkLab((double L, double a, double b) color)
    {
        var l = color.L + 0.3963377774 * color.a + 0.2158037573 * color.b;
        var m = color.L - 0.1055613458 * color.a - 0.0638541728 * color.b;
        var s = color.L - 0.0894841775 * color.a - 1.2914855480 * color.b;
        // Cubing undoes the cube roots taken in ToOkLab before the linear RGB matrix is applied.
        l = l * l * l;
        m = m * m * m;
        s = s * s * s;
        var red = Encode(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s);
        var green = Encode(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s);
        var blue = Encode(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s);
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// Interpolates each component separately: amount 0 returns first, 1 returns second, and 0.5
    /// gives the midpoint.
    /// </summary>
    private static (double L, double a, double b) Blend(
        (double L, double a, double b) first,
        (double L, double a, double b) second,
        double amount) =>
        (first.L + ((second.L - first.L) * amount),
            first.a + ((second.a - first.a) * amount),
            first.b + ((second.b - first.b) * amount));

    /// <summary>
    /// sRGB decoding curve: small values are scaled linearly and the rest follow the 2.4 power, so
    /// 0 maps to 0 and 255 maps to 1.
    /// </summary>
    private static double ToLinear(byte value)
    {
        var normalized = value / 255d;
        return normalized <= 0.04045 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
    }

    private static byte Encode(double value)
    {
        // Blended colors can fall outside the sRGB gamut, so each linear channel is clamped to
        // 0..1 before encoding. The final clamp guards against rounding at the ends.
        var linear = Math.Clamp(value, 0, 1);
        var normalized = linear <= 0.0031308 ? linear * 12.92 : (1.055 * Math.Pow(linear, 1 / 2.4)) - 0.055;
        return (byte)Math.Clamp((int)Math.Round(normalized * 255), 0, 255);
    }

    private static List<string> ReadTextPalette(string path)
    {
        var colors = new List<string>();
        // Only the first 8,192 lines are read, which bounds the work on large or non-palette
        // files.
        foreach (var line in File.ReadLines(path).Take(8_192))
        {
            var trimmed = line.Trim();
            // Skips GIMP and JASC header lines (including the JASC version "0100"), ';' comments,
            // and '#' lines unless they are 7 or 9 characters long. The JASC count line, such as
            // "16", matches neither parser below and is dropped.
            if (trimmed.Length == 0 || (trimmed[0] == '#' && trimmed.Length is not (7 or 9)) || trimmed[0] == ';' ||
                trimmed.StartsWith("GIMP", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Name:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Columns:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("JASC", StringComparison.OrdinalIgnoreCase) ||
                trimmed == "0100")
            {
                continue;
            }
            // A GIMP row such as "255 128 0 Orange" fails the hex parse because "255" is not six
            // digits, and then parses as a decimal triplet.
            if (TryParseHexLine(trimmed, out var hex)) colors.Add(hex);
            else if (TryParseTripletLine(trimmed, out var triplet)) colors.Add(triplet);
        }
        return colors;
    }

    private static bool TryParseHexLine(string line, out string color)
    {
        color = string.Empty;
        // Only the first token counts, so trailing names are ignored. The caller has already
        // skipped empty lines, so index 0 exists.
        var token = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('#');
        // Eight digits keep the last six, so "80FF8000" becomes "FF8000".
        if (token.Length == 8)
        {
            token = token[2..];
        }
        if (token.Length != 6 || token.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") >= 0) return false;
        color = "#" + token.ToUpperInvariant();
        return true;
    }

    private static bool TryParseTripletLine(string line, out string color)
    {
        color = string.Empty;
        var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Needs at least three tokens, each an integer from 0 to 255. "300 0 0" fails, and any
        // tokens after the third are ignored.
        if (parts.Length < 3 || !byte.TryParse(parts[0], out var red) ||
            !byte.TryParse(parts[1], out var green) || !byte.TryParse(parts[2], out var blue)) return false;
        color = $"#{red:X2}{green:X2}{blue:X2}";
        return true;
    }

    private static List<string> ReadAdobeColorTable(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The loop below can index up to byte 767, so all 256 RGB triples must be present.
        if (bytes.Length < 768)
        {
            throw new InvalidDataException("The color table file is truncated.");
        }
        // Bytes 768 and 769, when present, hold a big-endian count: 0x00 0x10 gives 16. Without
        // those bytes, all 256 entries are used.
        var declaredCount = bytes.Length >= 770 ? (bytes[768] << 8) | bytes[769] : MaximumColors;
        // A count of 0 means 256, and larger values are capped, so offsets stay within the first
        // 768 bytes.
        var count = Math.Clamp(declaredCount == 0 ? MaximumColors : declaredCount, 1, MaximumColors);
        var colors = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = index * 3;
            colors.Add($"#{bytes[offset]:X2}{bytes[offset + 1]:X2}{bytes[offset + 2]:X2}");
        }
        return colors;
    }

    private static string BuildGimpPalette(IReadOnlyList<string> colors, string paletteName)
    {
        var builder = new StringBuilder();
        builder.Append("GIMP Palette\n");
        builder.Append("Name: ").Append(paletteName).Append('\n');
        builder.Append("Columns: 8\n#\n");
        foreach (var (red, green, blue) in colors.Select(ToRgb))
        {
            // Three right-aligned decimal channels, a tab, then the hex, for example "255 128
            // 0\tFF8000".
            builder.Append(red.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append(' ')
                .Append(green.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append(' ')
                .Append(blue.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append('\t')
                .Append($"{red:X2}{green:X2}{blue:X2}").Append('\n');
        }
        return builder.ToString();
    }

    private static string BuildHexPalette(IReadOnlyList<string> colors)
    {
        var builder = new StringBuilder();
        foreach (var color in colors)
        {
            builder.Append(color.AsSpan(1)).Append('\n');
        }
        return builder.ToString();
    }

    private static string BuildJascPalette(IReadOnlyList<string> colors)
    {
        var builder = new StringBuilder();
        // JASC layout: the header, version 0100, the color count, then one decimal "R G B" line
        // per color.
        builder.Append("JASC-PAL\n0100\n").Append(colors.Count).Append('\n');
        foreach (var (red, green, blue) in colors.Select(ToRgb))
        {
            builder.Append(red).Append(' ').Append(green).Append(' ').Append(blue).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keeps first occurrences in input order. The comparison ignores case, so "#ff0000" after
    /// "#FF0000" is dropped.
    /// </summary>
    private static List<string> Deduplicate(IEnumerable<string> colors)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<string>();
        foreach (var color in colors)
        {
            if (seen.Add(color))
            {
                unique.Add(color);
            }
        }
        return unique;
    }

    /// <summary>
    /// Each preset string is split on spaces, each value is prefixed with '#', and the list is
    /// deduplicated. ToDictionary throws on a repeated id.
    /// </summary>
    private static Dictionary<string, PixelArtPalettePreset> BuildPresets() => new (string Id, string Colors)[]
    {
        ("OneBit", "000000 FFFFFF"),
        ("GameBoy", "0F380F 306230 8BAC0F 9BBC0F"),
        ("Cga", "000000 0000AA 00AA00 00AAAA AA0000 AA00AA AA5500 AAAAAA 555555 5555FF 55FF55 55FFFF FF5555 FF55FF FFFF55 FFFFFF"),
        ("Commodore64", "000000 FFFFFF 880000 AAFFEE CC44CC 00CC55 0000AA EEEE77 DD8855 664400 FF7777 333333 777777 AAFF66 0088FF BBBBBB"),
        ("Pico8", "000000 1D2B53 7E2553 008751 AB5236 5F574F C2C3C7 FFF1E8 FF004D FFA300 FFEC27 00E436 29ADFF 83769C FF77A8 FFCCAA"),
        ("Sweetie16", "1A1C2C 5D275D B13E53 EF7D57 FFCD75 A7F070 38B764 257179 29366F 3B5DC9 41A6F6 73EFF7 F4F4F4 94B0C2 566C86 333C57"),
        ("Dawnbringer16", "140C1C 442434 30346D 4E4A4E 854C30 346524 D04648 757161 597DCE D27D2C 8595A1 6DAA2C D2AA99 6DC2CA DAD45E DEEED6"),
        ("Dawnbringer32", "000000 222034 45283C 663931 8F563B DF7126 D9A066 EEC39A FBF236 99E550 6ABE30 37946E 4B692F 524B24 323C39 3F3F74 306082 5B6EE1 639BFF 5FCDE4 CBDBFC FFFFFF 9BADB7 847E87 696A6A 595652 76428A AC3232 D95763 D77BBA 8F974A 8A6F30"),
        ("Endesga32", "BE4A2F D77643 EAD4AA E4A672 B86F50 733E39 3E2731 A22633 E43B44 F77622 FEAE34 FEE761 63C74D 3E8948 265C42 193C3E 124E89 0099DB 2CE8F5 FFFFFF C0CBDC 8B9BB4 5A6988 3A4466 262B44 181425 FF0044 68386C B55088 F6757A E8B796 C28569"),
        ("Nes", "7C7C7C 0000FC 0000BC 4428BC 940084 A80020 A81000 881400 503000 007800 006800 005800 004058 000000 BCBCBC 0078F8 0058F8 6844FC D800CC E40058 F83800 E45C10 AC7C00 00B800 00A800 00A844 008888 F8F8F8 3CBCFC 6888FC 9878F8 F878F8 F85898 F87858 FCA044 F8B800 B8F818 58D854 58F898 00E8D8 787878 FCFCFC A4E4FC B8B8F8 D8B8F8 F8B8F8 F8A4C0 F0D0B0 FCE0A8 F8D878 D8F878 B8F8B8 B8F8D8 00FCFC F8D8F8"),
        ("Aap64", "060608 141013 3B1725 73172D B4202A DF3E23 FA6A0A F9A31B FFD541 FFFC40 D6F264 9CDB43 59C135 14A02E 1A7A3E 24523B 122020 143464 285CC4 249FDE 20D6C7 A6FCDB FFFFFF FEF3C0 FAD6B8 F5A097 E86A73 BC4A9B 793A80 403353 242234 322B28 71413B BB7547 DBA463 F4D29C DAE0EA B3B9D1 8B93AF 6D758D 4A5462 333941 422433 5B3138 8E5252 BA756A E9B5A3 E3E6FF B9BFFB 849BE4 588DBE 477D85 23674E 328464 5DAF8D 92DCBA CDF7E2 E4D2AA C7B08B A08662 796755 5A4E44 423934 2B2622"),
    }.ToDictionary(
        static definition => definition.Id,
        static definition => new PixelArtPalettePreset(
            definition.Id,
            Deduplicate(definition.Colors.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(static value => "#" + value))),
        StringComparer.Ordinal);
}
