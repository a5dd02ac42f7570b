namespace Dratarel.SMap;

/// <summary>
/// Progress through an offline region download.
/// </summary>
/// <param name="Id">The region id.</param>
/// <param name="Part">The part being fetched right now (1-based).</param>
/// <param name="Parts">How many parts the region is delivered in.</param>
/// <param name="Received">Bytes of the current part received.</param>
/// <param name="Total">The current part's byte total.</param>
public readonly record struct SMapOfflineProgress(string Id, int Part, int Parts, long Received, long Total)
{
    /// <summary>
    /// The fraction of the current part received, from 0 (nothing yet, or an unknown total) to 1 (done).
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Received / Total, 0, 1);
}

/// <summary>
/// The event arguments of <see cref="SMapOffline.Progress"/>.
/// </summary>
/// <param name="progress">The progress report.</param>
public sealed class SMapOfflineProgressEventArgs(SMapOfflineProgress progress) : EventArgs
{
    /// <summary>
    /// The progress report.
    /// </summary>
    public SMapOfflineProgress Progress { get; } = progress;
}
