/*
 * Immutable record describing one compression outcome: output path, byte counts, kept-original
 * flag and engine.
 */
namespace PicSmaller.Models;

public sealed record ImageCompressionResult(
    string OutputPath,
    long OriginalBytes,
    long CompressedBytes,
    bool KeptOriginal,
    string EngineName)
{
    public string OutcomeKey { get; init; } = string.Empty;
}
