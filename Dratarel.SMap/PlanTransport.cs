using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>The one HTTP path of sMap plan editor — URL assembly, auth, bearer refresh, the 401
/// replay-once, the fast-path fallback rule and the error mapping.</summary>
internal sealed class PlanTransport
{
    const string PlanPrefix = "/v1/plan";
    internal static readonly TimeSpan RenewBefore = TimeSpan.FromSeconds(30);
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    internal static readonly Uri DefaultSmapUrl = new("https://tile.example");
    static readonly TimeSpan KeyConfigTtl = TimeSpan.FromMinutes(10);
    static readonly TimeSpan KeyConfigRetry = TimeSpan.FromMinutes(1);

    /// <summary>The fast path's default budget (2s), used for every route except /refine.</summary>
    internal static readonly TimeSpan FastPathTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The fast path's default budget for /refine (5s). It is never used for other
    /// routes.</summary>
    internal static readonly TimeSpan FastPathRefineTimeout = TimeSpan.FromSeconds(5);

    readonly SMapPlanCredentials credentials;
    readonly IReadOnlyDictionary<string, string> appHeaders;
    readonly HttpClient client;
    readonly Func<DateTimeOffset> now;
    readonly bool fastPathOn;
    readonly TimeSpan fastPathTimeout, fastPathRefineTimeout;

    string? token;
    DateTimeOffset? expiresAt;
    string? tokenFastPath;
    Task<string>? pending;

    string? keyFastPath;
    Task<string?>? keyConfigPending;
    DateTimeOffset keyConfigUntil = DateTimeOffset.MinValue;

    /// <summary>The shared transport, reused by every client without an injected handler.
    /// PooledConnectionLifetime closes every pooled connection after 5 minutes, so the pool
    /// reopens over the current network path without interrupting live requests.</summary>
    static readonly Lazy<HttpClient> DefaultClient = new(() =>
        new HttpClient(DefaultHandler()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });

    internal static SocketsHttpHandler DefaultHandler() => new() {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    };

    internal PlanTransport(
        Uri baseUrl, SMapPlanCredentials credentials,
        IReadOnlyDictionary<string, string> appHeaders, HttpMessageHandler? handler,
        Func<DateTimeOffset> now,
        Uri? smapUrl = null, bool fastPath = true,
        TimeSpan? fastPathTimeout = null, TimeSpan? fastPathRefineTimeout = null)
    {
        Base = baseUrl.AbsoluteUri.TrimEnd('/');
        Smap = (smapUrl ?? DefaultSmapUrl).AbsoluteUri.TrimEnd('/');
        this.credentials = credentials;
        this.appHeaders = appHeaders;
        this.now = now;
        fastPathOn = fastPath;
        this.fastPathTimeout = fastPathTimeout is { } a && a > TimeSpan.Zero
            ? a : FastPathTimeout;
        this.fastPathRefineTimeout = fastPathRefineTimeout is { } b && b > TimeSpan.Zero
            ? b : FastPathRefineTimeout;
        // An injected handler (tests) gets its own client that does not dispose it.
        client = handler is not null
            ? new HttpClient(handler, false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan }
            : DefaultClient.Value;
    }

    /// <summary>The node this transport talks to.</summary>
    internal string Base { get; }

    internal string Smap { get; }

    internal bool IsKey => credentials.IsKey;

    /// <summary>The Authorization value of every request — "Bearer " plus the shared key,
    /// or, with the session provider, the current token (renewed 30 seconds before it
    /// expires).</summary>
    async Task<string> AuthorizationAsync()
    {
        string? key = credentials.MapKey;
        if (key is not null) return "Bearer " + key;
        // The stored token is reused while it has more than 30 seconds left or carries no expiry;
        // otherwise every concurrent caller awaits the same provider call.
        if (token is not null && (expiresAt is not { } exp || exp - now() > RenewBefore))
            return "Bearer " + token;
        // Concurrent callers share one in-flight provider call, so the provider runs at most once
        // per renewal.
        pending ??= AskProviderAsync();
        string value = await pending;
        return "Bearer " + value;
    }

