namespace Dratarel.SMap;

/// <summary>
/// A downloaded offline region - its bounds, size, and download timestamps.
/// </summary>
/// <param name="Region">The region this download is for, as asked.</param>
/// <param name="State">The bookkeeping state for this region.</param>
/// <param name="Language">The language the region was asked for, or <c>null</c> for the default language.</param>
/// <param name="Tiles">How many tiles the region holds across all its parts.</param>
/// <param name="Bytes">The total encoded size, in bytes.</param>
/// <param name="DownloadedAt">When the region was downloaded.</param>
/// <param name="ExpiresAt">When the region becomes due for renewal.</param>
public sealed record SMapOfflineInfo(
    SMapOfflineRegion Region,
    SMapOfflineState State,
    string? Language,
    long Tiles,
    long Bytes,
    DateTimeOffset DownloadedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The region's id.
    /// </summary>
    public string Id => Region.Id;
}
