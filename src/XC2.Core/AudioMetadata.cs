/*
 * Immutable record holding a track's identifiers, titles, duration and loop range, all in seconds.
 */
namespace XC2.Core;

public sealed record BgmTrackInfo(
    string Id,
    string FileName,
    string Title,
    string Subtitle,
    double DurationSec,
    double LoopStartSec,
    double LoopEndSec,
    bool Available);
