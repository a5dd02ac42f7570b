namespace Dratarel.SMap
{
    using System;
    using System.Threading.Tasks;

    // The in-memory access token and the means of renewing it.
    public sealed class SMapTokenProvider
    {
        private readonly Func<Task<string>> getToken;
        private readonly Func<DateTimeOffset> now;

        private string token;
        private Task<string> inflight;   // one refresh at a time
        private readonly object gate = new object();

        public SMapTokenProvider(string token, Func<Task<string>> getToken, Func<DateTimeOffset> now = null)
        {
            // An empty token is stored as null, so Stored reports "none" in one form only.
            this.token = string.IsNullOrEmpty(token) ? null : token;
            this.getToken = getToken;
            this.now = now ?? (() => DateTimeOffset.UtcNow);
        }

        // The token currently in use. null when there is none.
        public string Stored { get { lock (gate) { return token; } } }

        // The token to present now, renewed first when it is near expiry and a callback exists. Only
        // near-expiry tokens trigger a renewal, so callers may ask for a token on every request; a
        // failed renewal surfaces as an SMapException. With no callback this is the token in hand,
        // near expiry or not.
        public Task<string> CurrentAsync()
        {
            if (getToken is null) return Task.FromResult(Stored);
            var current = Stored;
            // A token whose expiry is unreadable is returned as is, not renewed.
            if (!SMapToken.NeedsRefresh(current, now())) return Task.FromResult(current);
            return RefreshAsync();
        }

        // Renews the token now, whatever its expiry. Concurrent callers share the one in-flight
        // request. The Task.Yield in Fetch keeps the token callback off the caller's stack.
        public async Task<string> RefreshAsync()
        {
            if (getToken is null) return Stored;
            Task<string> task;
            lock (gate)
            {
                // Fetch starts inside the lock, but Task.Yield hands control back before getToken
                // runs. The callback therefore never executes while the gate is held.
                if (inflight is null) inflight = Fetch();
                task = inflight;
            }
            // Every caller awaiting the same task sees the same token or the same SMapException.
            return await task.ConfigureAwait(false);
        }

        private async Task<string> Fetch()
        {
            try
            {
                await Task.Yield();
                string next;
                // Other exceptions are wrapped as SMapErrorKind.Token. An SMapException from the
                // callback passes through unchanged.
                try { next = await getToken().ConfigureAwait(false); }
                catch (Exception e) when (!(e is SMapException))
                { throw new SMapException(SMapErrorKind.Token, "getToken failed: " + e.Message, null, 0, e); }

                // An empty result is treated as a failure, so a stored token is never replaced by
                // nothing.
                if (string.IsNullOrEmpty(next))
                    throw new SMapException(SMapErrorKind.Token, "getToken returned no token", null, 0, null);
                lock (gate) { token = next; }
                return next;
            }
            finally
            {
                // Clearing inflight in finally, on success or failure, stops a failed task from
                // being cached. The next call starts a fresh request.
                lock (gate) { inflight = null; }
            }
        }

        // How long until the stored token should be replaced, per SMapToken.RefreshDelay. null with
        // no callback, or for a token without a readable expiry.
        public TimeSpan? RefreshDelay()
            => getToken is null ? null : SMapToken.RefreshDelay(Stored, now());
    }
}
