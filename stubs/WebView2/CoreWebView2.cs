/*
 * Stand-in for the WebView2 runtime: not the real browser, which cannot run here. It has only the
 * members that the map host calls, and does for the host what a browser would, plainly:
 * Navigate raises NavigationStarting, fetches the page through the host's WebResourceRequested
 * handler, and then lets the page say it is ready with a "ready" web message. The commands the host
 * runs as smapBridge.run(JSON.parse(...)) are kept in Commands; PostPageMessage sends any page
 * message (tap, drag, draw, token request, error, ...) into WebMessageReceived, and Posted keeps
 * what the host posted back to the page.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());

    /// <summary>A web view of this environment; the real runtime hands it out through a controller.</summary>
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) =>
        Task.FromResult(new CoreWebView2Controller(new CoreWebView2(this)));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public sealed class CoreWebView2Controller
{
    internal CoreWebView2Controller(CoreWebView2 core) => CoreWebView2 = core;

    public CoreWebView2 CoreWebView2 { get; }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public sealed class CoreWebView2
{
    private static readonly Regex Run = new(@"^smapBridge\.run\(JSON\.parse\((.*)\)\);$", RegexOptions.Singleline);
    private readonly List<string> filters = [];
    private readonly ConcurrentDictionary<string, string> scripts = new();
    private int nextScript;

    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    /// <summary>The commands the host ran in the page, in order.</summary>
    public List<JsonObject> Commands { get; } = [];

    /// <summary>What the page answers to a command, as JSON; null answers null.</summary>
    public Func<JsonObject, string?>? Answer { get; set; }

    /// <summary>What the host posted to the page, in order.</summary>
    public List<string> Posted { get; } = [];

    /// <summary>Whether a page that loads says it is ready at once; off, a caller posts the page's messages first.</summary>
    public bool AutoReady { get; set; } = true;

    /// <summary>The page's answer to the last navigation: status and body.</summary>
    public (int Status, string Body)? Page { get; private set; }

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var id = (++nextScript).ToString();
        scripts[id] = javaScript;
        return Task.FromResult(id);
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id) => scripts.TryRemove(id, out _);

    /// <summary>The scripts that run when a document is created (a host may add them from another thread while a test reads them).</summary>
    public ICollection<string> DocumentScripts => scripts.Values;

    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        var page = Fetch(uri);
        Page = page is null ? null : (page.StatusCode, new StreamReader(page.Content).ReadToEnd());
        if (Page is { Status: 200 } && AutoReady) PostPageMessage("""{"type":"ready"}""");
    }

    /// <summary>Asks the host's resource handler for a URL under a filter, as the page's fetch would.</summary>
    public CoreWebView2WebResourceResponse? Fetch(string uri)
    {
        if (!filters.Any(f => uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal))) return null;
        var request = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
        WebResourceRequested?.Invoke(this, request);
        return request.Response;
    }

    public Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript)
    {
        var run = Run.Match(javaScript);
        if (!run.Success) return Task.FromResult(new CoreWebView2ExecuteScriptResult(true, "null", null));
        try
        {
            var command = (JsonObject)JsonNode.Parse(JsonSerializer.Deserialize<string>(run.Groups[1].Value)!)!;
            Commands.Add(command);
            return Task.FromResult(new CoreWebView2ExecuteScriptResult(true, Answer?.Invoke(command) ?? "null", null));
        }
        catch (Exception e) when (e is JsonException or InvalidCastException)
        {
            return Task.FromResult(new CoreWebView2ExecuteScriptResult(false, "null", new CoreWebView2ScriptException(e.Message)));
        }
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => Posted.Add(webMessageAsJson);

    /// <summary>A message from the page now shown, as window.chrome.webview.postMessage sends it.</summary>
    public void PostPageMessage(string json) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
}

public sealed class CoreWebView2ExecuteScriptResult(bool succeeded, string resultAsJson, CoreWebView2ScriptException? exception)
{
    public bool Succeeded { get; } = succeeded;
    public string ResultAsJson { get; } = resultAsJson;
    public CoreWebView2ScriptException? Exception { get; } = exception;
}

public sealed class CoreWebView2ScriptException(string message)
{
    public string Message { get; } = message;
}

public sealed class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
{
    public Stream Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public string Headers { get; } = headers;
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind processFailedKind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = processFailedKind;
}
