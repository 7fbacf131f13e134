/*
 * Immutable record holding a source rectangle as double-precision position and size.
 */
namespace PicSmaller.Models;

public sealed record ImageContentMapping(
    double SourceX,
    double SourceY,
    double SourceWidth,
    double SourceHeight);
