using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>
/// The engine's answer to one candidate placement (best-effort consumers): the job if the engine
/// committed it now, and why each candidate stop can't take it.
/// </summary>
public sealed record SMapPlanInsertItem
{
    /// <summary>The job identifier this line describes</summary>
    public string Job { get; }

    /// <summary>Whether the engine committed this placement — `false` means it fits nowhere and the
    /// job was left unassigned.</summary>
    public bool Placed { get; }

    /// <summary>Why the job fits nowhere (`infeasible: …`; empty when it placed)</summary>
    public string Reason { get; }

    /// <summary>The route options the engine weighed for this placement, in its preference order</summary>
    public IReadOnlyList<SMapPlanChoice> Choices { get; }

    /// <summary>The engine's recommended route for this placement, or `null` (1:1 with
    /// <see cref="Choices"/>'s indices).</summary>
    public int? Chosen { get; init; }

    /// <summary>This line's JSON as the engine emitted it</summary>
    public JsonObject Json { get; }

    internal SMapPlanInsertItem(JsonObject json)
    {
        Json = json;
        // A missing job id becomes an empty string, so Job is never null.
        Job = PlanJson.IdText(json["job"]) ?? "";
        Placed = PlanJson.Truthy(json["placed"]);
        Reason = PlanJson.Str(json["reason"]);
        // Choice entries that are not JSON objects are dropped, so indices refer to the filtered
        // list.
        Choices = PlanJson.Items(json["choices"]).OfType<JsonObject>()
            .Select(c => new SMapPlanChoice(c)).ToList();
        // Only a placed item gets a recommended route, always the first choice; an unplaced one
        // has none even when it lists choices.
        Chosen = Placed ? 0 : null;
    }
}

/// <summary>
/// A cheap first-draft answer to one planner edit (best-effort consumers) — no candidate scan, no
/// absorb sweep: the edit applied to the body deterministically, with recomputed per-stop
/// timings.
/// </summary>
/// <param name="Routes">The body every stop timing in <see cref="Result"/> was recomputed against (the
/// input routes when the edit left them alone)</param>
/// <param name="Result">The same answer shape the engine itself returns</param>
public sealed record SMapPlanPreview(
    IReadOnlyList<SMapPlanRoute> Routes,
    SMapPlanResult Result);

/// <summary>The last applied planner edit and the engine's answer to it</summary>
/// <param name="Kind">The edit that was applied</param>
/// <param name="Answer">The engine's answer JSON</param>
public sealed record SMapPlanLastAnswer(SMapPlanEditKind Kind, JsonNode Answer);

/// <summary>
/// The editor's latest settled `Plan`, its `Result`, the Busy flag, the last error, undo/redo
/// availability, the job choice items, the lock set, the last applied edit, the best-effort
/// preview, and the saved path snapshot when the plan was opened from one.
/// </summary>
public sealed record SMapPlanState(
    SMapPlan Plan,
    SMapPlanResult Result,
    bool Busy,
    SMapPlanEditorError Error,
    bool CanUndo,
    bool CanRedo,
    IReadOnlyList<SMapPlanInsertItem> Choices,
    IReadOnlyList<string> Locked,
    SMapPlanLastAnswer Last,
    SMapPlanPreview Preview)
{
    /// <summary>The saved path snapshot the plan was opened from, null otherwise</summary>
    public SMapPlanPath? Path { get; init; }
}

/// <summary>
/// A job the editor works with: either a saved job id or an ad-hoc job body. Strings and JSON
/// objects both convert implicitly.
/// </summary>
public sealed class SMapPlanJob
{
    /// <summary>A saved job id</summary>
    public string Id { get; }

    /// <summary>An ad-hoc job body</summary>
    public JsonObject Job { get; }

    private SMapPlanJob(string? id, JsonObject? job)
    {
        // Exactly one of Id and Job is set, and the factories enforce it; the other is null
        // despite its non-nullable type.
        Id = id!;
        Job = job!;
    }

    /// <summary>A saved `planning.jobs` id</summary>
    public static SMapPlanJob OfId(string id) => new(id ?? throw new ArgumentNullException(nameof(id)), null);

    /// <summary>An ad-hoc job body</summary>
    public static SMapPlanJob New(JsonObject job) => new(null, job ?? throw new ArgumentNullException(nameof(job)));

    /// <summary>Wraps a saved `planning.jobs` id</summary>
    public static implicit operator SMapPlanJob(string id) => OfId(id);

    /// <summary>Wraps an ad-hoc job body</summary>
    public static implicit operator SMapPlanJob(JsonObject job) => New(job);
}

/// <summary>A plan token with its expiry — cache it while `ExpiresAt` is in the future</summary>
public sealed class SMapPlanToken
{
    /// <summary>The opaque token the route-planning methods expect as `Authorization`</summary>
    public string Token { get; }

    /// <summary>When the token stops being accepted; `null` when neither the argument nor the token
    /// body says</summary>
    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>The built-in planner UI's URL from the grant's `fast_path.url`, when present, with
    /// any trailing slash trimmed</summary>
    public string? FastPathUrl { get; init; }

    /// <summary>A token with a known expiry; `expiresAt` defaults to the expiry decoded from the
    /// token (`null` when the token is opaque), and a supplied one wins</summary>
    public SMapPlanToken(string token, DateTimeOffset? expiresAt = null)
    {
        Token = token ?? throw new ArgumentNullException(nameof(token));
        // A supplied expiry takes precedence; otherwise it is decoded from the token and may stay
        // null.
        ExpiresAt = expiresAt ?? Expiry(token);
    }

