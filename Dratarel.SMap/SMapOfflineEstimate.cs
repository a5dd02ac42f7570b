namespace Dratarel.SMap;

/// <summary>
/// A pre-download size estimate for an offline region at a given max zoom (see <see cref="SMapOfflineDownload.EstimateAsync"/>).
/// </summary>
/// <param name="Tiles">How many tiles the region holds across all its parts.</param>
/// <param name="Bytes">The total encoded size, in bytes.</param>
/// <param name="MaxBytes">The largest part, in bytes - what must fit in one part.</param>
/// <param name="Fits">Whether the region fits within the size gate.</param>
/// <param name="Allowed">Whether the download is possible at all.</param>
/// <param name="Parts">The per-part breakdown.</param>
public sealed record SMapOfflineEstimate(
    long Tiles,
    long Bytes,
    long MaxBytes,
    bool Fits,
    bool Allowed,
    IReadOnlyList<SMapOfflinePartEstimate> Parts);

/// <summary>
/// One part of an offline region's size estimate.
/// </summary>
/// <param name="Tiles">The part's tile count.</param>
/// <param name="Bytes">The part's encoded size, in bytes.</param>
/// <param name="Fits">Whether the part fits a single download part.</param>
public sealed record SMapOfflinePartEstimate(long Tiles, long Bytes, bool Fits);