    async Task<string> AskProviderAsync()
    {
        try
        {
            // A synchronous provider body must not run inline while holding `pending`.
            await Task.Yield();
            SMapPlanToken answer;
            try { answer = await credentials.Provider!(); }
            catch (SMapPlanException) { throw; }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any provider failure other than cancellation surfaces as a plan exception, so
                // callers catch one exception type.
                throw new SMapPlanException(
                    "sMap plan editor: the token provider failed: " + e.Message,
                    inner: e);
            }
            if (answer is null || string.IsNullOrEmpty(answer.Token))
                throw new SMapPlanException("sMap plan editor: the token provider gave no token");
            token = answer.Token;
            expiresAt = answer.ExpiresAt;
            string? url = answer.FastPathUrl?.TrimEnd('/');
            // An empty or slash-only fast-path URL counts as none, so the fast path is skipped for
            // this token.
            tokenFastPath = string.IsNullOrEmpty(url) ? null : url;
            return answer.Token;
        }
        finally { pending = null; }
    }

    /// <summary>Drop the stored token and reask once; true when a retry is worth sending.</summary>
    bool Renew()
    {
        // A shared key cannot be renewed, so a 401 with a key is reported instead of replayed.
        if (credentials.IsKey) return false;
        token = null;
        expiresAt = null;
        return true;
    }

    HttpRequestMessage Request(HttpMethod method, Uri url, string auth, byte[]? body)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        foreach ((string name, string value) in appHeaders)
            request.Headers.TryAddWithoutValidation(name, value);
        request.Headers.TryAddWithoutValidation("Authorization", auth);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        return request;
    }

    /// <summary>Per-route fast-path budget: /refine gets the longer refine budget, every other
    /// route the dispatch budget.</summary>
    TimeSpan TimeoutFor(string rest) => rest == "/refine" ? fastPathRefineTimeout : fastPathTimeout;

    sealed record Exchange(int Status, byte[] Data, string? Matrix, string? PlanPath);

    /// <summary>One exchange bounded by the given limit (the fast-path budget by default) instead
    /// of the 60-second default. A timeout or a transport exception comes back as null; a
    /// cancellation by the caller is rethrown. No retry.</summary>
    async Task<Exchange?> LimitedAsync(
        HttpMethod method, Uri url, string auth, byte[]? body,
        CancellationToken cancel, TimeSpan? limit = null)
    {
        using HttpRequestMessage request = Request(method, url, auth, body);
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The limit links to the caller's token: either the limit or the caller cancels the send.
        deadline.CancelAfter(limit ?? fastPathTimeout);
        try
        {
            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, deadline.Token)
                .ConfigureAwait(false);
            byte[] data = await response.Content
                .ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
            return new Exchange(
                (int)response.StatusCode, data,
                Header(response, "X-Plan-Matrix"), Header(response, "X-Plan-Path"));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException or System.IO.IOException)
        { return null; }
    }

    static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out IEnumerable<string>? values) ? values.FirstOrDefault() : null;

    static JsonNode? Parse(byte[] data)
    {
        if (data.Length == 0) return null;
        try { return JsonNode.Parse(data); } catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The direct-connect base for a shared key, read from the node's config and cached
    /// (10 minutes after an answer, 1 minute after a failure). null when absent.</summary>
    Task<string?> KeyFastPathAsync(string auth)
    {
        // While the cache is fresh, the stored value is returned, including a cached null after a
        // failure.
        if (now() < keyConfigUntil) return Task.FromResult(keyFastPath);
        // Concurrent callers share one config read.
        return keyConfigPending ??= ReadKeyConfigAsync(auth);
    }

    async Task<string?> ReadKeyConfigAsync(string auth)
    {
        try
        {
            await Task.Yield();
            Exchange? answer = Uri.TryCreate(Smap + "/plan/v1/config", UriKind.Absolute, out Uri? url)
                ? await LimitedAsync(HttpMethod.Get, url, auth, null, CancellationToken.None)
                : null;
            int status = answer?.Status ?? 0;
            // Only a 2xx answer is parsed for the direct base; any other answer leaves no fast
            // path.
            keyFastPath = status is >= 200 and < 300 ? SMapPlanToken.FastPathOf(Parse(answer!.Data)) : null;
            // A 2xx–4xx answer is final and cached for 10 minutes; no answer (status 0) or a 5xx
            // is retried after 1 minute.
            keyConfigUntil = now() + (status is >= 200 and < 500 ? KeyConfigTtl : KeyConfigRetry);
            return keyFastPath;
        }
        finally { keyConfigPending = null; }
    }

    async Task<string?> FastPathAsync(string auth)
    {
        if (!fastPathOn) return null;
        return credentials.IsKey ? await KeyFastPathAsync(auth) : tokenFastPath;
    }

    /// <summary>Whether the caller runs the standard path now: no answer, a 5xx, or a 409 that
    /// asks for the standard path. The caller never sees the fast path's network error.</summary>
    static bool UseStandard(Exchange? exchange)
    {
        if (exchange is null) return true;
        // A 5xx from the fast path is not shown to the caller; the standard path is tried instead.
        if (exchange.Status >= 500) return true;
        // Any 4xx other than 409, and any 2xx, is taken as the final answer, as if the standard
        // path had given it.
        if (exchange.Status != 409) return false;
        string? code = PlanJson.Str(Parse(exchange.Data)?["error"]?["code"]);
        return code == "USE_STANDARD_PATH"
            || string.Equals(exchange.PlanPath, "standard", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>ONE answer to a POST with its own hard time limit and no retry; a cancellation,
    /// the limit or a plan error give an empty answer, a transport failure an empty answer marked
    /// transient.</summary>
    internal async Task<PlanQuietAnswer> SendQuietAsync(
        string path, JsonNode body, TimeSpan limit, CancellationToken cancel)
    {
        try
        {
            string auth = await AuthorizationAsync();
            // After a cancellation or with an unusable URL, an empty, non-transient answer is
            // returned and nothing is sent.
            if (cancel.IsCancellationRequested || !Uri.TryCreate(Base + path, UriKind.Absolute, out Uri? url))
                return new PlanQuietAnswer(0, null, false);
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            using HttpRequestMessage request = Request(HttpMethod.Post, url, auth, bytes);
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(limit);
            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, deadline.Token)
                .ConfigureAwait(false);
            byte[] data = await response.Content
                .ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
            return new PlanQuietAnswer((int)response.StatusCode, Parse(data), false);
        }
        // A caller cancel or the limit.
        catch (OperationCanceledException) { return new PlanQuietAnswer(0, null, false); }
        // A transport failure is signalled as transient.
        catch (Exception e) when (e is HttpRequestException or System.IO.IOException)
        { return new PlanQuietAnswer(0, null, true); }
        catch (SMapPlanException) { return new PlanQuietAnswer(0, null, false); }
    }

    internal async Task<PlanAnswer> SendAsync(
        HttpMethod method, string path, JsonNode? body, CancellationToken cancel, bool retried = false)
    {
        string auth = await AuthorizationAsync();
        // The fast base is resolved before the cancel check, so a shared-key config read can run
        // even when the caller has already cancelled.
        string? fastBase = await FastPathAsync(auth);
        cancel.ThrowIfCancellationRequested();
        if (!Uri.TryCreate(Base + path, UriKind.Absolute, out Uri? url))
            throw new SMapPlanException("sMap plan editor: bad URL " + Base + path);
        byte[]? bytes = body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString());

        SMapPlanPath via = SMapPlanPath.Standard;
        Exchange? answered = null;

        // Fast path: the request straight to the direct base. Any fallback goes to the
        // standard path with nothing shown; any other fast answer is handled like a standard one.
        if (fastBase is not null && path.StartsWith(PlanPrefix + "/", StringComparison.Ordinal)
            && Uri.TryCreate(fastBase + path[PlanPrefix.Length..], UriKind.Absolute, out Uri? fastUrl))
        {
            Exchange? viaFast = await LimitedAsync(
                method, fastUrl, auth, bytes, cancel,
                TimeoutFor(path[PlanPrefix.Length..]));
            if (!UseStandard(viaFast)) { answered = viaFast; via = SMapPlanPath.Fast; }
        }

        if (answered is null)
        {
            using HttpRequestMessage request = Request(method, url, auth, bytes);
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The standard path gets the 60-second limit; the shared client itself has no timeout,
            // so this limit is the only one.
            deadline.CancelAfter(Timeout);
            try
            {
                using HttpResponseMessage response = await client
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead, deadline.Token)
                    .ConfigureAwait(false);
                byte[] responseData = await response.Content
                    .ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                answered = new Exchange(
                    (int)response.StatusCode, responseData,
                    Header(response, "X-Plan-Matrix"), null);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (OperationCanceledException e)
            {
                throw new SMapPlanException(
                    "sMap plan editor: no answer in time from " + url.AbsoluteUri,
                    path: path, inner: e);
            }
            catch (HttpRequestException e)
            {
                throw new SMapPlanException(e.Message, path: path, inner: e);
            }
        }

        int status = answered.Status;
        JsonNode? json = Parse(answered.Data);
        if (status is < 200 or >= 300)
        {
            JsonNode? err = json?["error"];
            string? code = PlanJson.Str(err?["code"]);
            // A 401 SESSION_EXPIRED is replayed once with a fresh token; `retried` stops a second
            // replay even if the new token also expires.
            if (status == 401 && code == "SESSION_EXPIRED" && !retried && Renew())
                return await SendAsync(method, path, body, cancel, retried: true);
            string message = PlanJson.Str(err?["message"]) ?? "HTTP " + status;
            // The reason is read from the error object first, then from the top level of the body.
            string? reason = PlanJson.Str(err?["reason"]) ?? PlanJson.Str(json?["reason"]);
            throw new SMapPlanException(
                message, status, code, reason,
                PlanJson.NonNull(err?["details"])?.DeepClone(), path) { Via = via };
        }
        return new PlanAnswer(status, json, answered.Matrix, via);
    }
}
