namespace Dratarel.SMap
{
    using System;
    using System.Text;
    using System.Text.Json;

    // Reading the expiry out of an S-Map access token, with no server round-trip and no signature check.
    // S-Map tokens are JWTs, so the `exp` claim sits in the middle segment as a JSON document. That
    // segment is base64url without padding, so the '-' and '_' are mapped back and the padding is
    // restored before decoding.
    public static class SMapToken
    {
        // Re-fetch once the token is within this of expiring.
        public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(120);

        // Never schedule a refresh sooner than this.
        public static readonly TimeSpan MinimumRefreshDelay = TimeSpan.FromSeconds(5);

        // The token's `exp` claim, in whole milliseconds. null when the token carries no usable expiry.
        // Decodes the middle segment as-is rather than verifying the signature.
        public static DateTimeOffset? Expiry(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;

            var segments = token.Split('.');
            // Only the second segment is read, so a token with two segments and no signature still
            // yields an expiry.
            if (segments.Length < 2) return null;

            var payload = DecodeBase64Url(segments[1]);
            if (payload is null) return null;

            try
            {
                using var document = JsonDocument.Parse(payload);
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("exp", out var exp))
                    return null;

                // Seconds since the epoch. JWT allows a fractional part, so round to the millisecond.
                double seconds;
                // Some issuers write `exp` as a numeric string, so both forms are accepted. The
                // string form is parsed with the invariant culture so a comma decimal separator in
                // the local culture cannot change the value.
                if (exp.ValueKind == JsonValueKind.Number)
                    seconds = exp.GetDouble();
                else if (exp.ValueKind == JsonValueKind.String &&
                         double.TryParse(exp.GetString(), System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    seconds = parsed;
                else return null;

                // The end of year 9999 is the latest instant a DateTimeOffset can hold.
                if (!(seconds > 0) || double.IsInfinity(seconds) || seconds > 253402300799d) return null;

                // Rounds rather than truncates, so 1700000000.4567 s becomes 1700000000457 ms. The
                // range check above keeps the product within long and within what DateTimeOffset
                // accepts.
                return DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000d));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // True once the token expires within RefreshMargin.
        public static bool NeedsRefresh(string token, DateTimeOffset now)
        {
            // An absent token always needs fetching.
            if (string.IsNullOrEmpty(token)) return true;
            var expiry = Expiry(token);
            // With no readable expiry there is nothing to compare against, so such a token is kept
            // until a caller asks for a refresh directly.
            if (expiry is null) return false; // unknown expiry: leave the token be
            return expiry.Value - now <= RefreshMargin;
        }

        // How long to wait from `now` before this token should be replaced. null when the token
        // carries no usable expiry: there is nothing to schedule against.
        public static TimeSpan? RefreshDelay(string token, DateTimeOffset now)
        {
            var expiry = Expiry(token);
            if (expiry is null) return null;
            // Expiry 10 minutes away gives 8 minutes. Expiry 60 s away, or already past, goes
            // negative and is raised to MinimumRefreshDelay (5 s), so the scheduler never spins.
            var wait = expiry.Value - now - RefreshMargin;
            return wait < MinimumRefreshDelay ? MinimumRefreshDelay : wait;
        }

        internal static byte[] DecodeBase64Url(string s)
        {
            var padded = s.Replace('-', '+').Replace('_', '/');
            // Base64url drops the '=' padding. A remainder of 2 or 3 characters means one or two
            // padding characters were removed.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                // A single leftover character cannot encode a whole byte.
                case 1: return null; // never valid
            }
            try { return Convert.FromBase64String(padded); }
            catch (FormatException) { return null; }
        }
    }
}
