/*
 * Runs a node server in process on a loopback port the system picks, with one API key and the
 * signing secret that Jwt also uses, and gives its address; disposing stops it.
 */
using System.Security.Cryptography;
using System.Text;
using Dratarel.SMap.Node;
using Microsoft.AspNetCore.Builder;

namespace Dratarel.SMap.Tests;

/// <summary>The node replacement (stubs/SMapNode), started in the test on a free local port.</summary>
internal sealed class Node : IAsyncDisposable
{
    internal const string Secret = "test-secret";
    internal const string Key = "test-key";
    private readonly WebApplication app;

    private Node(WebApplication app, Uri url) => (this.app, Url) = (app, url);

    internal Uri Url { get; }

    internal static async Task<Node> StartAsync(string? data = null, params string[] others)
    {
        var app = SMapNodeServer.Create(new SMapNodeSettings(data ?? Directory.CreateTempSubdirectory("smap-node-").FullName, [Key], Secret, others));
        // Port 0 asks for a free port, so the address is read only after StartAsync, when the
        // bound port is known.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        return new Node(app, new Uri(app.Urls.First()));
    }

    /// <summary>An HS256 JWT that runs out at <paramref name="expires"/>.</summary>
    internal static string Jwt(DateTimeOffset expires, string secret = Secret)
    {
        // Base64url without padding, the form JWT segments take.
        static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var body = Url(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}""")) + "." + Url(Encoding.UTF8.GetBytes($$"""{"exp":{{expires.ToUnixTimeSeconds()}}}"""));
        // The signature is HMAC-SHA256 over "header.payload" with the given secret, so another
        // secret yields a token the node refuses, as the token test checks.
        return body + "." + Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(body)));
    }

    /// <summary>A local address where nothing answers.</summary>
    internal static Uri Dead()
    {
        // Port 0 takes a free port, and the listener is stopped when the method returns, leaving
        // an address with nothing listening.
        using var socket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        socket.Start();
        return new Uri("http://127.0.0.1:" + ((System.Net.IPEndPoint)socket.LocalEndpoint).Port);
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
