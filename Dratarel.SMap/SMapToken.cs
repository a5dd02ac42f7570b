/*
 * Works out, from the claims segment of a JWT, when the token stops being accepted and how that
 * compares with a clock the caller passes in. Expiry splits out the middle segment, decodes it
 * through DecodeBase64Url, parses it as JSON and turns a positive, finite exp into a
 * DateTimeOffset. NeedsRefresh and RefreshDelay each call Expiry and measure the result against
 * RefreshMargin; RefreshDelay also clamps at MinimumRefreshDelay. Nothing is kept between calls,
 * so every answer is read afresh from the token string.
 */
namespace Dratarel.SMap;

/// <summary>
/// Reads the expiry of the API token the map uses and decides when it is due to be
/// fetched again.
///
/// <para>The token is a JWT, and it is treated as due from two minutes before it expires.
/// The claim being read is the JWT's own <c>exp</c>, a number of seconds since the Unix
/// epoch. It is read without verifying the signature: all that is needed here is when to
/// fetch the next one.</para>
/// </summary>
public static class SMapToken
{
    /// <summary>
    /// How long before the expiry the token is treated as due to be refreshed.
    /// </summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The soonest a refresh is asked for again however close the token is to expiry.
    /// </summary>
    public static readonly TimeSpan MinimumRefreshDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// When a JWT stops being accepted, or <c>null</c> when the claim is missing or the
    /// token is not one — which reads as "no expiry" rather than "already expired".
    /// </summary>
    public static DateTimeOffset? Expiry(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // header.claims.signature — the claims are the middle segment.
        var parts = token.Split('.');
        // Only the first two segments are used, so "a.b" with no signature part is still read,
        // while a string with no dot is not a JWT.
        if (parts.Length < 2)
        {
            return null;
        }

        // A segment that is not valid base64url reads as no expiry, the same as a missing claim.
        var claims = DecodeBase64Url(parts[1]);
        if (claims is null)
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(claims);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("exp", out var exp))
            {
                return null;
            }

            // A JWT's exp is a NumericDate, but a token that says it in a string is read
            // as its number ("1234.5" is 1234.5 seconds).
            double seconds;
            if (exp.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                seconds = exp.GetDouble();
            }
            else if (exp.ValueKind == System.Text.Json.JsonValueKind.String &&
                     double.TryParse(exp.GetString(), System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                seconds = parsed;
            }
            else
            {
                return null;
            }

            // Only a finite claim says when it stops being accepted; anything else is read
            // as no expiry at all, and a value that would not survive the conversion below
            // into a date would throw rather than read as that.
            if (!(seconds > 0) || double.IsInfinity(seconds) || seconds > MaximumExpirySeconds)
            {
                return null;
            }

            // The negated comparison above also catches NaN, since every comparison with NaN is
            // false. Seconds become whole milliseconds rounded to nearest, so 1234.5678 gives
            // 1234568 ms after the epoch.
            return DateTimeOffset.FromUnixTimeMilliseconds(
                (long)Math.Round(seconds * 1000));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the token is due to be fetched again at <paramref name="now"/>. A token
    /// with no readable expiry never comes due; a missing one is always due.
    /// </summary>
    public static bool NeedsRefresh(string? token, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(token))
        {
            return true;
        }

        var expiry = Expiry(token);
        // The margin is inclusive: an expiry exactly 120 seconds after now is already due, and one
        // 121 seconds away is not. An expired token gives a negative difference and is due as
        // well.
        return expiry is not null && (expiry.Value - now) <= RefreshMargin;
    }

    /// <summary>
    /// How long to wait before the token is due to be fetched again, or <c>null</c> when
    /// there is no expiry to wait for. Clamped at <see cref="MinimumRefreshDelay"/>, so a
    /// token due straight away is asked for again soon and not in a spin.
    /// </summary>
    public static TimeSpan? RefreshDelay(string? token, DateTimeOffset now)
    {
        var expiry = Expiry(token);
        // Unlike NeedsRefresh, an empty token gives null here rather than reading as due.
        if (expiry is null)
        {
            return null;
        }

        var delay = (expiry.Value - now) - RefreshMargin;
        // An expiry ten minutes off gives eight minutes. One 60 seconds off, or any expired token,
        // gives a negative delay, which is raised to five seconds.
        return delay < MinimumRefreshDelay ? MinimumRefreshDelay : delay;
    }

    /// <summary>
    /// The base64url segment decoded, or <c>null</c> when it is not one — with the padding
    /// the alphabet drops put back, which <see cref="Convert.FromBase64String"/> insists on.
    /// </summary>
    internal static byte[]? DecodeBase64Url(string s)
    {
        // Maps the URL-safe alphabet back to the standard one before padding is added.
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Padding restores a length that is a multiple of four, so "eyJ" (length 3) becomes
        // "eyJ=". A remainder of 1 cannot come from whole bytes and is rejected; a remainder of 0
        // needs nothing.
        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
            case 1:
                return null;
        }

        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // The latest expiry a date can represent: DateTimeOffset.MaxValue, in seconds.
    private const double MaximumExpirySeconds = 253402300799;
}
