/*
 * Sends GET and POST requests for the map, giving each call its own deadline and turning timeouts
 * and transport failures into SMapException. Caller headers, and for POST a bearer token, are
 * added only when SMapNodeHosts reports the URL as a node, so other hosts never receive them.
 * Requests go through either a shared, lazily built client or a client built around the caller's
 * handler.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Dratarel.SMap
{
    /// <summary>
    /// Sends requests for the map. Without a handler of its own it shares one
    /// process-wide client whose pooled connections are recycled every five minutes.
    /// </summary>
    sealed class SMapHttp
    {
        /// <summary>
        /// The shared client is built on first use, and the connection lifetime makes pooled
        /// sockets get replaced rather than living for the whole process.
        /// </summary>
        static readonly Lazy<HttpClient> DefaultClient = new Lazy<HttpClient>(
            () => new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
            {
                // The client never times out by itself because each call enforces its own deadline
                // through a linked token.
                Timeout = Timeout.InfiniteTimeSpan,
            });

        readonly HttpClient client;
        readonly SMapNodeHosts hosts;

        internal SMapHttp(HttpMessageHandler? handler, SMapNodeHosts hosts)
        {
            // With disposeHandler false the caller's handler stays open and remains the caller's
            // to dispose.
            client = handler == null
                ? DefaultClient.Value
                : new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
            this.hosts = hosts;
        }

        internal async Task<(int Status, byte[] Body)> GetAsync(Uri url, TimeSpan timeout,
            IReadOnlyDictionary<string, string> headers, CancellationToken cancel = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // NoCache asks caches along the way not to answer from a stored copy.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (hosts.IsNode(url))
            {
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }
            }
            // The linked source cancels on either the caller's token or the timeout; with a
            // 10-second timeout, a send or body read still running after 10 seconds is cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(timeout);
            try
            {
                using var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, deadline.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                return ((int)response.StatusCode, body);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The catch filter separates the two causes: a caller cancellation propagates
                // unchanged, while an expired deadline becomes a Timeout error with status 0.
                throw new SMapException(SMapErrorKind.Timeout, "no answer in time from", url.AbsoluteUri, 0, null);
            }
            catch (HttpRequestException caught)
            {
                // Non-success HTTP statuses are returned normally; only transport failures become
                // Network errors, keeping the original exception as the inner one.
                throw new SMapException(SMapErrorKind.Network, caught.Message, url.AbsoluteUri, 0, caught);
            }
        }

        internal async Task<(int Status, byte[] Body)> PostAsync(Uri url, byte[] body, string contentType,
            TimeSpan timeout, IReadOnlyDictionary<string, string> headers, string? bearer,
            CancellationToken cancel = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new ByteArrayContent(body),
            };
            // Adding without validation keeps the content type exactly as given, parameters
            // included.
            request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            if (hosts.IsNode(url))
            {
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }

                // No Authorization header is sent for a null or empty token.
                if (!string.IsNullOrEmpty(bearer))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
                }
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(timeout);
            try
            {
                using var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, deadline.Token).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                return ((int)response.StatusCode, responseBody);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                throw new SMapException(SMapErrorKind.Timeout, "no answer in time from", url.AbsoluteUri, 0, null);
            }
            catch (HttpRequestException caught)
            {
                throw new SMapException(SMapErrorKind.Network, caught.Message, url.AbsoluteUri, 0, caught);
            }
        }
    }
}
