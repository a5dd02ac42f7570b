/*
 * Holds one token behind a lock and hands it out, fetching a replacement through the supplied
 * function when SMapToken says the stored one is due. CurrentAsync checks freshness against the
 * injected clock and defers to RefreshAsync. RefreshAsync starts Fetch under the lock, or joins
 * the one already running through the shared inflight task. Fetch stores a successful result and
 * clears inflight in its finally, so the token and the inflight slot are the state all callers
 * share. Without a fetch function, CurrentAsync and RefreshAsync just report the stored token.
 */
namespace Dratarel.SMap;

/// <summary>
/// Keeps the token fresh: given the function that fetches a new one, every ask gets a
/// token that is still good — a fresh token goes straight back, a stale one is fetched
/// again. Concurrent asks share one fetch rather than each making their own.
///
/// <para>The token is the one given at construction until a fetch has been made, and the
/// one the most recent fetch produced after that. A fetch that fails leaves the stale token
/// where it is and the next ask tries again; the failure is reported to the caller.</para>
/// </summary>
public sealed class SMapTokenProvider
{
    private readonly object gate = new();
    private readonly Func<Task<string>>? getToken;
    private readonly Func<DateTimeOffset> now;

    private string? token;
    private Task<string>? inflight;

    /// <summary>
    /// A provider over a starting token and the function that fetches the next ones —
    /// <paramref name="now"/> is the clock the freshness is read against, the machine's own
    /// by default.
    /// </summary>
    public SMapTokenProvider(string? token, Func<Task<string>>? getToken, Func<DateTimeOffset>? now = null)
    {
        // An empty starting token is kept as null, so the first ask made with a fetch function
        // reads it as due and fetches.
        this.token = string.IsNullOrEmpty(token) ? null : token;
        this.getToken = getToken;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The token as last held, fetched or given.</summary>
    public string? Stored
    {
        get { lock (gate) { return token; } }
    }

    /// <summary>
    /// The token to attach now: the stored one while it is good, a fresh one otherwise.
    /// Without a fetch function there is nothing to refresh with, so the stored one is what
    /// there is.
    /// </summary>
    public Task<string?> CurrentAsync()
    {
        if (getToken is null)
        {
            return Task.FromResult(Stored);
        }

        // Read once, so the token checked for freshness is the one returned, even if a fetch
        // stores another in the meantime.
        var current = Stored;
        return SMapToken.NeedsRefresh(current, now())
            ? RefreshAsync()
            : Task.FromResult(current);
    }

    /// <summary>
    /// A fresh token regardless of the stored one. Concurrent asks share the one fetch.
    /// </summary>
    public async Task<string?> RefreshAsync()
    {
        if (getToken is null)
        {
            return Stored;
        }

        Task<string> shared;
        lock (gate)
        {
            // The fetch begins here, and a second ask that lands before it has finished
            // waits on it rather than asking again.
            inflight ??= Fetch();
            // Copied out so the await runs after the lock is released, since C# does not allow an
            // await inside a lock.
            shared = inflight;
        }

        return await shared.ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches a new token and stores it, clearing the shared fetch whatever it came to.
    /// </summary>
    private async Task<string> Fetch()
    {
        // An async function runs its body synchronously up to its own first await, so the
        // fetch is given a moment off the calling thread before it begins rather than
        // running inline while the caller still holds the lock.
        await Task.Yield();

        try
        {
            string? fetched;
            try
            {
                // The null-forgiving operator holds because Fetch is only started from
                // RefreshAsync after getToken has been checked.
                fetched = await getToken!().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not SMapException)
            {
                // Every waiting caller sees the failure as an SMapException of kind Token wrapping
                // the original, while an SMapException thrown by the function passes through
                // unchanged.
                throw new SMapException(SMapErrorKind.Token, $"getToken failed: {ex.Message}", null, 0, ex);
            }

            if (string.IsNullOrEmpty(fetched))
            {
                throw new SMapException(SMapErrorKind.Token, "getToken returned no token", null, 0, null);
            }

            // Stored before the finally clears inflight, so an ask that finds no fetch running
            // already sees the new token.
            lock (gate)
            {
                token = fetched;
            }

            return fetched;
        }
        finally
        {
            // Cleared whatever the fetch came to, so a failed ask is not shared by the ask
            // after it.
            lock (gate)
            {
                inflight = null;
            }
        }
    }

    /// <summary>
    /// How long to wait before the stored token is due to be refreshed, or <c>null</c> when
    /// there is nothing to refresh with or nothing to wait for.
    /// </summary>
    public TimeSpan? RefreshDelay()
    {
        // This is null without a fetch function, even when the stored token has a readable expiry.
        return getToken is null ? null : SMapToken.RefreshDelay(Stored, now());
    }
}