    /// <summary>Wraps an opaque token string (`null`-checked)</summary>
    public static implicit operator SMapPlanToken(string token) => new(token);

    /// <summary>
    /// Parses a plan-token grant response — its `data` envelope first, then a bare token string
    /// or the `{access_token, expires_at, expires_in}` body; the absolute `expires_at` wins over
    /// `expires_in`, which the stamp `now` (a fresh UTC read when omitted) is measured from. `null`
    /// when the response carries no `access_token`.
    /// </summary>
    public static SMapPlanToken? FromJson(JsonNode json, DateTimeOffset? now = null)
    {
        var j = json;
        // A data envelope is unwrapped only when the outer object has no access_token of its own,
        // so a top-level token beside a data field is read from the outer object.
        if (j is JsonObject env && env["data"] is JsonObject data && env["access_token"] == null)
            j = data;
        // A grant that is a bare non-empty string becomes the token itself, with its expiry
        // decoded from the token rather than from any response field.
        if (PlanJson.Str(j) is { Length: > 0 } grant)
            return new SMapPlanToken(grant);
        var token = PlanJson.Str(j?["access_token"]);
        if (string.IsNullOrEmpty(token))
            return null;
        DateTimeOffset? expiresAt = null;
        // RoundtripKind keeps the offset written in the text, so a value ending in Z stays in UTC.
        if (PlanJson.Str(j?["expires_at"]) is { } at
            && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var absolute))
            expiresAt = absolute;
        // expires_in is used only when expires_at is absent or fails to parse; with now at
        // 12:00:00Z and expires_in 3600 the expiry is 13:00:00Z.
        if (expiresAt == null && PlanJson.Number(j?["expires_in"]) is { } inSeconds)
            expiresAt = (now ?? DateTimeOffset.UtcNow).AddSeconds(inSeconds);
        return new SMapPlanToken(token!, expiresAt) { FastPathUrl = FastPathOf(j) };
    }

    // the built-in planner UI entry the grant carries: fast_path.url, trailing slash trimmed
    internal static string? FastPathOf(JsonNode? json)
    {
        // A fast_path that is missing, not an object, or has an empty url yields null; a url of
        // only slashes also trims to empty and yields null.
        var url = PlanJson.Str(json is JsonObject j ? j["fast_path"]?["url"] : null)?.TrimEnd('/');
        return string.IsNullOrEmpty(url) ? null : url;
    }

    // the JSON-text convenience of `FromJson(JsonNode)`
    public static SMapPlanToken? FromJson(string json) =>
        FromJson(JsonNode.Parse(json ?? throw new ArgumentNullException(nameof(json)))!);

    /// <summary>
    /// A token's expiry: the `exp` of a `sr_pet_&lt;payload&gt;[.&lt;sig&gt;]` plan token's encoded
    /// payload; the JWT payload's `exp` for other dotted tokens; `null` when it says neither
    /// </summary>
    public static DateTimeOffset? Expiry(string token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        string payload;
        if (token.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // For plan tokens the payload sits between the prefix and the first dot, and the
            // signature part is optional.
            payload = token[Prefix.Length..].Split('.')[0];
        }
        else
        {
            var parts = token.Split('.');
            // Other tokens are read JWT-style, with the payload as the second dotted part; a token
            // without a dot has no payload and yields null.
            payload = parts.Length > 1 ? parts[1] : "";
        }
        if (string.IsNullOrEmpty(payload))
            return null;
        // The payload is base64url, so it is mapped to the standard alphabet and padded to a
        // multiple of four; a 6-character payload gets two "=".
        var base64 = payload.Replace('-', '+').Replace('_', '/');
        while (base64.Length % 4 != 0)
            base64 += "=";
        try
        {
            var bytes = Convert.FromBase64String(base64);
            var obj = JsonNode.Parse(Encoding.UTF8.GetString(bytes));
            // Only a positive exp counts; exp is in seconds and is scaled to milliseconds, so
            // 1700000000 becomes 1700000000000 ms, keeping any fractional second.
            return PlanJson.Number(obj?["exp"]) is > 0 and var exp
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(exp * 1000))
                : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException
            or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    internal const string Prefix = "sr_pet_";
}

/// <summary>
/// Where the editor gets its plan token: an asynchronous provider or a map key.
/// </summary>
public sealed class SMapPlanCredentials
{
    internal Func<Task<SMapPlanToken>>? Provider { get; }
    internal string? MapKey { get; }

    /// <summary>
    /// Exactly one of provider and key is set, and the factories are the only way in.
    /// </summary>
    private SMapPlanCredentials(Func<Task<SMapPlanToken>>? provider, string? key)
    {
        Provider = provider;
        MapKey = key;
    }

    /// <summary>Get a token from the given provider</summary>
    public static SMapPlanCredentials Token(Func<Task<SMapPlanToken>> provider) =>
        new(provider ?? throw new ArgumentNullException(nameof(provider)), null);

    /// <summary>Authenticate with a map key</summary>
    public static SMapPlanCredentials Key(string key)
    {
        // An empty key is rejected because IsKey relies on MapKey being non-null to select key
        // authentication.
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("sMap plan editor: a map key is needed", nameof(key));
        return new(null, key);
    }

    /// <summary>Whether these bind the API's map-key authentication path</summary>
    public bool IsKey => MapKey != null;
}
