/*
 * Hosts an interactive map page inside a WebView2 control and keeps that page in step with what
 * the application has asked for. StartAsync wires the web view's events and resolves a token and a
 * node. LoadPageAsync then installs the page configuration as a document-creation script and
 * navigates. Each add, set or camera call is stored in this host's dictionaries, lists or call
 * log, and is sent at once only while pageReady is true. The page's ready message runs Replay,
 * which sends that state again in a fixed order and then any queued camera moves. Messages from
 * the page go through Received, which dispatches by type to handlers that complete pending
 * answers, call application callbacks, or switch node or fall back to an offline region.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Dratarel.SMap.Hosting;

/// <summary>Hosts the map page in a <c>WebView2</c>.
/// <para>Everything the map can do lives in the page, not in the web view:
/// the page owns the camera, and the page decides whether it is ready. So:</para>
/// <list type="bullet">
/// <item>Commands are queued in order and replayed when the page says it is
/// ready again; it says so after a restart, an error, and a change of style.</item>
/// <item>A call that needs an answer waits for <c>ready</c> itself.</item></list></summary>
internal sealed class SMapWebViewHost : IDisposable, ISMapPlanSurface
{
    /// <summary>
    /// Layers the host draws from its own data (points, lines, polygons or circles), keyed by id.
    /// Each entry keeps its current collection and hidden flag, so Replay can add the layer again
    /// with the latest data and then hide it.
    /// </summary>
    private readonly Dictionary<string, Definition> definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Drawing order of the host-defined layers, by z-index. Layers returns these ids, and Replay
    /// walks them in this order, skipping any id whose definition has gone.
    /// </summary>
    private readonly SMapLayerOrder order = new();
    /// <summary>
    /// Callbacks for tap messages, keyed by layer id. A tap that names a layer without an entry is
    /// dropped in Received. RemoveLayer and RemoveNative clear the entry along with the layer.
    /// </summary>
    private readonly Dictionary<string, Action<JsonObject, SMapLatLng>> tapHandlers = new(StringComparer.Ordinal);
    /// <summary>
    /// Bytes the resource handler serves to the page by name. Images registered by name, marker
    /// images and app images all land here, and a later image under the same name replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, byte[]> images = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-tool callbacks that show or hide a tool's own view. ShowToolViews calls each one with
    /// the registry's current visibility after any change that may affect it.
    /// </summary>
    private readonly Dictionary<string, Action<bool>> toolViews = new(StringComparer.Ordinal);
    /// <summary>
    /// Camera commands asked for while no page was ready. Replay sends them in the order asked,
    /// after everything else, and empties the list.
    /// </summary>
    private readonly List<JsonObject> pendingCamera = new();
    /// <summary>
    /// Completes once, on the first ready message in the host's life. Later reloads neither reset
    /// nor complete it again.
    /// </summary>
    private readonly TaskCompletionSource readyTask = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>What has been done, in order, so changing the style does not put it all back.</summary>
    private readonly SMapCallLog log = new();
    /// <summary>The answers to the calls that should not come back as nothing.</summary>
    private readonly SMapPendingResults results = new();
    /// <summary>
    /// Completes on each ready message. LoadPageAsync replaces it only when it has already
    /// completed, so waiters always wait for the page currently loading. Dispose fails it, which
    /// releases those waiters with NotReady.
    /// </summary>
    private TaskCompletionSource pageReadyNow = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Microsoft.Web.WebView2.Core.CoreWebView2 core;
    private SMapToolRegistry tools;
    /// <summary>
    /// Private copy of the last basemap overrides, from SetBasemap or LoadLayers. Basemap hands out
    /// a clone, so callers cannot change it in place.
    /// </summary>
    private JsonObject basemapOverrides = new();
    private SMapOptions options = new();
    private IReadOnlyDictionary<string, string> headers = new Dictionary<string, string>();
    /// <summary>
    /// Drag handlers for plan layers, by id. A ready page is told to turn dragging on for an id,
    /// and Replay does so again for each id.
    /// </summary>
    private readonly Dictionary<string, Action<JsonObject>> planDrags = new(StringComparer.Ordinal);
    /// <summary>
    /// The application's listeners on map events. Listen reads it to decide which event types the
    /// page must report and whether they prevent the page's default action.
    /// </summary>
    private readonly SMapEventRegistry events = NewEvents();
    /// <summary>
    /// Feature states set through the host, kept so ReplayPageState can set them again on a new page.
    /// ForgetLayer drops a layer's states when the layer goes.
    /// </summary>
    private readonly SMapFeatureStates states = new();
    /// <summary>
    /// Hover, double-click, context-menu and cluster callbacks per layer, built from the layer's
    /// options by HookLayerHandlers or HookMarkers. LayerEvent and ClusterTapped look them up by the layer
    /// named in a page message.
    /// </summary>
    private readonly Dictionary<string, LayerHandlers> layerHandlers = new(StringComparer.Ordinal);
    /// <summary>
    /// Images added through AddImageAsync, with their options. A name is served as an app image
    /// only when it is in here, and ReplayImages adds each of them again after a restart.
    /// </summary>
    private readonly Dictionary<string, SMapImageOptions> appImages = new(StringComparer.Ordinal);
    /// <summary>
    /// Event types the page has been told to listen to. An unlisten is sent only for a type in this
    /// set, so the page is not told to stop reporting something it was never asked to report.
    /// </summary>
    private readonly HashSet<SMapEventType> pageListens = new();
    /// <summary>
    /// Buildings by id. indoorOrder keeps the order in which each id was last added, and
    /// ReplayIndoor follows that order.
    /// </summary>
    private readonly Dictionary<string, IndoorEntry> indoors = new(StringComparer.Ordinal);
    private readonly List<string> indoorOrder = new();
    /// <summary>
    /// Markers by id. markerOrder keeps the order in which they were first added, and both Markers
    /// and DrawMarkers follow it.
    /// </summary>
    private readonly Dictionary<string, SMapMarker> markers = new(StringComparer.Ordinal);
    private readonly List<string> markerOrder = new();
    /// <summary>
    /// Layers the renderer draws itself (custom markers, heatmaps and models), with their current
    /// data. nativeOrder lists these together with canvas tile layers, in the order they were
    /// added, for ReplayNative.
    /// </summary>
    private readonly Dictionary<string, NativeLayer> nativeLayers = new(StringComparer.Ordinal);
    private readonly List<string> nativeOrder = new();
    /// <summary>
    /// Drawing tools by the id DrawTool gave them. Draw messages and drawing events are routed to
    /// them by that id, and ReplayNative adds each one again.
    /// </summary>
    private readonly Dictionary<string, SMapDrawToolHost> drawTools = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SMapLayersTool> layersTools = new(StringComparer.Ordinal);
    /// <summary>
    /// Camera listeners by the token WatchCamera returned. Every camera message is handed to all of
    /// them.
    /// </summary>
    private readonly Dictionary<Guid, Action<double, double, double, double, double>> cameraListeners = new();
    /// <summary>
    /// Where a drag began, per layer, kept from the start phase until the drag ends. The dragged
    /// feature is looked up at this position on every phase.
    /// </summary>
    private readonly Dictionary<string, SMapLatLng> dragFrom = new(StringComparer.Ordinal);
    /// <summary>
    /// Feature names already raised through Unsupported, so each name is raised once per host.
    /// </summary>
    private readonly HashSet<string> unsupportedSaid = new(StringComparer.Ordinal);
    /// <summary>
    /// Reach area sets by id. reachOrder keeps the order in which each id was last added, for the
    /// replay.
    /// </summary>
    private readonly Dictionary<string, ReachEntry> reach = new(StringComparer.Ordinal);
    private readonly List<string> reachOrder = new();
    /// <summary>
    /// Latest token. It starts as the options' token, then takes the provider's answer and any
    /// token that a page request refreshes, and is written into each page configuration.
    /// </summary>
    private string token;
    /// <summary>
    /// Id of the configuration script installed on the web view. It is removed before the next one
    /// is added, so a new document runs only the newest configuration.
    /// </summary>
    private string scriptId;
    /// <summary>
    /// 3D building settings. The colour and opacity keep their last non-null values across calls.
    /// </summary>
    private bool buildingsOn;
    private string buildingsColor;
    private double? buildingsOpacity;
    /// <summary>
    /// True from the page's ready message until the next reload, browser process failure or
    /// dispose. Most sends are gated on it, and state set while it is false waits for Replay.
    /// </summary>
    private bool pageReady;
    /// <summary>
    /// Style and language the current page was configured with or last sent. Replay compares them
    /// with StyleName and Language to catch a change made while the page was loading.
    /// </summary>
    private string pageStyle;
    private string pageLanguage;
    /// <summary>
    /// Set by the first style failure of a load, so that further errors from the same page do not
    /// switch nodes again. LoadPageAsync clears it.
    /// </summary>
    private bool pageFailed;
    /// <summary>
    /// Style failures since the last ready page. Once it reaches the number of nodes, StyleFailed
    /// falls back to an offline region instead of trying another node.
    /// </summary>
    private int failuresInRow;
    /// <summary>
    /// Set by the first StartAsync call. After that the options cannot change and StartAsync
    /// returns at once.
    /// </summary>
    private bool started;
    private bool disposed;
    /// <summary>Tags navigations: a page that was asked to leave but has not,
    /// yet still announces itself as ready.</summary>
    private int loadGeneration;
    /// <summary>
    /// The load generation that was current when the page last began navigating. TokenRequested
    /// posts its reply only if this has not moved on while the token was being fetched.
    /// </summary>
    private int navigatedGeneration;
    /// <summary>
    /// Camera for the next page to start with. LoadPageAsync reads it into the configuration and
    /// then clears it, so it applies to a single load.
    /// </summary>
    private SMapCamera restartCamera;
    /// <summary>
    /// Counter put into image URLs. Each AddImageAsync raises it, which gives a replaced image a
    /// new URL.
    /// </summary>
    private int imageVersion;
    /// <summary>
    /// True when the google field was set by a layers tool's chosen base, so that choosing a base
    /// without one clears only such a value.
    /// </summary>
    private bool googleFromLayers;
    /// <summary>
    /// Frame cap after SMapPageJson.MaxFps normalised it. A value of 0 is not sent on replay.
    /// </summary>
    private int maxFps;
    private SMapBaseImagery imagery;
    private SMapTerrain terrain;
    private SMapGoogleBase google;
    /// <summary>
    /// Set once the page has been told to send camera messages. ReplayNative tells each new page
    /// the same.
    /// </summary>
    private bool watchingCamera;
    /// <summary>
    /// Counter for draw tool ids: the first tool is draw-1 and the second draw-2.
    /// </summary>
    private int nextDrawTool;
    /// <summary>
    /// Created on first use through Offline and OfflineServer.
    /// </summary>
    private SMapOffline offlineStore;
    private SMapOfflineServer offlineServer;
    /// <summary>
    /// Id of the offline region the page loads from, or null when online. PageStyleName and
    /// TileCommand read it whenever a page or a tile command is built.
    /// </summary>
    private string offlineInUse;
    /// <summary>
    /// Set by the first background refresh, so regions are refreshed at most once per host.
    /// </summary>
    private bool offlineRefreshed;
    /// <summary>
    /// Guards FallBackOffline, which awaits before choosing a region, against a second run starting
    /// at the same time.
    /// </summary>
    private bool fallingBack;
    /// <summary>
    /// Asked once in each AddReachAreas, and its answer is baked into the page options kept for
    /// every later replay.
    /// </summary>
    internal Func<bool> ReachClicksWanted;
    private IReadOnlyList<string> roadGroups;
    private string roadDetail;
    /// <summary>
    /// Asked each time a tile layer command is built, which happens on add and again on every
    /// replay.
    /// </summary>
    internal Func<bool> TileClicksWanted;
    /// <summary>
    /// Takes a preset whenever the style name parses as one. A name that is not a preset leaves
    /// Style at its previous value.
    /// </summary>
    internal SMapStyle Style { get; private set; }

    /// <summary>What the controls call the style ("light", "dark", "hybrid") -
    /// a <c>user:</c> style keeps its own name, which <see cref="Style"/> does not have.</summary>
    internal string StyleName { get; private set; } = "light";
    internal string Language { get; private set; } = SMapOptions.SystemLanguage;
    internal Uri Node { get; private set; }
    /// <summary>
    /// True from the first ready message on. Unlike pageReady, it does not return to false when the
    /// page reloads.
    /// </summary>
    internal bool IsReady { get; private set; }
    internal SMapTokenProvider Tokens { get; private set; }
    internal SMapNodeSelector Nodes { get; private set; }
    internal Task ReadyTask => readyTask.Task;
    internal event Action Ready;
    internal event Action<SMapException> Error;

    /// <summary>
    /// The tool registry exists from construction with nothing hidden, and listener failures from
    /// the event registry are routed to Error.
    /// </summary>
    internal SMapWebViewHost()
    {
        tools = NewTools(null);
        HookEvents();
    }

    internal SMapOptions Options
    {
        get => options;
        set
        {
            // The options are read at StartAsync, so any change after that is refused.
            if (started) throw new InvalidOperationException("sMap: the options are read when the map starts and cannot be changed afterwards");
            options = value ?? throw new ArgumentNullException(nameof(value));
            Style = options.Style;
            StyleName = options.ResolvedStyleName;
            // A preset known by its name sets the style as well.
            if (SMapStyles.Parse(StyleName) is { } preset) Style = preset;
            Language = options.ResolvedLanguage;
            // Only an empty registry is rebuilt with the options' hidden tools. One that already
            // holds tools keeps its entries and its hidden set.
            if (tools.Entries.Count == 0) tools = NewTools(options.Tools?.Hidden);
        }
    }

    internal async Task StartAsync(Microsoft.Web.WebView2.Core.CoreWebView2 webView)
    {
        // A second call, or a call after Dispose, returns without doing anything.
        if (started || disposed) return;
        started = true;
        core = webView;
        headers = SMapOptions.IdentityHeaders(SMapAppIdentity.Current, options.ApiKey);
        Tokens = new SMapTokenProvider(options.Token, options.GetToken);
        // Traffic gets its own token provider only when the traffic options carry a token
        // callback. Otherwise the field stays null.
        trafficTokens = options.Traffic?.GetToken is { } trafficToken
            ? new SMapTokenProvider(null, trafficToken) : null;
        Nodes = new SMapNodeSelector(options.BaseUrl, options.Nodes, options.HttpHandler, options.Store,
                                     options.Nearest, headers);
        token = options.Token;

        // Context menus, the status bar, browser zoom and the browser's accelerator keys are
        // turned off. Web messages are on, because everything the page says to the host arrives as
        // a web message.
        var settings = webView.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;      // the page owns the zoom
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsWebMessageEnabled = true;

        // Requests under the page's own origin are intercepted, so page assets, images and offline
        // tiles can be answered from this process.
        webView.AddWebResourceRequestedFilter("https://smap-app.example/*", CoreWebView2WebResourceContext.All);
        webView.WebResourceRequested += OnWebResourceRequested;
        webView.WebMessageReceived += OnWebMessageReceived;
        webView.NavigationStarting += OnNavigationStarting;
        webView.NewWindowRequested += OnNewWindowRequested;
        webView.ProcessFailed += OnProcessFailed;

        // The nearest-node lookup starts before the token is awaited, so the two run at the same
        // time. A token failure is only reported, and the load goes on.
        var nodeTask = Nodes.NearestNodeAsync();
        try { token = await Tokens.CurrentAsync(); }
        catch (SMapException e) { RaiseError(e); }     // no token yet: the page says so later
        Node = await nodeTask;
        // Dispose may have run during the awaits above. In that case no page is loaded.
        if (disposed) return;
        // A configured offline region is chosen before the first load, so the first page already
        // loads from it.
        StartOffline();
        await LoadPageAsync();
    }

    /// <summary>The renderer the page reported when it became ready.</summary>
    internal SMapRenderer Renderer { get; private set; }

    /// <summary>The renderer in force: the one asked for, else the options'.</summary>
    private SMapRenderer renderer => rendererAsked ?? options.Renderer;
    private SMapRenderer? rendererAsked;

    /// <summary>Draws the map with another renderer, keeping the camera as it
    /// was at the moment asked.</summary>
    internal async Task SetRendererAsync(SMapRenderer r)
    {
        // Asking for the renderer already in force returns without a reload.
        if (r == renderer) return;
        // The camera is read from the current page before the switch. LoadPageAsync then starts
        // the new page at that camera through restartCamera.
        var camera = await GetCameraAsync();
        rendererAsked = r;
        restartCamera = camera;
        await LoadPageAsync();
    }

    private async Task LoadPageAsync()
    {
        if (core is null || Node is null || disposed) return;
        // Each load takes a new generation. After the await below, a load that is no longer the
        // latest stops before navigating. Example: two quick calls take 3 and 4; when the first
        // resumes, loadGeneration is 4, so only the second navigates.
        var generation = ++loadGeneration;
        pageReady = false;
        // A completed source is replaced so that new callers wait for this page. A pending one is
        // kept, so callers already waiting are released by this page's ready instead.
        if (pageReadyNow.Task.IsCompleted) pageReadyNow = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Whatever was waiting for the page that is going away has to know it.
        results.FailAll(new SMapException(SMapErrorKind.NotReady, "the map page restarted before it answered"));
        pageFailed = false;
        // These record what this configuration carries, so Replay sends a style or language only
        // if it changes before the page is ready.
        pageStyle = StyleName;
        pageLanguage = Language;

        var config = new SMapPageConfig
        {
            Node = Node,
            Style = Style,
            StyleName = PageStyleName,
            Language = Language,
            Token = token,
            GetToken = options.GetToken is not null,
            ApiKey = options.ApiKey,
            Headers = headers,
            NodeHosts = SMapNodeHosts.Shared.All,
            // A restart keeps the camera it had; a first load takes the options'.
            Center = restartCamera?.Center ?? options.Center,
            Zoom = restartCamera?.Zoom ?? options.Zoom,
            Bearing = restartCamera?.Bearing ?? options.Bearing,
            Pitch = restartCamera?.Pitch ?? options.Pitch,
            CooperativeGestures = options.CooperativeGestures,
            UnavailableNotice = options.UnavailableNotice,
            Renderer = renderer == SMapRenderer.SRender ||
                Environment.GetEnvironmentVariable("SMAP_TEST_RENDERER") == "srender" ? "srender" : null,
            Indoor = options.Indoor == SMapIndoorMode.Public ? "public" : null,
            IndoorUrl = options.IndoorUrl?.ToString(),
            RoadAttributes = SMapRoadAttributesJson.Config(options.RoadAttributes),
            Traffic = traffic.Config(options.Traffic),
            TileEncoding = options.TileEncoding switch
            {
                SMapTileEncoding.Mlt => "mlt",
                SMapTileEncoding.Auto => "auto",
                _ => null,
            },
            Tools = SMapToolRegistry.PageOption(options.Tools ?? new(), tools.Hidden),
        };
        // The restart camera is cleared once it is in the configuration, so a later load starts
        // from the options again.
        restartCamera = null;
        string script;
        try { script = config.Script(); }
        catch (SMapException e) { RaiseError(e); return; }   // a bad Node string: say that, not "could not start"

        try
        {
            // The previous configuration script is removed first, so the new document runs only
            // this load's script.
            if (scriptId is not null) core.RemoveScriptToExecuteOnDocumentCreated(scriptId);
            scriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            // The second check also covers a Dispose that happened during the await.
            if (generation != loadGeneration || disposed) return;    // a newer load has taken over
            // Navigation fires OnNavigationStarting, which records this generation for token
            // replies.
            core.Navigate(SMapPage.PageUrl.AbsoluteUri);
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or ObjectDisposedException)
        {
            RaiseError(new(SMapErrorKind.WebView, "the map page could not be started: " + e.Message, null, 0, e));
        }
    }

    internal void SetStyle(SMapStyle style) => SetStyle(SMapStyles.Name(style));
    internal void SetStyle(string style)
    {
        // The name and Style change even when the page is not ready. LoadPageAsync or Replay
        // brings the page into line later.
        var name = SMapStyleName.Normalize(style);
        StyleName = name;
        if (SMapStyles.Parse(name) is { } preset) Style = preset;
        if (LeaveOfflineFor()) return;              // the new style comes down with the new page
        // Example: SetStyle("dark") during a load that began with "light" leaves pageStyle at
        // "light", so Replay sees the difference and sends "dark".
        if (pageReady) { pageStyle = name; Send(SMapCommands.SetStyle(name)); }
    }

    internal void SetLanguage(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
            throw new ArgumentException("sMap: a language tag is needed", nameof(language));
        Language = language;
        if (LeaveOfflineFor()) return;              // the new names come down with the new page
        // The host's own texts are sent again in the new language together with the page language.
        if (pageReady) { pageLanguage = language; Send(SMapCommands.SetLanguage(language)); SendTexts(); }
    }

    internal void SetBuildings3D(bool on, string color, double? opacity)
    {
        // Null colour or opacity keeps the earlier value. Example: SetBuildings3D(false, null,
        // null) turns buildings off but keeps the colour for the next time they are turned on.
        // Replay sends the settings only while buildings are on.
        buildingsOn = on;
        if (color is not null) buildingsColor = color;
        if (opacity is not null) buildingsOpacity = opacity;
        if (pageReady) Send(SMapCommands.Buildings(buildingsOn, buildingsColor, buildingsOpacity));
    }

    /// <summary>The image a layer draws its Icon from - the page serves it by name.</summary>
    internal void RegisterImage(string name, byte[] png)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("sMap: an image needs a name", nameof(name));
        // The array is stored as given and served by name to later page requests. A later call
        // with the same name replaces it.
        images[name] = png ?? throw new ArgumentNullException(nameof(png));
    }

    internal void AddPoints(string id, SMapData data, SMapPointOptions o) =>
        Define(new() { Id = Check(id), Collection = data.ToFeatureCollection(), Points = o ?? new() }, (o ?? new()).ZIndex);

    internal void AddLines(string id, SMapData data, SMapLineOptions o) =>
        Define(new() { Id = Check(id), Collection = data.ToFeatureCollection(), Lines = o ?? new() }, (o ?? new()).ZIndex);

    internal void AddPolygons(string id, SMapData data, SMapPolygonOptions o) =>
        Define(new() { Id = Check(id), Collection = data.ToFeatureCollection(), Polygons = o ?? new() }, (o ?? new()).ZIndex);

    internal void SetData(string id, SMapData data)
    {
        // The id is tried as a renderer-drawn layer, then as a host-defined layer, then as a layer
        // opened through the call log. Any other id throws NoLayer.
        if (SetNativeData(id, data)) return;
        if (!definitions.TryGetValue(id, out var def))
        {
            if (!log.Has(id)) throw new SMapException(SMapErrorKind.NoLayer, "no layer " + id);
            var logged = data.ToFeatureCollection();
            SMapCommands.Literal(logged);
            // A logged layer's new data goes through Invoke, so the call log keeps it and a
            // restart repeats it.
            Invoke("setData", SMapInteropCommands.Args(JsonValue.Create(id), logged), id);
            return;
        }
        var collection = data.ToFeatureCollection();
        SMapCommands.Literal(collection);
        // The stored collection changes even while no page is ready, so the add sent by Replay
        // already carries the new data.
        def.Collection = collection;
        if (pageReady) Send(SMapCommands.SetData(id, PageData(def)));
    }

    internal void SetVisible(string id, bool visible)
    {
        // Kinds are tried in the same order as in SetData. An id that matches none of them is
        // ignored rather than thrown on.
        if (SetNativeVisible(id, visible)) return;
        if (!definitions.TryGetValue(id, out var def))
        {
            if (log.Has(id)) Invoke("setVisible", SMapInteropCommands.Args(JsonValue.Create(id), JsonValue.Create(visible)), id);
            return;
        }
        // The hidden flag is kept so that Replay adds the layer again and then hides it.
        def.Hidden = !visible;
        if (pageReady) Send(SMapCommands.SetVisible(id, visible));
    }

    internal void RemoveLayer(string id)
    {
        // The id is tried as a renderer-drawn layer, then as a host-defined one, and last as a
        // call-log layer. For a call-log layer the log entry goes at once, and a ready page is
        // told to remove the layer.
        if (RemoveNative(id)) return;
        if (!definitions.Remove(id))
        {
            if (string.IsNullOrEmpty(id)) return;
            log.RemoveLayer(id);
            if (pageReady) Send(SMapInteropCommands.Call("removeLayer", SMapInteropCommands.Args(JsonValue.Create(id))));
            return;
        }
        // The tap handler, the layer callbacks, the feature states and the z-order slot go with
        // the layer, so a new layer under the same id starts without them.
        tapHandlers.Remove(id);
        ForgetLayer(id);
        order.Remove(id);
        if (pageReady) Send(SMapCommands.RemoveLayer(id));
    }

    /// <summary>The ids of the layers the host added, in drawing order.</summary>
    internal IReadOnlyList<string> Layers()
    {
        return order.Ids;
    }

    /// <summary>Fits the camera to a layer's own geometry; an unknown layer leaves it where it is.</summary>
    internal void FitLayer(string id, double padding, double maxZoom, bool animated)
    {
        // Only a host-defined layer or a call-log layer counts here. The fit is then queued or
        // sent like any other camera move.
        if (!definitions.ContainsKey(id) && !log.Has(id)) return;
        Camera(SMapCommands.FitLayer(id, padding, maxZoom, animated));
    }

    /// <summary>Most layers never pick, so the page is not asked about every
    /// one - it is told where to listen.</summary>
    internal void OnTap(string id, Action<JsonObject, SMapLatLng> handler) => tapHandlers[id] = handler;

    /// <summary>The camera in one call. On a map that has not finished
    /// loading, the move is kept and sent once the page is ready.</summary>
    internal void FlyTo(SMapLatLng center, double? zoom)
    {
        Camera(SMapCommands.FlyTo(center, zoom));
    }

    /// <summary>Runs anything the page does not yet offer by name. Returns the
    /// JSON it gave back.</summary>
    internal async Task<string> CallJavaScriptAsync(string script)
    {
        // Needs only the web view, not a ready page. A script that fails comes back as an
        // SMapException of kind Script.
        if (core is null) throw new SMapException(SMapErrorKind.NotReady, "the map has not loaded yet");
        var result = await core.ExecuteScriptWithResultAsync(script);
        if (!result.Succeeded)
            throw new SMapException(SMapErrorKind.Script, result.Exception?.Message ?? "script error");
        return result.ResultAsJson;
    }

    /// <summary>A call into the page that needs an answer. Null while the map
    /// is not ready yet.</summary>
    internal async Task<JsonNode> PageCommandAsync(JsonObject command)
    {
        // Returns null before the page is ready instead of waiting, unlike the Ask methods.
        if (!pageReady) return null;
        return JsonNode.Parse(await CallJavaScriptAsync(SMapCommands.Script(command)));
    }

    private static string Check(string id)
    {
        if (string.IsNullOrEmpty(id))
            throw new ArgumentException("sMap: a layer needs an id", nameof(id));
        return id;
    }

    private void Define(Definition def, int zIndex)
    {
        // Stored, hooked and placed in the z-order whether or not a page is ready. A repeated id
        // replaces the stored definition, and a ready page gets the add at once.
        SMapCommands.Literal(def.Collection);
        definitions[def.Id] = def;
        HookLayerHandlers(def);
        order.Add(def.Id, zIndex);
        if (pageReady) Send(Command(def));
    }

    private JsonObject Command(Definition def)
    {
        // The kind is chosen by the first options present: circles, then points, then lines.
        // Anything else is drawn as polygons, with default polygon options when none were given.
        if (def.Circles is not null) return SMapPageJson.Circles(def.Id, def.Collection, def.Circles);
        if (def.Points is not null) return SMapCommands.Points(def.Id, def.Collection, def.Points,
            SMapPage.ImageUrl, IsAppImage);
        if (def.Lines is not null) return SMapCommands.Lines(def.Id, def.Collection, def.Lines);
        return SMapCommands.Polygons(def.Id, def.Collection, def.Polygons ?? new());
    }

    private void Camera(JsonObject command)
    {
        if (pageReady) Send(command);
        else pendingCamera.Add(command);        // sent once the page is ready, in the order asked
    }

    private async void Send(JsonObject command)
    {
        // The script call starts before the first await, so commands reach the web view in the
        // order Send was called. Failures come back through Error, not to the caller.
        if (core is null || disposed) return;
        try
        {
            var result = await core.ExecuteScriptWithResultAsync(SMapCommands.Script(command));
            if (!result.Succeeded)
                RaiseError(new(SMapErrorKind.Script, result.Exception?.Message ?? "script error"));
        }
        catch (SMapException e) { RaiseError(e); }       // a command with a bad name or a NaN number
        catch (Exception e) when (e is InvalidOperationException or COMException or ObjectDisposedException)
        {
            // The page went (a dispose, or a restart caught mid-send): say so.
            if (!disposed) RaiseError(new(SMapErrorKind.Script, e.Message, null, 0, e));
        }
    }
    private void Replay()
    {
        // Style and language go first, then buildings and app images, then the host's layers in
        // drawing order, the call log, the renderer's layers and the remaining state. Queued
        // camera moves come last, so a queued fit follows the add of the layer it names.
        if (pageStyle != StyleName) { pageStyle = StyleName; Send(SMapCommands.SetStyle(StyleName)); }
        if (pageLanguage != Language) { pageLanguage = Language; Send(SMapCommands.SetLanguage(Language)); }
        if (buildingsOn) Send(SMapCommands.Buildings(true, buildingsColor, buildingsOpacity));
        ReplayImages();
        foreach (var id in order.Ids)
        {
            // Check membership, not truthiness: added before the page was ready
            // and then hidden, this must replay as hidden - not re-add as visible.
            if (!definitions.TryGetValue(id, out var def)) continue;
            Send(Command(def));
            if (def.Hidden) Send(SMapCommands.SetVisible(id, false));
        }
        // Logged calls are replayed in the order they were made, using the command without a
        // result id.
        foreach (var entry in log.Entries) Send(entry.Command());
        ReplayNative();
        ReplayPageState();
        ReplayIndoor();
        ReplayReachAreas();
        ReplayRoadAttributes();
        ReplayTraffic();
        ReplayTileLayers();
        // Each tool is added, and then hidden when the registry has it hidden.
        foreach (var entry in tools.Entries)
        {
            Send(SMapToolRegistry.AddCommand(entry));
            if (!tools.IsVisible(entry.Id))
                Send(new JsonObject { ["cmd"] = "setToolVisible", ["id"] = entry.Id, ["visible"] = false });
        }
        // Plan drags are turned on in ordinal id order, so the replay order does not depend on the
        // dictionary's order.
        foreach (var id in planDrags.Keys.OrderBy(k => k, StringComparer.Ordinal)) Send(SMapPlanBinding.DragOnCommand(id));
        // The queue is copied and cleared before any send, so it is empty once the moves have been
        // handed to Send.
        var cameras = pendingCamera.ToList();
        pendingCamera.Clear();
        foreach (var command in cameras) Send(command);
    }

    internal event EventHandler<SMapToolsChangedEventArgs> ToolsChanged;

    private SMapToolRegistry NewTools(IEnumerable<string> hidden)
    {
        var registry = new SMapToolRegistry(hidden);
        // The registry's change event is forwarded as ToolsChanged with this host as sender. A
        // registry rebuilt by the options setter is wired the same way.
        registry.Changed += (_, e) => ToolsChanged?.Invoke(this, e);
        return registry;
    }

    internal void AddTool(SMapToolRegistry.Entry entry, Action<bool> showView)
    {
        tools.Add(entry);
        // A null view callback drops any callback kept for this id. The remaining views are
        // updated before the page hears of the tool.
        if (showView is not null) toolViews[entry.Id] = showView; else toolViews.Remove(entry.Id);
        ShowToolViews();
        if (pageReady) Send(SMapToolRegistry.AddCommand(entry));
    }

    internal void RemoveTool(string id)
    {
        if (tools.Remove(id) is null) return;
        // A removed tool's view is called with true once, as it leaves the set this host manages.
        if (toolViews.Remove(id, out var show)) show(true);
        if (pageReady) Send(new JsonObject { ["cmd"] = "removeTool", ["id"] = id });
    }

    internal void SetToolVisible(string id, bool visible)
    {
        // An unknown id returns before the registry or the page is touched.
        if (tools[id] is null) return;              // no such tool: nothing to show or hide
        tools.SetVisible(id, visible);
        ShowToolViews();
        if (pageReady) Send(new JsonObject { ["cmd"] = "setToolVisible", ["id"] = id, ["visible"] = visible });
    }

    internal void SetToolsVisible(bool visible)
    {
        tools.SetAllVisible(visible);
        ShowToolViews();
        if (pageReady) Send(new JsonObject { ["cmd"] = "setToolsVisible", ["visible"] = visible });
    }

    internal IReadOnlyList<SMapToolState> Tools() => tools.States();

    private void ShowToolViews()
    {
        // Each view follows the registry, which may have changed through this host or through a
        // toolsChange message from the page.
        foreach (var (id, show) in toolViews) show(tools.IsVisible(id));
    }

    void ISMapPlanSurface.AddPoints(string id, SMapData data, SMapPointOptions options) => AddPoints(id, data, options);
    void ISMapPlanSurface.AddLines(string id, SMapData data, SMapLineOptions options) => AddLines(id, data, options);
    void ISMapPlanSurface.SetData(string id, SMapData data) => SetData(id, data);
    void ISMapPlanSurface.RemoveLayer(string id) => RemoveLayer(id);

    void ISMapPlanSurface.PlanDragOn(string id, Action<JsonObject> handler)
    {
        // Setting a handler for an id again replaces it, and a ready page is told to turn dragging
        // on again.
        planDrags[id] = handler;
        if (pageReady) Send(SMapPlanBinding.DragOnCommand(id));
    }

    void ISMapPlanSurface.PlanDragOff(string id)
    {
        // The off command is sent only when the id had a handler.
        if (planDrags.Remove(id) && pageReady) Send(SMapPlanBinding.DragOffCommand(id));
    }

    void ISMapPlanSurface.RaiseError(Exception error) =>
        RaiseError(error as SMapException ?? new(SMapErrorKind.InvalidArgument, error.Message, null, 0, error));

    /// <summary>A call by name, kept in the call log so a restart repeats it.
    /// With <paramref name="report"/>, a failure the page answers with is raised as an error.</summary>
    private void Invoke(string method, JsonArray args, string owner, int? tapIndex = null, string tapId = null, bool report = false)
    {
        // Every call is logged first, ready or not, so a restart repeats it. With report set, the
        // send carries a result id and Reported watches the answer without blocking the caller.
        var entry = new SMapCallLog.Entry(method, args, owner, tapIndex, tapId);
        SMapCommands.Literal(entry.Command());
        log.Add(entry);
        if (!pageReady) return;
        if (!report) { Send(entry.Command()); return; }
        var (id, answer) = results.Start();
        Send(entry.Command(id));
        _ = Reported(answer);
    }

    private async Task Reported(Task<JsonNode> answer)
    {
        // A failure other than NotReady becomes a Runtime error. NotReady means the page went away
        // before it answered.
        try { await answer; }
        catch (SMapException e) when (e.Kind != SMapErrorKind.NotReady)
        {
            RaiseError(new(SMapErrorKind.Script, e.Message));
        }
        catch (SMapException) { }       // the page restarted: the replay asks again
    }

    private async Task<JsonNode> AskAsync(string method, JsonArray args)
    {
        // Waits while a page is loading, then sends the call with a result id and awaits the
        // matching result message. A script that cannot run fails the pending result at once, so
        // the await does not hang; a reload or Dispose fails it too.
        if (disposed) throw new SMapException(SMapErrorKind.NotReady, "the map was disposed");
        if (!pageReady) await pageReadyNow.Task;
        // core may have been cleared by Dispose while this call was waiting.
        if (core is null) throw new SMapException(SMapErrorKind.NotReady, "the map has not loaded yet");
        var (id, answer) = results.Start();
        try
        {
            var ran = await core.ExecuteScriptWithResultAsync(SMapCommands.Script(SMapInteropCommands.Call(method, args, id)));
            if (!ran.Succeeded) results.Fail(id, new(SMapErrorKind.Script, ran.Exception?.Message ?? "script error"));
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or ObjectDisposedException)
        {
            results.Fail(id, new(SMapErrorKind.Script, e.Message, null, 0, e));
        }
        return await answer;
    }

    private static JsonValue Str(string s) => JsonValue.Create(s);

    private static string Id(string id, string what = "a layer")
    {
        // Validates like Check, but the message names what needs the id, for example "sMap: a
        // source needs an id".
        if (string.IsNullOrEmpty(id))
            throw new ArgumentException("sMap: " + what + " needs an id", nameof(id));
        return id;
    }

    internal void AddSource(string id, JsonObject source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The log entry's owner is "source:" plus the id, which keeps a source apart from a layer
        // with the same id.
        Invoke("addSource", SMapInteropCommands.Args(Str(Id(id, "a source")), source), "source:" + id);
    }

    internal void RemoveSource(string id)
    {
        // The log entry goes whether or not a page is ready. Only a ready page is told to remove
        // the source.
        log.RemoveSource(Id(id, "a source"));
        if (pageReady) Send(SMapInteropCommands.Call("removeSource", SMapInteropCommands.Args(Str(id))));
    }

    internal void AddStyleLayer(JsonObject layer, SMapLayerPosition position)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // The id is read from the layer JSON itself. A missing or non-string id fails before
        // anything is logged.
        var id = layer["id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        if (string.IsNullOrEmpty(id)) throw new SMapException(SMapErrorKind.InvalidArgument, "a style layer needs an id");
        // A null position becomes a default SMapLayerPosition.
        Invoke("addStyleLayer", SMapInteropCommands.Args(layer, (position ?? new SMapLayerPosition()).ToJson()), id);
    }

    internal void SetPaint(string layerId, string name, JsonNode value) =>
        Invoke("setPaint", SMapInteropCommands.Args(Str(Id(layerId)), Str(name), value), layerId);

    internal void SetLayout(string layerId, string name, JsonNode value) =>
        Invoke("setLayout", SMapInteropCommands.Args(Str(Id(layerId)), Str(name), value), layerId);

    internal void SetFilter(string layerId, JsonNode filter) =>
        Invoke("setFilter", SMapInteropCommands.Args(Str(Id(layerId)), filter), layerId);

    internal async Task<JsonObject> GetStyleLayerAsync(string layerId) =>
        await AskAsync("getStyleLayer", SMapInteropCommands.Args(Str(Id(layerId)))) as JsonObject;

    internal void SetBasemap(JsonObject overrides)
    {
        // The overrides are cloned before they are validated and stored, so later changes to the
        // caller's object reach neither the host nor the page. Null means no overrides.
        var copy = overrides is null ? new JsonObject() : (JsonObject)overrides.DeepClone();
        SMapBasemap.Validate(copy);
        basemapOverrides = copy;
        Invoke("setBasemap", SMapInteropCommands.Args(copy), null);
    }

    internal JsonObject Basemap() => (JsonObject)basemapOverrides.DeepClone();

    /// <summary>A file's content as the page takes it: text, bytes, or JSON already parsed.</summary>
    private static JsonNode Input(object input) => input switch
    {
        string text => JsonValue.Create(text),
        byte[] bytes => SMapInteropCommands.Bytes(bytes),
        JsonNode node => node.DeepClone(),
        _ => throw new ArgumentException("sMap: a file is text or bytes", nameof(input)),
    };

    /// <summary>
    /// An answer that is not a JSON object, null included, is reported as a Format error.
    /// </summary>
    internal async Task<JsonObject> ReadFormatAsync(object input, SMapReadOptions options) =>
        await AskAsync("formats.read", SMapInteropCommands.Args(Input(input), (options ?? new SMapReadOptions()).ToJson())) as JsonObject
        ?? throw new SMapException(SMapErrorKind.Format, "the file could not be read");

    /// <summary>
    /// Logged under the layer id, with 2 and the id as the entry's tap fields, and with report on,
    /// so a refusal by the page reaches Error.
    /// </summary>
    internal void AddData(string id, object input, SMapDataOptions options) =>
        Invoke("addData", SMapInteropCommands.Args(Str(Id(id)), Input(input), (options ?? new SMapDataOptions()).ToJson()),
            id, 2, id, true);

    internal async Task<JsonObject> ToGeoJsonAsync(string layerId)
    {
        // The page may answer with the GeoJSON as a string or as an object. A string is parsed
        // first; anything that is not then an object is reported as an unknown layer.
        var answer = await AskAsync("toGeoJSON", SMapInteropCommands.Args(Str(Id(layerId))));
        if (answer is JsonValue v && v.TryGetValue<string>(out var text)) answer = JsonNode.Parse(text);
        return answer as JsonObject ?? throw new SMapException(SMapErrorKind.NoLayer, "no layer " + layerId);
    }

    internal async Task<string> ToKmlAsync(string layerId)
    {
        // An answer that is not a JSON string value is reported as an unknown layer.
        if (await AskAsync("toKML", SMapInteropCommands.Args(Str(Id(layerId)))) is not JsonValue v
            || !v.TryGetValue<string>(out var kml))
            throw new SMapException(SMapErrorKind.NoLayer, "no layer " + layerId);
        return kml;
    }

    internal async Task<JsonObject> ConvertAsync(byte[] body, SMapReadOptions options)
    {
        // Converts over HTTP through SMapConvertClient rather than through the page, so it needs a
        // started host but not a ready page. The options parameter hides the field, hence
        // this.options for the key and the handler.
        if (options.Format is null) throw new SMapException(SMapErrorKind.InvalidArgument, "ConvertAsync needs a Format");
        if (Nodes is null) throw new SMapException(SMapErrorKind.NotReady, "the map has not started yet");
        return await new SMapConvertClient(Nodes, this.options.ApiKey, Tokens, this.options.HttpHandler)
            .ConvertAsync(body, options.Format, options.Lat, options.Lng, default);
    }

    internal void AddExternal(string method, string id, JsonObject options)
    {
        // The options are checked before anything is logged. Only the two tiled-service methods
        // are reported; other external sources are fire and forget.
        SMapExternalSources.RefuseForbidden(options);
        var report = method == "addWmtsLayer" || method == "addArcGisLayer";
        Invoke(method, SMapInteropCommands.Args(Str(Id(id)), options), id, null, null, report);
    }

    internal async Task<JsonObject> ToJsonAsync()
    {
        var answer = await AskAsync("toJSON", new JsonArray());
        // The page may answer with a JSON string or with an object; a string is parsed before the
        // check.
        if (answer is JsonValue v && v.TryGetValue<string>(out var text)) answer = JsonNode.Parse(text);
        return answer as JsonObject ?? throw new SMapException(SMapErrorKind.Page, "the page did not describe its layers");
    }

    internal void LoadLayers(JsonObject json)
    {
        // The description is parsed and its overrides are validated before the call is logged, so
        // an invalid description is neither logged nor sent.
        ArgumentNullException.ThrowIfNull(json);
        var description = SMapLayerDescription.Parse(json);
        if (description.Basemap?.Overrides is { } overrides) SMapBasemap.Validate(overrides);
        Invoke("loadLayers", SMapInteropCommands.Args(json), null);
        if (description.Basemap is not { } basemap) return;
        if (basemap.Style is not null)
        {
            StyleName = SMapStyleName.Normalize(basemap.Style);
            if (SMapStyles.Parse(StyleName) is { } preset) Style = preset;
            // On a ready page the loadLayers call carries the style, so pageStyle follows it and
            // Replay does not send it again.
            if (pageReady) pageStyle = StyleName;
        }
        if (!string.IsNullOrWhiteSpace(basemap.Language))
        {
            Language = basemap.Language;
            if (pageReady) pageLanguage = Language;
        }
        // The overrides are cloned, so the host's copy is apart from the caller's object.
        if (basemap.Overrides is not null) basemapOverrides = (JsonObject)basemap.Overrides.DeepClone();
    }

    /// <summary>
    /// Uses the current node, or the options' base URL before a node is chosen, and the current
    /// language when none is given.
    /// </summary>
    internal string RasterUrl(string style, string language, bool retina) =>
        SMapRasterUrl.Build(Node ?? options.BaseUrl, style, language ?? Language, retina, options.ApiKey, null);

    private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Offline region requests are answered first. Other page URLs get the page's assets or an
        // image by name. no-store keeps the web view from caching the answers.
        if (core is null || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var url) || !SMapPage.IsPage(url)) return;
        if (AnswerOffline(url, e)) return;
        var answer = SMapPage.Answer(url, images);
        e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(answer.Body, false), answer.Status,
            answer.Status == 200 ? "OK" : "Not Found", "Content-Type: " + answer.ContentType + "\r\nCache-Control: no-store");
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any document other than the map page are ignored, as is anything that is
        // not a JSON object.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || !SMapPage.IsPage(source)) return;
        JsonObject message;
        try { message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch (JsonException) { return; }
        if (message is null) return;
        Received(message);
    }

    internal void Received(JsonObject message)
    {
        // Dispatches on the type string. A type not listed below falls through and is ignored.
        var type = Text(message["type"]);
        switch (type)
        {
            case "ready":
                // Renderer is SRender when the page reports the "srender" engine, and the default
                // otherwise.
                Renderer = Text(message["engine"]) == "srender" ? SMapRenderer.SRender : default;
                pageReady = true;
                failuresInRow = 0;
                // Replay runs before pageReadyNow completes. Since its continuations run
                // asynchronously, callers that were waiting send their commands after the replay
                // has started sending.
                Replay();
                pageReadyNow.TrySetResult();
                RefreshOfflineOnce();
                // IsReady, Ready and readyTask fire on the first ready only. A ready after a
                // reload only replays.
                if (IsReady) break;
                IsReady = true;
                Ready?.Invoke();
                readyTask.TrySetResult();
                break;
            case "tap":
                if (Text(message["id"]) is not { } tapped || !tapHandlers.TryGetValue(tapped, out var tap)) break;
                var properties = message["properties"] as JsonObject ?? new JsonObject();
                // The properties are cloned, so the handler gets an object of its own. A missing
                // lat or lng reads as 0.
                tap((JsonObject)properties.DeepClone(), new SMapLatLng(Number(message["lat"]), Number(message["lng"])));
                break;
            case "result":
                results.Complete(message);
                break;
            case "planDrag":
                if (Text(message["id"]) is { } dragged && planDrags.TryGetValue(dragged, out var drag)) drag(message);
                break;
            case "toolsChange":
                // The page's hidden list replaces the registry's. Non-string entries are dropped.
                var hidden = (message["hidden"] as JsonArray)?.Select(n => Text(n)).OfType<string>().ToList() ?? new List<string>();
                tools.ReplaceHidden(hidden, Text(message["changed"]));
                ShowToolViews();
                break;
            case "token":
                TokenRequested(message);
                break;
            case "camera" or "tileRequest" or "unsupported" or "drag" or "draw" or "googleFail" or "layersChange":
                ReceivedNative(type, message);
                break;
            case "indoorClick" or "indoorLevelChange":
                ReceivedIndoor(type, message);
                break;
            case "reachAreaClick": ReceivedReachAreaClick(message); break;
            case "roadAttributesChange": ReceivedRoadAttributes(message); break;
            case "roadAttributeClick": ReceivedRoadAttributeClick(message); break;
            case "trafficChange": ReceivedTraffic(message); break;
            case "trafficClick": ReceivedTrafficClick(message); break;
            case "tileClick" or "tileHover": ReceivedTileEvent(type, message); break;
            case "unavailable":
                ReceivedUnavailable(message);
                ReceivedInteraction("unavailable", message);
                break;
            case "event" or "search" or "layerEvent" or "searchPick" or "cluster" or "drawing":
                ReceivedInteraction(type, message);
                break;
            case "error":
                var url = Text(message["url"]);
                // A missing status reads as 0.
                var status = (int)Number(message["status"]);
                RaiseError(new(SMapErrorKind.Script, Text(message["message"]) ?? "error", url, status));
                // A style that would not load before the page was ready: try another node.
                if (!pageReady && url is not null && url.Contains("/v1/styles/", StringComparison.Ordinal)) StyleFailed();
                break;
        }
    }

    /// <summary>The page asks for a token; the answer goes only to the page that asked.</summary>
    private async void TokenRequested(JsonObject request)
    {
        // The generation is captured before the token is awaited, so a reply worked out for a page
        // that has since navigated away is dropped.
        var asker = navigatedGeneration;
        var reply = await SMapPageTokens.ReplyAsync(request, Tokens, trafficTokens, fresh => token = fresh,
            RaiseError, LayerTokenSource);
        if (core is null || disposed || asker != navigatedGeneration) return;
        // Posting fails once the web view has gone; the reply is then dropped.
        try { core.PostWebMessageAsJson(reply.ToJsonString()); }
        catch (Exception e) when (e is InvalidOperationException or COMException) { }
    }

    /// <summary>The style could not be loaded from this node: the next one is tried,
    /// and when every one has failed, an offline region.</summary>
    private async void StyleFailed()
    {
        // pageFailed limits this to one node switch per page load.
        if (pageFailed || Node is null || Nodes is null) return;
        pageFailed = true;
        failuresInRow++;
        var failed = Node;
        // The failed node is demoted before the list is read. Example: with three nodes, the third
        // failure in a row makes failuresInRow 3, which reaches the count and falls back offline.
        Nodes.Demote(failed);
        var nodes = await Nodes.NodesAsync();
        if (disposed) return;
        if (failuresInRow >= nodes.Count || nodes.Count == 0)
        {
            FallBackOffline();
            return;
        }
        var next = nodes[0];
        // When the head of the list is still the failed node after trimming, no reload happens.
        if (SMapNodeSelector.Trim(next) == SMapNodeSelector.Trim(failed)) return;
        // Node changes before the reload, so the new configuration carries it.
        Node = next;
        await LoadPageAsync();
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A navigation to the page records the current generation for token replies. Any other
        // navigation is cancelled and its URL handed to OpenInBrowser.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var url) && SMapPage.IsPage(url))
        {
            navigatedGeneration = loadGeneration;
            return;
        }
        e.Cancel = true;
        OpenInBrowser(url);
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // A new window never opens inside the web view. A URL that parses goes to OpenInBrowser.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var url)) OpenInBrowser(url);
    }

    private async void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // After a browser process exit the page is marked not ready and an error asks for a new
        // map. A render process that exited or stopped answering only reloads the page, and that
        // page's ready message replays the host's state. Other failure kinds are ignored.
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                pageReady = false;
                RaiseError(new(SMapErrorKind.WebView, "the web view stopped; create the map again"));
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                await LoadPageAsync();
                break;
        }
    }

    /// <summary>A link out of the map opens in the user's browser - web links only.</summary>
    private static void OpenInBrowser(Uri url)
    {
        // Only http and https URLs are started. A null URL, as from a navigation URI that did not
        // parse, is ignored.
        if (url is null || url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp) return;
        // Shell execution opens the URL in the user's default handler. A failure to start it is
        // swallowed.
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    internal void RaiseError(SMapException e) => Error?.Invoke(e);

    /// <summary>
    /// Null for anything that is not a JSON string value.
    /// </summary>
    private static string Text(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// 0 for anything that is not a number, so missing fields read as 0.
    /// </summary>
    private static double Number(JsonNode n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    public void Dispose()
    {
        // Pending answers and waiters on the page fail with NotReady, and the web view's handlers
        // are removed. The web view itself is not disposed here.
        if (disposed) return;
        disposed = true;
        pageReady = false;
        results.FailAll(new SMapException(SMapErrorKind.NotReady, "the map was disposed"));
        pageReadyNow.TrySetException(new SMapException(SMapErrorKind.NotReady, "the map was disposed"));
        if (core is not null)
        {
            core.WebResourceRequested -= OnWebResourceRequested;
            core.WebMessageReceived -= OnWebMessageReceived;
            core.NavigationStarting -= OnNavigationStarting;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.ProcessFailed -= OnProcessFailed;
            core = null;
        }
    }

    private static SMapEventRegistry NewEvents() => new();

    /// <summary>Whether the map says it cannot show, and why.</summary>
    internal SMapUnavailableReason? Unavailable => events.UnavailableEvent?.Reason;

    /// <summary>What callers may name: a layer the host drew, one the renderer
    /// draws, or one the call log opened.</summary>
    private bool KnowsLayer(string id) =>
        definitions.ContainsKey(id) || nativeLayers.ContainsKey(id) || canvasLayers.ContainsKey(id) || log.Has(id);

    /// <summary>An id a call may name, or the error for one it may not.</summary>
    private string Known(string layerId)
    {
        // Throws an ArgumentException for a null, empty or unknown id.
        if (string.IsNullOrEmpty(layerId) || !KnowsLayer(layerId))
            throw new ArgumentException("sMap: no layer " + layerId, nameof(layerId));
        return layerId;
    }

    private void SendCall(string method, params JsonNode[] args)
    {
        // Neither logged nor queued: before the page is ready the call is dropped. State that must
        // outlive a reload is kept elsewhere, as feature states are kept for ReplayPageState.
        if (pageReady) Send(SMapInteropCommands.Call(method, SMapInteropCommands.Args(args)));
    }

    /// <summary>A name the page serves as an image added by the app.</summary>
    private bool IsAppImage(string name) => appImages.ContainsKey(name);

    /// <summary>What the page sees for a layer of the given kind: a circle is
    /// drawn as a polygon.</summary>
    private JsonObject PageData(Definition def)
    {
        // The data for SetData follows the same choice of kind as Command, taking each kind's
        // properties from the parts SMapCommands builds for it.
        if (def.Circles is not null) return SMapPageJson.CircleData(def.Collection, def.Circles);
        if (def.Points is not null)
        {
            var (_, pointProperties) = SMapCommands.PointParts(def.Points, SMapPage.ImageUrl, IsAppImage);
            return SMapPageJson.Data(def.Collection, pointProperties, def.Points.IdProperty, SMapPageJson.Keys(def.Points));
        }
        if (def.Lines is not null)
        {
            var (_, lineProperties) = SMapCommands.LineParts(def.Lines);
            return SMapPageJson.Data(def.Collection, lineProperties, def.Lines.IdProperty, SMapPageJson.Keys(def.Lines));
        }
        var (_, properties) = SMapCommands.PolygonParts(def.Polygons ?? new());
        return SMapPageJson.Data(def.Collection, properties, def.Polygons?.IdProperty,
            def.Polygons is not null && SMapPageJson.Keys(def.Polygons));
    }

    /// <summary>Re-hooked whenever a layer is added - the handlers the page's
    /// layer events are passed to.</summary>
    private void HookLayerHandlers(Definition def)
    {
        // Circle layers use their area's polygon options. Only point layers get a cluster
        // callback.
        var polygons = def.Circles?.Area ?? def.Polygons;
        LayerHandlers handlers = null;
        if (def.Points is { } points)
            handlers = new() { IdProperty = points.IdProperty, Hover = points.OnHover, DoubleClick = points.OnDoubleClick,
                ContextMenu = points.OnContextMenu, Cluster = points.Cluster?.OnTap };
        else if (def.Lines is { } lines)
            handlers = new() { IdProperty = lines.IdProperty, Hover = lines.OnHover, DoubleClick = lines.OnDoubleClick,
                ContextMenu = lines.OnContextMenu };
        else if (polygons is not null)
            handlers = new() { IdProperty = polygons.IdProperty, Hover = polygons.OnHover, DoubleClick = polygons.OnDoubleClick,
                ContextMenu = polygons.OnContextMenu };
        if (handlers is not null) layerHandlers[def.Id] = handlers;
    }

    /// <summary>
    /// Custom marker layers use the marker options' callbacks and id property.
    /// </summary>
    private void HookMarkers(string id, SMapMarkerOptions o) => layerHandlers[id] = new()
    {
        IdProperty = o.IdProperty, Hover = o.OnHover, DoubleClick = o.OnDoubleClick, ContextMenu = o.OnContextMenu,
    };

    private void ForgetLayer(string id)
    {
        // Called when a layer goes, so a later layer under the same id does not inherit its
        // callbacks or states.
        layerHandlers.Remove(id);
        states.Forget(id);
    }

    // The camera, by the page's own calls. -------------------------------------

    internal void FitBounds(JsonNode input, SMapFitOptions o)
    {
        // The input is cloned, because a JSON node can have only one parent and the caller's node
        // may already have one. The fit is queued like other camera moves.
        Camera(SMapInteropCommands.Call("fitBounds", SMapInteropCommands.Args(input.DeepClone(), SMapPageJson.FitOptions(o))));
    }

    internal void FitLayers(IReadOnlyList<string> ids, SMapFitOptions o)
    {
        // Unknown ids are dropped before sending. Example: ["a","x"] where only "a" is known fits
        // to ["a"].
        var known = ids.Where(KnowsLayer).Select(i => (JsonNode)JsonValue.Create(i)).ToArray();
        if (known.Length == 0) return;          // none of them there: the camera stays
        Camera(SMapInteropCommands.Call("fitLayer", SMapInteropCommands.Args(new JsonArray(known), SMapPageJson.FitOptions(o))));
    }

    internal void JumpTo(SMapCameraOptions o) => Camera(SMapInteropCommands.Call("jumpTo", SMapInteropCommands.Args(SMapPageJson.CameraOptions(o))));

    internal void EaseTo(SMapCameraOptions o, TimeSpan duration) =>
        Camera(SMapInteropCommands.Call("easeTo", SMapInteropCommands.Args(SMapPageJson.CameraOptions(o, duration))));

    /// <summary>
    /// The duration goes in milliseconds: a half-second zoom sends 500.
    /// </summary>
    internal void Zoom(bool inwards, TimeSpan duration) =>
        Camera(SMapInteropCommands.Call(inwards ? "zoomIn" : "zoomOut", SMapInteropCommands.Args(new JsonObject { ["duration"] = duration.TotalMilliseconds })));

    internal int MaxFps => maxFps;

    /// <summary>Caps the frame rate; the cap is remembered and sent again after a restart.</summary>
    internal async Task<bool> SetMaxFpsAsync(int? fps)
    {
        // The cap is stored before the page is asked, so a reload sends it again through
        // ReplayPageState. Before ready, the result is true only when the normalised cap is 0.
        maxFps = SMapPageJson.MaxFps(fps);
        if (!pageReady) return maxFps == 0;
        return SMapPageJson.ReadKept(await AskAsync("setMaxFps", SMapInteropCommands.Args(JsonValue.Create(maxFps))));
    }

    internal async Task<SMapCamera> GetCameraAsync()
    {
        // A ready page is asked. Otherwise, or when the page gives no object, the options' camera
        // is returned, with centre 0,0 and zoom 0 when those are unset.
        if (pageReady && await CameraAsync() is { } camera)
            return new(new(camera.Lat, camera.Lng), camera.Zoom, camera.Bearing, camera.Pitch);
        return new(options.Center ?? new(0, 0), options.Zoom ?? 0, options.Bearing, options.Pitch);
    }

    /// <summary>
    /// Like ProjectAsync and UnprojectAsync below, this returns null before ready rather than
    /// waiting.
    /// </summary>
    internal async Task<SMapBounds> GetBoundsAsync() =>
        pageReady ? SMapPageJson.ReadBounds(await AskAsync("getBounds", new JsonArray())) : null;

    internal async Task<SMapPixel?> ProjectAsync(SMapLatLng position) =>
        pageReady ? SMapPageJson.ReadPixel(await AskAsync("project", SMapInteropCommands.Args(SMapPageJson.LngLat(position)))) : null;

    internal async Task<SMapLatLng?> UnprojectAsync(SMapPixel point) =>
        pageReady ? SMapPageJson.ReadLngLat(await AskAsync("unproject", SMapInteropCommands.Args(
            new JsonObject { ["x"] = point.X, ["y"] = point.Y }))) : null;

    internal void Resize() => SendCall("resize");

    internal void On(SMapEventType type, Action<SMapEvent> listener, bool prevent)
    {
        if (events.On(type, listener, prevent)) Listen(type);
    }

    internal void Off(SMapEventType type, Action<SMapEvent> listener)
    {
        if (events.Off(type, listener)) Listen(type);
    }

    internal Task<SMapEvent> OnceAsync(SMapEventType type)
    {
        // The registry reports through listen whether the page must be told about this type.
        var task = events.OnceAsync(type, out var listen);
        if (listen) Listen(type);
        return task;
    }

    /// <summary>The page is told only what anyone here is told - a camera on a
    /// map with no watcher is not a message at all. </summary>
    private void Listen(SMapEventType type)
    {
        // Nothing is sent before ready. ReplayPageState calls this again for each listened type once
        // the new page is up.
        if (!pageReady) return;
        var name = SMapPageJson.WebName(type);
        // A type with listeners is sent again with its current prevent flag. A type without
        // listeners is unlistened only if the page was told to listen to it.
        if (events.Has(type))
        {
            pageListens.Add(type);
            Send(new JsonObject { ["cmd"] = "native", ["op"] = "listen", ["event"] = name,
                ["prevent"] = events.Prevents(type) });
        }
        else if (pageListens.Remove(type))
        {
            Send(new JsonObject { ["cmd"] = "native", ["op"] = "unlisten", ["event"] = name });
        }
    }

    /// <summary>The host's texts in the current language.</summary>
    private void SendTexts()
    {
        if (!pageReady) return;
        // The texts follow Language, so SetLanguage and ReplayPageState call this after the language
        // changes or the page reloads.
        Send(new JsonObject { ["cmd"] = "native", ["op"] = "setTexts", ["texts"] = SMapSdkTexts.For(Language) });
    }

    internal async Task<IReadOnlyList<SMapFeatureAt>> FeaturesAtAsync(SMapPixel point, IReadOnlyList<string> layers)
    {
        // Before ready the result is empty. A null layer list leaves the layers option out of the
        // request.
        if (!pageReady) return Array.Empty<SMapFeatureAt>();
        var options = new JsonObject();
        if (layers is not null) options["layers"] = new JsonArray(layers.Select(l => (JsonNode)JsonValue.Create(l)).ToArray());
        var found = await AskAsync("featuresAt", SMapInteropCommands.Args(new JsonObject { ["x"] = point.X, ["y"] = point.Y }, options)) as JsonArray ?? new JsonArray();
        return found.OfType<JsonObject>().Select(a =>
        {
            // Each feature is cloned and its properties are passed through Own. A hit with no
            // layer name gets an empty name.
            var f = a["feature"]?.DeepClone() as JsonObject ?? new JsonObject();
            if (f["properties"] is JsonObject p) f["properties"] = SMapNativeCommands.Own(p);
            return new SMapFeatureAt(Text(a["layer"]) ?? "", f);
        }).ToList();
    }

    internal async Task<IReadOnlySet<string>> DrawnPointsAsync(string layerId)
    {
        if (!pageReady) return new HashSet<string>();
        var keys = await AskAsync("drawnPoints", new JsonArray((JsonNode)layerId)) as JsonArray ?? new JsonArray();
        // Keys that are not JSON strings are dropped.
        return keys.Select(Text).Where(k => k is not null).ToHashSet();
    }

    internal void SetFeatureState(string layerId, string key, JsonObject state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Known throws for an unknown layer before anything is stored. The state is kept here for
        // the replay and then sent if the page is ready.
        states.Set(Known(layerId), key, state);
        SendCall("setFeatureState", Str(layerId), Str(key), state.DeepClone());
    }

    internal JsonObject FeatureState(string layerId, string key) => states.Get(Known(layerId), key);
    internal void RemoveFeatureState(string layerId, string key, string name)
    {
        states.Remove(Known(layerId), key, name);
        // A null key or name is sent as JSON null.
        SendCall("removeFeatureState", Str(layerId), key is null ? null : Str(key),
            name is null ? null : (JsonNode)JsonValue.Create(name));
    }

    internal void OpenFeaturePopup(string layerId, string key) => SendCall("openFeaturePopup", Str(Known(layerId)), Str(key));
    internal void OpenTooltip(string layerId, string key) => SendCall("openTooltip", Str(Known(layerId)), Str(key));
    internal void CloseTooltip() => SendCall("closeTooltip");

    /// <summary>
    /// The data held for a layer, with the property the page keys a feature by
    /// and a way to store a changed copy back.
    /// </summary>
    private (JsonObject Data, string IdProperty, Action<JsonObject> Adopt)? Held(string layerId)
    {
        // Returns the layer's data, the property its features are keyed by, and a setter that
        // stores a new collection. A heatmap gives a null key property. A layer held in neither
        // dictionary gives null.
        if (definitions.TryGetValue(layerId, out var def))
            return (def.Collection, def.Points?.IdProperty ?? def.Lines?.IdProperty
                ?? def.Polygons?.IdProperty ?? def.Circles?.Area.IdProperty, d => def.Collection = d);
        if (nativeLayers.TryGetValue(layerId, out var canvas))
            return (canvas.Data, canvas.Markers?.IdProperty ?? canvas.Models?.IdProperty,
                d => canvas.Data = d);
        return null;
    }

    private static int? IndexOfKey(JsonObject data, string key, string idProperty)
    {
        if (data["features"] is not JsonArray features) return null;
        // Linear search, comparing each feature's key as SMapNativeCommands.Key works it out from
        // the feature, its index and the key property. Null when there is no features array or no
        // match.
        for (var i = 0; i < features.Count; i++)
            if (features[i] is JsonObject f && SMapNativeCommands.Key(f, i, idProperty) == key) return i;
        return null;
    }

    internal void MoveFeature(string layerId, string key, SMapLatLng to, TimeSpan duration, Func<double, double> easing)
    {
        Known(layerId);
        // The held data changes at once, for point features only, so a later replay draws the
        // feature at its new place.
        if (Held(layerId) is { } held && IndexOfKey(held.Data, key, held.IdProperty) is { } index
            && SMapNativeCommands.Point(held.Data["features"][index] as JsonObject) is not null)
            held.Adopt(SMapNativeCommands.Moved(held.Data, index, to));
        // Before ready only the held data changes; the page gets the moved feature with the
        // replay.
        if (!pageReady) return;
        var command = new JsonObject { ["cmd"] = "native", ["op"] = "moveFeature", ["layer"] = layerId, ["key"] = key,
            ["lng"] = to.Lng, ["lat"] = to.Lat, ["duration"] = Math.Max(0, duration.TotalMilliseconds) };
        if (SMapPageJson.Easing(easing) is { } curve) command["easing"] = curve;
        Send(command);
    }

    internal void UpdateFeature(string layerId, string key, JsonObject properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        Known(layerId);
        // Null values mean removal. Example: {"name":"A","color":null} sets name, drops color from
        // the held properties and sends color in the remove list.
        var removed = properties.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList();
        JsonObject sent;
        if (Held(layerId) is { } held && IndexOfKey(held.Data, key, held.IdProperty) is { } index)
        {
            // A copy is changed and then adopted, so the held collection is replaced as a whole
            // rather than edited in place.
            var copy = (JsonObject)held.Data.DeepClone();
            var f = (JsonObject)copy["features"][index];
            var p = f["properties"] as JsonObject;
            if (p is null)
            {
                p = new JsonObject();
                f["properties"] = p;
            }
            // The key property and the reserved names stay as they are.
            foreach (var (name, value) in properties)
                if (name != held.IdProperty && !name.StartsWith("__smap_", StringComparison.Ordinal))
                    if (value is null) p.Remove(name); else p[name] = value.DeepClone();
            held.Adopt(copy);
            // What the page will draw, read off the data this layer now holds.
            var page = definitions.TryGetValue(layerId, out var def) ? PageData(def)
                : nativeLayers.TryGetValue(layerId, out var native) ? NativeCommand(layerId, native)["data"] as JsonObject : null;
            // The page gets the feature's properties as the page data now shows them, falling back
            // to the merged properties when that data gives none.
            sent = page?["features"]?[index]?["properties"]?.DeepClone() as JsonObject ?? (JsonObject)p.DeepClone();
        }
        else
        {
            // A feature not held here is sent with only its non-null values; removals travel in
            // the remove list.
            sent = new JsonObject();
            foreach (var (name, value) in properties)
                if (value is not null) sent[name] = value.DeepClone();
        }
        if (pageReady)
            Send(new JsonObject { ["cmd"] = "native", ["op"] = "updateFeature", ["layer"] = layerId,
                ["key"] = key, ["properties"] = sent, ["remove"] = new JsonArray(removed.Select(r => (JsonNode)JsonValue.Create(r)).ToArray()) });
    }

    internal async Task AddImageAsync(string id, byte[] bytes, SMapImageOptions o)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: an image needs an id", nameof(id));
        ArgumentNullException.ThrowIfNull(bytes);
        // Point layers are re-sent only the first time an id is added.
        var fresh = !appImages.ContainsKey(id);
        images[id] = bytes;
        appImages[id] = o ?? new();
        // The version goes into the image URL, so a replaced image gets a new address. Example:
        // the third image added carries ?v=3.
        imageVersion++;
        // Point layers already drawn with this icon are sent again so they pick up the new image.
        if (fresh && pageReady)
            foreach (var def in definitions.Values.Where(d => d.Points?.Icon == id).ToList()) Send(Command(def));
        // The add waits for the page's answer. Before ready nothing is asked, and ReplayImages
        // adds the image later.
        if (pageReady) await AskNativeAsync(ImageCommand(id));
    }

    private JsonObject ImageCommand(string id) => new()
    {
        ["cmd"] = "native",
        ["op"] = "addImage",
        ["image"] = id,
        ["url"] = SMapPage.ImageUrl(id) + "?v=" + imageVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["options"] = SMapPageJson.ImageOptions(appImages[id]),
    };

    internal bool HasImage(string id) => appImages.ContainsKey(id);

    internal void RemoveImage(string id)
    {
        // The served image is removed along with the app image, and a ready page is told.
        if (!appImages.Remove(id)) return;          // not here, so the page gets nothing either
        images.Remove(id);
        SendCall("removeImage", Str(id));
    }

    private void ReplayImages()
    {
        foreach (var id in appImages.Keys) Send(ImageCommand(id));
    }

    internal void AddCircles(string id, SMapData data, SMapCircleOptions o)
    {
        o ??= new();
        // Circle layers take their place in the drawing order from their area options' z-index.
        Define(new() { Id = Check(id), Collection = data.ToFeatureCollection(), Circles = o }, o.Area.ZIndex);
    }

    /// <summary>A picture of the map, as the page renders it.</summary>
    internal async Task<byte[]> ExportAsync(SMapExportOptions o) =>
        SMapPageJson.DataUrlBytes(Text(await AskAsync("toDataURL", SMapInteropCommands.Args(SMapPageJson.ExportOptions(o)))) ?? throw new SMapException(SMapErrorKind.Script, "the map gave no picture"));

    internal void AddSearchTool(string id, SMapSearchOptions o, string label, SMapToolPosition position)
    {
        ArgumentNullException.ThrowIfNull(o);
        ArgumentNullException.ThrowIfNull(o.Search);
        // A tool the map makes sits in a corner: no position (None) is refused, with the exception naming the position.
        if (position == SMapToolPosition.None)
            throw new ArgumentException("sMap: a tool the map makes sits in a corner", nameof(position));
        // Kept before the tool is added, so Search and searchPick can find it.
        searchTools[id] = new() { Options = o };
        AddTool(new(id, label, position) { PageKind = "search", PageOptions = SMapPageJson.SearchOptions(o) }, null);
    }

    /// <summary>The page asks with what the user has typed; the answer is what
    /// the box lists. A failing search still gets an answer, so the page is not
    /// left waiting.</summary>
    private async void Search(string tool, JsonNode request, string text)
    {
        // The reply echoes the page's request, which ties the answer to the question it asked.
        var reply = new JsonObject { ["cmd"] = "native", ["op"] = "searchAnswer", ["request"] = request?.DeepClone() };
        // An unknown tool gets no reply at all.
        if (!searchTools.TryGetValue(tool, out var s)) return;
        try
        {
            var found = (await s.Options.Search(text)) ?? Array.Empty<SMapSearchResult>();
            // The results are kept, so a later searchPick index refers to this list.
            s.Last = found.ToList();
            reply["results"] = SMapPageJson.SearchResults(s.Last);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            RaiseError(e as SMapException ?? new(SMapErrorKind.InvalidArgument, "a search failed: " + e.Message, null, 0, e));
            reply["error"] = e.Message;
        }
        SendNow(reply);
    }

    /// <summary>Follows the Google base that the layers tool's chosen base carries.</summary>
    private void LayersGoogle(SMapLayersTool tool, string chosen)
    {
        // A base that carries its own value sets google and marks it as the layers tool's. A base
        // without one clears google only if the layers tool had set it.
        if (tool.Bases.FirstOrDefault(b => b.Id == chosen) is { Google: { } set })
        {
            google = set;
            googleFromLayers = true;
        }
        else if (googleFromLayers) { google = null; googleFromLayers = false; }
    }

    /// <summary>What the page forgets at every restart: the texts, the frame
    /// cap, the feature states and the events listened to.</summary>
    private void ReplayPageState()
    {
        if (pageReady) SendTexts();
        if (maxFps > 0) SendCall("setMaxFps", JsonValue.Create(maxFps));
        foreach (var (layerId, key, state) in states.All)
            SendCall("setFeatureState", Str(layerId), Str(key), state);
        // The new page listens to nothing yet, so the record is cleared and each listened type is
        // sent again.
        pageListens.Clear();
        foreach (var type in events.Listened.ToList()) Listen(type);
    }

    private void ReceivedInteraction(string type, JsonObject m)
    {
        switch (type)
        {
            case "layerEvent": LayerEvent(m); break;
            case "cluster": ClusterTapped(m); break;
            case "event" when SMapPageJson.Event(m) is { } e: events.Fire(e); break;
            case "unavailable":
                events.Fire(SMapPageJson.Unavailable(m));
                break;
            case "drawing" when Text(m["tool"]) is { } drawToolId && drawTools.TryGetValue(drawToolId, out var drawTool)
                && m["event"] is JsonObject draw:
                drawTool.Drawing(SMapPageJson.Drawing(draw));
                break;
            case "search" when Text(m["tool"]) is { } searchToolId:
                Search(searchToolId, m["request"], Text(m["text"]) ?? "");
                break;
            case "searchPick" when Text(m["tool"]) is { } pickedToolId
                && searchTools.TryGetValue(pickedToolId, out var picked)
                && (int)Number(m["index"]) is var index && index >= 0 && index < picked.Last.Count:
                picked.Options.OnPick?.Invoke(picked.Last[index]);
                break;
        }
    }

    private void LayerEvent(JsonObject m)
    {
        var layer = Text(m["layer"]);
        if (layer is null || !layerHandlers.TryGetValue(layer, out var handlers)) return;
        var (at, point) = SMapPageJson.Where(m);
        var name = Text(m["event"]) ?? "";
        var e = new SMapLayerEvent(name, at, point);
        SMapFeature feature = null;
        if (m["properties"] is JsonObject p)
        {
            // The key is the page's __smap_k, else the value of the layer's id property, else the
            // message's id, else an empty string.
            var key = Text(p["__smap_k"]) ?? (handlers.IdProperty is { } idProperty ? SMapPageJson.Str(p[idProperty]) : null) ?? Text(m["id"]) ?? "";
            feature = new(key, (JsonObject)SMapNativeCommands.Own(p), at ?? new());
        }
        try
        {
            switch (name)
            {
                // Hover fires even when the message has no feature properties. Double-click and
                // context menu need a feature.
                case "hover": handlers.Hover?.Invoke(feature, e); break;
                case "dblclick" when feature is not null: handlers.DoubleClick?.Invoke(feature, e); break;
                case "contextmenu" when feature is not null: handlers.ContextMenu?.Invoke(feature, e); break;
            }
        }
        catch (Exception e2) when (e2 is not OutOfMemoryException)
        {
            // A handler that throws is reported through Error instead of escaping into the message
            // handler.
            RaiseError(new(SMapErrorKind.InvalidArgument, "a layer handler failed: " + e2.Message, null, 0, e2));
        }
    }

    private void ClusterTapped(JsonObject m)
    {
        var layer = Text(m["layer"]);
        if (layer is null || !layerHandlers.TryGetValue(layer, out var handlers) || handlers.Cluster is null) return;
        // The token is captured for the leaves callback, which clones it on each request because a
        // JSON node can have only one parent.
        var token = m["token"]?.DeepClone();
        var info = new SMapClusterInfo(layer, (long)Number(m["id"]), (int)Number(m["count"]),
            (JsonObject)SMapNativeCommands.Own(m["properties"] as JsonObject ?? new()),
            new(Number(m["lat"]), Number(m["lng"])),
            async limit =>
            {
                var ask = new JsonObject { ["cmd"] = "native", ["op"] = "clusterLeaves", ["token"] = token?.DeepClone() };
                if (limit is { } l) ask["limit"] = l;
                var leaves = await AskNativeAsync(ask) as JsonArray ?? new JsonArray();
                return leaves.OfType<JsonObject>().Select(f =>
                {
                    var c = (JsonObject)f.DeepClone();
                    if (c["properties"] is JsonObject p) c["properties"] = SMapNativeCommands.Own(p);
                    return c;
                }).ToList();
            });
        // Called only when the layer has a cluster callback.
        handlers.Cluster(info);
    }

    private void HookEvents() => events.ListenerFailed += x =>
        RaiseError(new(SMapErrorKind.InvalidArgument, "an event listener failed: " + x.Message, null, 0, x));

    internal event Action<SMapMarker> MarkerTapped;

    #region indoor map - a building made of levels, one of them showing at a time
    internal event Action<string, string> IndoorLevelChanged;

    /// <summary>
    /// Loaded completes once the page has reported the building's levels, and fails when the page
    /// refuses the building.
    /// </summary>
    private sealed class IndoorEntry
    {
        internal required string Id;
        internal required SMapIndoorSource Source;
        internal required SMapIndoorOptions Options;
        internal string Level;
        internal IReadOnlyList<SMapIndoorLevel> Levels = Array.Empty<SMapIndoorLevel>();
        internal readonly TaskCompletionSource Loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <remarks>
    /// The source is checked before anything is asked, and the task stands until
    /// the page has reported the building's levels. A restart adds the building again.
    /// </remarks>
    internal Task AddIndoorAsync(string id, SMapIndoorSource source, SMapIndoorOptions options)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: addIndoor needs an id", nameof(id));
        ArgumentNullException.ThrowIfNull(source);
        // The source is checked before anything is stored, so a bad source throws here.
        SMapIndoorJson.Source(source);
        var entry = new IndoorEntry { Id = id, Source = source, Options = options ?? new(), Level = options?.Level };
        indoors[id] = entry;
        // Adding an id again replaces its entry and moves it to the end of the replay order.
        indoorOrder.Remove(id);
        indoorOrder.Add(id);
        // Before ready, ReplayIndoor starts the building when the page comes up.
        if (pageReady) StartIndoor(entry);
        return entry.Loaded.Task;
    }

    /// <summary>
    /// The command that adds one building - also how <see cref="ReplayIndoor"/>
    /// tells the page about it after a restart.
    /// </summary>
    private static JsonObject IndoorCommand(IndoorEntry e) => SMapIndoorJson.Add(e.Id, e.Source, e.Options, e.Level);

    private async void StartIndoor(IndoorEntry e)
    {
        try
        {
            await AskPageAsync(IndoorCommand(e));
            var levels = await AskPageAsync(new JsonObject { ["cmd"] = "indoorLevels", ["id"] = e.Id }) as JsonArray;
            var shown = await AskPageAsync(new JsonObject { ["cmd"] = "getIndoorLevel", ["id"] = e.Id });
            // If the entry was replaced or removed while the page answered, nothing is written to
            // it.
            if (!indoors.TryGetValue(e.Id, out var still) || !ReferenceEquals(still, e)) return;
            e.Levels = (levels ?? new JsonArray()).OfType<JsonObject>().Select(SMapIndoorJson.Level).ToList();
            // The page's shown level wins when it is a string; otherwise the requested level
            // stays.
            e.Level = shown is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)v : e.Level;
            e.Loaded.TrySetResult();
        }
        catch (SMapException x) when (x.Kind == SMapErrorKind.NotReady && !disposed)
        {
            // The page reloaded before it had the building - the replay asks
            // again, and the task is still waiting for that answer.
        }
        catch (Exception x)
        {
            // The page refused it: the building is dropped rather than replayed.
            if (indoors.TryGetValue(e.Id, out var still) && ReferenceEquals(still, e))
            {
                indoors.Remove(e.Id);
                indoorOrder.Remove(e.Id);
            }
            e.Loaded.TrySetException(x);
        }
    }

    /// <summary>
    /// Works like AskAsync, but for page commands, which carry their result id in a request field.
    /// </summary>
    private async Task<JsonNode> AskPageAsync(JsonObject command)
    {
        if (disposed) throw new SMapException(SMapErrorKind.NotReady, "the map was disposed");
        if (!pageReady) await pageReadyNow.Task;
        if (core is null) throw new SMapException(SMapErrorKind.NotReady, "the map has not loaded yet");
        var (id, answer) = results.Start();
        command["request"] = id;
        try
        {
            var ran = await core.ExecuteScriptWithResultAsync(SMapCommands.Script(command));
            if (!ran.Succeeded) results.Fail(id, new(SMapErrorKind.Script, ran.Exception?.Message ?? "script error"));
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or ObjectDisposedException)
        {
            results.Fail(id, new(SMapErrorKind.Script, e.Message, null, 0, e));
        }
        return await answer;
    }

    private IndoorEntry IndoorOf(string id)
    {
        if (!indoors.TryGetValue(id, out var e)) throw new ArgumentException("sMap: no indoor layer " + id, nameof(id));
        return e;
    }

    internal void SetIndoorLevel(string id, string level)
    {
        var e = IndoorOf(id);
        ArgumentNullException.ThrowIfNull(level);
        // The level is checked only once levels are known; before then any level is accepted.
        if (e.Levels.Count > 0 && e.Levels.All(l => l.Id != level))
            throw new ArgumentException("sMap: indoor layer " + id + " has no level " + level, nameof(level));
        // The level is kept in the entry even when no page is ready, so the next add of the
        // building starts on that level.
        e.Level = level;
        SendNow(new JsonObject { ["cmd"] = "setIndoorLevel", ["id"] = id, ["level"] = level });
    }

    internal async Task<string> GetIndoorLevelAsync(string id)
    {
        // Throws for an unknown building before the page is asked.
        IndoorOf(id);
        var answer = await AskPageAsync(new JsonObject { ["cmd"] = "getIndoorLevel", ["id"] = id });
        return answer is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)v : null;
    }

    internal async Task<IReadOnlyList<SMapIndoorLevel>> IndoorLevelsAsync(string id)
    {
        IndoorOf(id);
        var answer = await AskPageAsync(new JsonObject { ["cmd"] = "indoorLevels", ["id"] = id });
        return ((answer as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(SMapIndoorJson.Level).ToList();
    }

    /// <summary>The buildings the page holds.</summary>
    internal async Task<IReadOnlyList<string>> IndoorsAsync()
    {
        var answer = await AskPageAsync(new JsonObject { ["cmd"] = "indoors" }) as JsonArray ?? new JsonArray();
        return answer.Select(n => n?.ToString()).OfType<string>().ToList();
    }

    private SMapIndoorLevel IndoorLevelOf(string id, string level)
        => IndoorOf(id).Levels.FirstOrDefault(l => l.Id == level)
           ?? throw new ArgumentException($"sMap: indoor layer {id} has no level {level}", nameof(level));

    internal SMapLatLng IndoorToLngLat(string id, string level, double x, double y)
        => SMapIndoorHelpers.LevelToLatLng(IndoorLevelOf(id, level).Anchor, x, y);

    internal (double X, double Y) LngLatToIndoor(string id, string level, double lng, double lat)
        => SMapIndoorHelpers.LatLngToLevel(IndoorLevelOf(id, level).Anchor, lat, lng);

    internal void RemoveIndoor(string id)
    {
        // An unknown id returns without telling the page.
        if (!indoors.Remove(id)) return;
        indoorOrder.Remove(id);
        SendNow(new JsonObject { ["cmd"] = "removeIndoor", ["id"] = id });
    }

    /// <summary>A restart forgot every building - the host adds them again.</summary>
    private void ReplayIndoor()
    {
        foreach (var id in indoorOrder.ToList())
            if (indoors.TryGetValue(id, out var e)) StartIndoor(e);
    }

    private void ReceivedIndoor(string type, JsonObject m)
    {
        if (Text(m["id"]) is not { } id) return;
        if (type == "indoorLevelChange" && Text(m["level"]) is { } level)
        {
            // The host's level follows the page's, so a replay adds the building on the level last
            // shown.
            if (indoors.TryGetValue(id, out var e)) e.Level = level;
            IndoorLevelChanged?.Invoke(id, level);
        }
        else if (type == "indoorClick" && indoors.TryGetValue(id, out var c) && c.Options.OnClick is not null)
        {
            var ll = m["lngLat"] as JsonArray;
            // lngLat arrives as [lng, lat]; a missing part reads as 0.
            var at = new SMapLatLng(ll is { Count: > 1 } ? Number(ll[1]) : 0, ll is { Count: > 0 } ? Number(ll[0]) : 0);
            c.Options.OnClick(new SMapIndoorClick(id, m["feature"]?.DeepClone() as JsonObject ?? new(), at));
        }
    }
    #endregion
    #region custom point markers - a symbol or a label or both, at one place
    /// <summary>
    /// The markers are drawn in the page as custom marker layers, one per anchor.
    /// </summary>
    internal void AddMarker(SMapMarker marker)
    {
        SMapMarkerJson.Check(marker);
        // An id already on the map is refused; UpdateMarker changes an existing one.
        if (markers.ContainsKey(marker.Id))
            throw new ArgumentException("sMap: a marker " + marker.Id + " is already on the map; use UpdateMarker", nameof(marker));
        Put(marker, null);
    }

    internal void UpdateMarker(SMapMarker marker)
    {
        SMapMarkerJson.Check(marker);
        if (!markers.TryGetValue(marker.Id, out var before))
            throw new ArgumentException("sMap: no marker " + marker.Id, nameof(marker));
        Put(marker, before);
    }

    internal bool RemoveMarker(string id)
    {
        // A null or unknown id returns false; otherwise its anchor's layer is redrawn without it.
        if (id is null || !markers.Remove(id, out var gone)) return false;
        markerOrder.Remove(id);
        DrawMarkers(gone.Anchor);
        return true;
    }

    internal void ClearMarkers()
    {
        // Anchors are gathered before clearing, so each anchor's layer is redrawn empty, which
        // removes it.
        var anchors = markers.Values.Select(m => m.Anchor).Distinct().ToList();
        markers.Clear();
        markerOrder.Clear();
        foreach (var anchor in anchors) DrawMarkers(anchor);
    }

    internal IReadOnlyList<SMapMarker> Markers() => markerOrder.Select(id => markers[id]).ToList();

    internal SMapMarker Marker(string id) => id is not null && markers.TryGetValue(id, out var m) ? m : null;

    private void Put(SMapMarker marker, SMapMarker before)
    {
        // A marker's image is registered under a name derived from the marker, replacing any older
        // one. A new marker goes to the end of the order; an updated one keeps its place.
        if (marker.Image is not null) RegisterImage(SMapMarkerJson.ImageName(marker), marker.Image);
        markers[marker.Id] = marker;
        if (before is null) markerOrder.Add(marker.Id);
        DrawMarkers(marker.Anchor);
        // A marker whose anchor changed leaves the layer of its old anchor as well.
        if (before is not null && before.Anchor != marker.Anchor) DrawMarkers(before.Anchor);
    }

    /// <summary>
    /// Redraws the markers of one anchor, and removes the layer when none is left there.
    /// </summary>
    private void DrawMarkers(SMapAnchor anchor)
    {
        // There is one custom marker layer per anchor, holding that anchor's markers in order.
        var layerId = SMapMarkerJson.Layer(anchor);
        var here = markerOrder.Select(id => markers[id]).Where(m => m.Anchor == anchor).ToList();
        if (here.Count == 0) { RemoveNative(layerId); return; }
        var data = SMapData.FromGeoJson(SMapMarkerJson.Collection(here, SMapPage.ImageUrl));
        // The layer's data alone changes while whether it has tooltips stays the same.
        if (nativeLayers.TryGetValue(layerId, out var drawn) && (drawn.Markers?.Tooltip is not null) == here.Any(m => m.Tooltip is not null))
        { SetNativeData(layerId, data); return; }
        // On a first draw, or when tooltips appear or go, the layer is built again, and AddNative
        // replaces the old one.
        AddCustomMarkers(layerId, data, SMapMarkerJson.Options(anchor, MarkerTap, here.Any(m => m.Tooltip is not null)));
    }

    private void MarkerTap(SMapFeature feature)
    {
        // The feature key is the marker id. The marker's own callback runs before the host's
        // MarkerTapped event.
        if (!markers.TryGetValue(feature.Key, out var marker)) return;
        marker.OnTap?.Invoke(marker);
        MarkerTapped?.Invoke(marker);
    }
    #endregion
    internal event Action<string> Unsupported;

    /// <summary>Sends a command only while the page is ready; a restart replays it.</summary>
    private void SendNow(JsonObject command)
    {
        if (pageReady) Send(command);
    }
    /// <summary>
    /// Painted tile layers whose tiles come from the app's callback on request. They share
    /// nativeOrder with the renderer's layers.
    /// </summary>
    private readonly Dictionary<string, CanvasLayer> canvasLayers = new(StringComparer.Ordinal);

    /// <summary>The command that built the layer is what a restart repeats.</summary>
    internal void AddCustomMarkers(string id, SMapData data, SMapMarkerOptions o)
    {
        ArgumentNullException.ThrowIfNull(o);
        if (o.AttachTo is not null)
        {
            // AttachTo may be neither empty nor the layer's own id.
            if (o.AttachTo.Length == 0)
                throw new ArgumentException("sMap: attachTo needs the point layer", nameof(o));
            if (o.AttachTo == id)
                throw new ArgumentException("sMap: custom markers cannot attach to their own layer", nameof(o));
        }
        AddNative(Check(id), new NativeLayer { Op = "addCustomMarkers", Data = data.ToFeatureCollection(), Markers = o });
        // The callbacks are hooked after AddNative, because its RemoveNative call forgets those of
        // any earlier layer with this id.
        HookMarkers(id, o);
        // A tap handler is set only when OnTap is given; a replaced layer keeps none, since
        // RemoveNative dropped it.
        if (o.OnTap is not null) tapHandlers[id] = (properties, at) =>
        {
            // The key the page named, else worked out here from the layer's data.
            if (!nativeLayers.TryGetValue(id, out var layer)) return;
            var key = properties["__smap_k"] is JsonValue v && v.TryGetValue<string>(out var k) ? k : null;
            if (key is null)
            {
                // Without a page key, the feature at the tapped position is used, or index 0 if
                // none matches. An index beyond the data gives an empty key.
                var index = SMapNativeCommands.IndexOf(layer.Data, at.Lng, at.Lat) ?? 0;
                key = layer.Data["features"] is JsonArray fs && index < fs.Count
                    && fs[index] is JsonObject f ? SMapNativeCommands.Key(f, index, o.IdProperty) : "";
            }
            o.OnTap(new(key, (JsonObject)SMapNativeCommands.Own(properties), at));
        };
    }

    /// <summary>Like <see cref="AddCustomMarkers"/> - the command that built the
    /// layer is what a restart repeats.</summary>
    internal void AddHeatmap(string id, SMapData data, SMapHeatmapOptions o) =>
        AddNative(Check(id), new NativeLayer { Op = "addHeatmap", Data = data.ToFeatureCollection(), Heatmap = o ?? new() });

    /// <summary>A model URL is required.</summary>
    internal void AddModels(string id, SMapData data, SMapModelOptions o)
    {
        ArgumentNullException.ThrowIfNull(o);
        // A null or empty model URL is refused before anything is stored.
        if (string.IsNullOrEmpty(o.Model))
            throw new ArgumentException("sMap: models need a model URL", nameof(o));
        AddNative(Check(id), new NativeLayer { Op = "addModels", Data = data.ToFeatureCollection(), Models = o });
    }

    // One path for the layers the renderer draws itself, replayed after a restart.

    private void AddNative(string id, NativeLayer layer)
    {
        SMapCommands.Literal(layer.Data);
        RemoveNative(id);       // one layer under a name
        // The layer goes to the end of nativeOrder, after those added before it, for the replay.
        nativeLayers[id] = layer;
        nativeOrder.Add(id);
        SendNow(NativeCommand(id, layer));
    }

    /// <summary>
    /// Any op other than custom markers or heatmap is built as models.
    /// </summary>
    private static JsonObject NativeCommand(string id, NativeLayer l) => l.Op switch
    {
        "addCustomMarkers" => SMapNativeCommands.Markers(id, l.Data, l.Markers),
        "addHeatmap" => SMapNativeCommands.Heatmap(id, l.Data, l.Heatmap),
        _ => SMapNativeCommands.Models(id, l.Data, l.Models),
    };

    internal void AddCanvasTiles(string id, Func<int, int, int, int, byte[]> draw, double tileSize,
        double? minZoom, double? maxZoom, double? opacity)
    {
        ArgumentNullException.ThrowIfNull(draw);
        // Only the limits given are added. Example: tileSize 256 with only maxZoom 18 gives
        // {tileSize:256, maxzoom:18}.
        var o = new JsonObject { ["tileSize"] = tileSize };
        if (minZoom is not null) o["minzoom"] = minZoom.Value;
        if (maxZoom is not null) o["maxzoom"] = maxZoom.Value;
        if (opacity is not null) o["opacity"] = opacity.Value;
        RemoveNative(Check(id));            // one layer under a name
        // RemoveNative also drops a renderer layer under this id, so an id is held by one kind at
        // a time.
        canvasLayers[id] = new() { Options = o, Draw = draw };
        nativeOrder.Add(id);
        SendNow(CanvasCommand(id, o));
    }

    private static JsonObject CanvasCommand(string id, JsonObject o) => new()
    {
        ["cmd"] = "native", ["op"] = "addCanvasTiles", ["layer"] = id, ["options"] = o.DeepClone(),
    };

    private bool SetNativeData(string id, SMapData data)
    {
        // False means the id is not a renderer layer, so the caller tries the next kind. The whole
        // layer command is sent again with the new data.
        if (!nativeLayers.TryGetValue(id, out var layer)) return false;
        var collection = data.ToFeatureCollection();
        SMapCommands.Literal(collection);
        layer.Data = collection;
        SendNow(NativeCommand(id, layer));
        return true;
    }

    private bool SetNativeVisible(string id, bool visible)
    {
        // Covers canvas tile layers as well. The flag is kept for ReplayNative.
        if (nativeLayers.TryGetValue(id, out var layer)) layer.Hidden = !visible;
        else if (canvasLayers.TryGetValue(id, out var canvas)) canvas.Hidden = !visible;
        else return false;
        SendNow(SMapCommands.SetVisible(id, visible));
        return true;
    }

    private bool RemoveNative(string id)
    {
        // The non-short-circuit | tries both dictionaries, so the id is cleared from whichever
        // holds it.
        if (!(nativeLayers.Remove(id) | canvasLayers.Remove(id))) return false;
        nativeOrder.Remove(id);
        tapHandlers.Remove(id);     // held per layer whatever kind it turned out to be
        ForgetLayer(id);
        SendNow(SMapCommands.RemoveLayer(id));
        return true;
    }

    // The base imagery, terrain and Google base. --------------------------------

    internal void SetBaseImagery(SMapBaseImagery b)
    {
        // Tiles from those two providers are refused here and must go through SetGoogleBase. Null
        // clears the imagery and is sent as null.
        if (b is not null && b.Tiles.Any(SMapNativeCommands.IsGoogleOrBing))
            throw new SMapException(SMapErrorKind.InvalidArgument, "Google and Bing tiles are read only through SetGoogleBase");
        imagery = b;
        SendNow(new JsonObject
        {
            ["cmd"] = "native", ["op"] = "setBaseImagery",
            ["imagery"] = b == null ? null : SMapNativeCommands.Imagery(b),
        });
    }

    internal void SetTerrain(SMapTerrain t)
    {
        // Terrain with no tiles is refused; null clears it and is sent as null.
        if (t is not null && t.Tiles.Count == 0)
            throw new SMapException(SMapErrorKind.InvalidArgument, "terrain needs tiles");
        terrain = t;
        SendNow(new JsonObject
        {
            ["cmd"] = "native", ["op"] = "setTerrain",
            ["terrain"] = t == null ? null : SMapNativeCommands.Terrain(t),
        });
    }

    internal void SetGoogleBase(SMapGoogleBase g)
    {
        // A value with neither a session nor tiles is refused. Null clears it and is sent as null.
        if (g is not null && g.Session is null && g.Tiles is null)
            throw new SMapException(SMapErrorKind.InvalidArgument, "Google needs a session or tiles");
        google = g;
        SendNow(new JsonObject
        {
            ["cmd"] = "native", ["op"] = "setGoogleBase",
            ["google"] = g == null ? null : SMapNativeCommands.Google(g),
        });
    }

    internal void AddLayersTool(string id, SMapLayersTool tool, string label, SMapToolPosition position)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // A tool the map makes sits in a corner: no position (None) is refused.
        if (position == SMapToolPosition.None)
            throw new ArgumentException("sMap: a tool the map makes sits in a corner", nameof(position));
        layersTools[id] = tool;
        AddTool(new(id, label, position) { PageKind = "layers", PageOptions = SMapNativeCommands.LayersTool(tool, label) }, null);
    }

    #region the camera telling the host where it is
    internal Guid WatchCamera(Action<double, double, double, double, double> listener)
    {
        var token = Guid.NewGuid();
        cameraListeners[token] = listener;
        // The page is told once; later watchers share the same messages, and ReplayNative tells
        // each new page again.
        if (!watchingCamera)
        { watchingCamera = true; SendNow(SMapNativeCommands.Op("watchCamera")); }
        return token;
    }

    internal void UnwatchCamera(Guid token) => cameraListeners.Remove(token);

    internal void JumpTo(double lat, double lng, double zoom, double bearing, double pitch)
    {
        // Sent only to a ready page; before ready this move is dropped rather than queued.
        SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "jumpTo", ["lat"] = lat, ["lng"] = lng,
            ["zoom"] = zoom, ["bearing"] = bearing, ["pitch"] = pitch });
    }

    internal async Task<(double Lat, double Lng, double Zoom, double Bearing, double Pitch)?> CameraAsync()
    {
        if (!pageReady) await pageReadyNow.Task;
        // PageCommandAsync can still give null if the page reloads between the wait and the call,
        // and then this returns null.
        if (await PageCommandAsync(SMapCommands.Simple("camera")) is not JsonObject c) return null;
        return (Number(c["lat"]), Number(c["lng"]), Number(c["zoom"]), Number(c["bearing"]), Number(c["pitch"]));
    }

    internal Task WhenPageReady() => pageReadyNow.Task;

    private readonly Dictionary<string, SMapWebViewHost.SearchTool> searchTools = new(StringComparer.Ordinal);

    internal SMapDrawToolHost DrawTool(SMapDrawOptions o)
    {
        // Ids count up from draw-1. Before ready the command is not sent, but ReplayNative adds
        // the tool later.
        var tool = new SMapDrawToolHost(this, "draw-" + ++nextDrawTool, o ?? new());
        drawTools[tool.Id] = tool;
        SendNow(tool.Command());
        return tool;
    }

    /// <summary>A mode or geometry method of a drawing tool, sent in the order asked.</summary>
    internal void DrawCall(string tool, string method, JsonArray args) =>
        SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "drawCall", ["tool"] = tool, ["method"] = method, ["args"] = args });

    /// <summary>A drawing tool method that answers.</summary>
    internal Task<JsonNode> DrawAskAsync(string tool, string method) =>
        AskNativeAsync(new JsonObject { ["cmd"] = "native", ["op"] = "drawCall", ["tool"] = tool, ["method"] = method, ["args"] = new JsonArray() });

    /// <summary>
    /// Only the host's record goes; no command is sent to the page.
    /// </summary>
    internal void ForgetDrawTool(string id) => drawTools.Remove(id);

    /// <summary>Lets the user draw a box or a lasso and returns the features it selects, by layer.</summary>
    internal async Task<SMapSelection> SelectAreaAsync(bool lasso, IReadOnlyList<string> layers)
    {
        // Waits through AskNativeAsync until the page answers with the selection. An answer that
        // is not an object gives null.
        var options = new JsonObject { ["mode"] = lasso ? "lasso" : "box" };
        if (layers is not null) options["layers"] = new JsonArray(layers.Select(l => (JsonNode)JsonValue.Create(l)).ToArray());
        if (await AskNativeAsync(new JsonObject { ["cmd"] = "native", ["op"] = "selectArea", ["options"] = options }) is not JsonObject message) return null;
        var layersPicked = new Dictionary<string, IReadOnlyList<JsonObject>>(StringComparer.Ordinal);
        if (message["features"] is JsonObject byLayer) foreach (var (layerId, list) in byLayer)
            layersPicked[layerId] = (list as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(f =>
            {
                var c = (JsonObject)f.DeepClone();
                if (c["properties"] is JsonObject p) c["properties"] = SMapNativeCommands.Own(p);
                return c;
            }).ToList();
        return new(layersPicked, message["geometry"] as JsonObject ?? new());
    }

    private async Task<JsonNode> AskNativeAsync(JsonObject command)
    {
        // Works like AskAsync, but the result id goes into the command's id field.
        if (disposed) throw new SMapException(SMapErrorKind.NotReady, "the map was disposed");
        if (!pageReady) await pageReadyNow.Task;
        if (core is null) throw new SMapException(SMapErrorKind.NotReady, "the map has not loaded yet");
        var (id, answer) = results.Start();
        command["id"] = id;
        try
        {
            var ran = await core.ExecuteScriptWithResultAsync(SMapCommands.Script(command));
            if (!ran.Succeeded) results.Fail(id, new(SMapErrorKind.Script, ran.Exception?.Message ?? "script error"));
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or ObjectDisposedException)
        {
            results.Fail(id, new(SMapErrorKind.Script, e.Message, null, 0, e));
        }
        return await answer;
    }

    /// <summary>None of these is part of the page's configuration, so a restart
    /// would drop them - they go back with everything else.</summary>
    private void ReplayNative()
    {
        if (imagery is not null)
            SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "setBaseImagery",
                ["imagery"] = SMapNativeCommands.Imagery(imagery) });
        if (terrain is not null)
            SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "setTerrain",
                ["terrain"] = SMapNativeCommands.Terrain(terrain) });
        if (google is not null)
            SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "setGoogleBase",
                ["google"] = SMapNativeCommands.Google(google) });
        // Renderer and canvas layers go back in the order added, each hidden again if it was
        // hidden.
        foreach (var id in nativeOrder)
        {
            if (nativeLayers.TryGetValue(id, out var layer))
            {
                SendNow(NativeCommand(id, layer));
                if (layer.Hidden) SendNow(SMapCommands.SetVisible(id, false));
            }
            else if (canvasLayers.TryGetValue(id, out var canvas))
            {
                SendNow(CanvasCommand(id, canvas.Options));
                if (canvas.Hidden) SendNow(SMapCommands.SetVisible(id, false));
            }
        }
        foreach (var tool in drawTools.Values) SendNow(tool.Command());
        if (watchingCamera) SendNow(SMapNativeCommands.Op("watchCamera"));
    }

    /// <summary>
    /// The page's messages about the layers the renderer draws, the drawing tools,
    /// the camera and the layers tool; <see cref="Received"/> dispatches here by <c>type</c>.
    /// </summary>
    private void ReceivedNative(string type, JsonObject m)
    {
        switch (type)
        {
            case "drag" when Text(m["layer"]) is { } layer && Text(m["phase"]) is { } phase:
                Dragged(layer, phase, new(Number(m["lat"]), Number(m["lng"])), Number(m["x"]), Number(m["y"]),
                    m["properties"] as JsonObject ?? new());
                break;
            case "draw":
                if (Text(m["tool"]) is { } tool && drawTools.TryGetValue(tool, out var hosted))
                    hosted.Changed(new(Text(m["kind"]) ?? "edited",
                        m["feature"]?.DeepClone() as JsonObject,
                        m["features"]?.DeepClone() as JsonObject ?? new()));
                break;
            case "camera":
                // The listeners are copied first, so one may unwatch while being called.
                foreach (var listener in cameraListeners.Values.ToList())
                    listener(Number(m["lat"]), Number(m["lng"]), Number(m["zoom"]), Number(m["bearing"]), Number(m["pitch"]));
                break;
            case "tileRequest":
                TileRequested(m);
                break;
            case "googleFail":
                google?.OnFail?.Invoke();
                break;
            case "layersChange" when Text(m["id"]) is { } id && layersTools.TryGetValue(id, out var layersTool):
                LayersGoogle(layersTool, Text(m["base"]));
                // Overlay entries that are not strings are dropped.
                layersTool.OnChange?.Invoke(Text(m["base"]),
                    (m["overlays"] as JsonArray ?? new()).Select(n => Text(n)).OfType<string>().ToList());
                break;
            case "unsupported":
                // Said once per feature, the first time the page reports it.
                var feature = Text(m["feature"]) ?? "";
                // Add returns false for a name already raised, so each feature is raised once.
                if (unsupportedSaid.Add(feature)) Unsupported?.Invoke(feature);
                break;
        }
    }

    private void Dragged(string layer, string phase, SMapLatLng at, double x, double y, JsonObject properties)
    {
        if (layer is null || phase is null) return;
        // Custom markers and point layers are dragged the same way.
        SMapDragOptions drag;
        JsonObject collection;
        string idProperty;
        if (nativeLayers.TryGetValue(layer, out var native) && native.Markers is not null)
        { drag = native.Markers.Drag; collection = native.Data; idProperty = native.Markers.IdProperty; }
        else if (definitions.TryGetValue(layer, out var def) && def.Points is not null)
        { drag = def.Points.Drag; collection = def.Collection; idProperty = def.Points.IdProperty; }
        else return;
        // The feature is found where the drag began.
        if (phase == "start") dragFrom[layer] = at;
        // Every phase is matched to the feature where the drag began. Without a recorded start,
        // the current point is used.
        var from = dragFrom.TryGetValue(layer, out var f) ? f : at;
        var index = SMapNativeCommands.IndexOf(collection, from.Lng, from.Lat);
        var key = index is { } i && collection["features"] is JsonArray fs && fs[i] is JsonObject feature
            ? SMapNativeCommands.Key(feature, i, idProperty) : "";
        var own = (JsonObject)SMapNativeCommands.Own(properties);
        var e = new SMapDragEvent(at, x, y);
        switch (phase)
        {
            case "start": drag.OnDragStart?.Invoke(new(key, own, from), e); break;
            case "move": drag.OnDrag?.Invoke(new(key, own, from), e); break;
            default:
            {
                // Any phase other than start or move ends the drag. The start is forgotten, and
                // the held feature is moved to where it was dropped so a replay draws it there.
                dragFrom.Remove(layer);
                if (index is { } end)
                {
                    var moved = SMapNativeCommands.Moved(collection, end, at);
                    if (native?.Markers is not null) native.Data = moved; else definitions[layer].Collection = moved;
                }
                drag.OnDragEnd?.Invoke(new(key, own, at), e);
                break;
            }
        }
    }

    private void TileRequested(JsonObject m)
    {
        var request = m["request"]?.DeepClone();
        var png = "";
        if (Text(m["layer"]) is { } id && canvasLayers.TryGetValue(id, out var layer))
        {
            // The tile is painted at the page's pixel ratio, between 1 and 3.
            var ratio = Math.Clamp(Number(m["ratio"]), 1, 3);
            // Example: size 256 at ratio 2 is painted at 512 pixels; a ratio of 5 is clamped to 3,
            // giving 768.
            var size = (int)Math.Round(Number(m["size"]) * ratio);
            try
            {
                var picture = layer.Draw((int)Number(m["z"]), (int)Number(m["x"]), (int)Number(m["y"]), size);
                if (picture is not null) png = Convert.ToBase64String(picture);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                RaiseError(new(SMapErrorKind.Script, "a painted tile failed: " + e.Message));
            }
        }
        // An answer goes back whether or not a tile was painted; png stays empty for an unknown
        // layer, a null picture or a failed callback.
        SendNow(new JsonObject { ["cmd"] = "native", ["op"] = "tile", ["request"] = request, ["png"] = png });
    }

    #endregion
    #region offline regions - the map served from this computer
    internal SMapOffline Offline => offlineStore ??= new SMapOffline(options);

    private SMapOfflineServer OfflineServer => offlineServer ??= new SMapOfflineServer(Offline);

    internal string OfflineRegionInUse => offlineInUse;

    /// <summary>The style the page loads: the offline region's while one is in use.</summary>
    private string PageStyleName => offlineInUse is null ? StyleName : SMapOfflineServer.StyleUrl(offlineInUse);

    private void StartOffline()
    {
        // An unready region is reported, and the map starts online.
        if (string.IsNullOrEmpty(options.OfflineRegion)) return;
        if (Offline.IsReady(options.OfflineRegion))
        {
            offlineInUse = options.OfflineRegion;
            return;
        }
        RaiseError(new(SMapErrorKind.InvalidArgument, "the offline region \"" + options.OfflineRegion + "\" is not on this computer or has expired"));
    }

    internal async Task<bool> UseOfflineRegionAsync(string id)
    {
        // Returns false, changing nothing, when the region is not ready.
        if (!Offline.IsReady(id)) return false;
        offlineInUse = id;
        await RestartKeepingCamera();
        return true;
    }

    internal async Task UseOnlineAsync()
    {
        if (offlineInUse is null) return;
        offlineInUse = null;
        // failuresInRow is reset, so node failures are counted from zero again online.
        failuresInRow = 0;
        await RestartKeepingCamera();
    }

    /// <summary>A change of style or language leaves the offline region: the page
    /// restarts online.</summary>
    private bool LeaveOfflineFor()
    {
        if (offlineInUse is null) return false;
        offlineInUse = null;
        failuresInRow = 0;
        // The restart runs in the background; the caller returns true at once and sends nothing to
        // the old page.
        _ = RestartKeepingCamera();
        return true;
    }

    private async Task RestartKeepingCamera()
    {
        if (pageReady)
        {
            // A camera read that fails leaves restartCamera as it was.
            try { restartCamera = await GetCameraAsync(); }
            catch (SMapException) { }
        }
        await LoadPageAsync();
    }

    /// <summary>No node could be reached: the ready region nearest the camera is used, if the options allow it.</summary>
    private async void FallBackOffline()
    {
        // Runs only when the options allow a fallback, no region is in use, no other fallback is
        // running and the host is live.
        if (!options.OfflineFallback || offlineInUse is not null || fallingBack || disposed) return;
        fallingBack = true;
        try
        {
            // The centre comes from a pending restart camera or the options, and is replaced by
            // the live camera when a page is ready.
            var center = restartCamera?.Center ?? options.Center;
            if (pageReady)
            {
                try { center = (await GetCameraAsync()).Center; }
                catch (SMapException) { }
            }
            // The region is picked on a pool thread, off the caller's thread.
            var region = await Task.Run(() => SMapOfflineFiles.Pick(Offline.ReadyRegions(), center));
            // Checked again after the await: a Dispose or another choice of region wins.
            if (region is null || disposed || offlineInUse is not null) return;
            offlineInUse = region.Id;
            await RestartKeepingCamera();
        }
        finally
        {
            fallingBack = false;
        }
    }

    /// <summary>Once per host, online: the stored regions that are due are refreshed in the background.</summary>
    private void RefreshOfflineOnce()
    {
        // Skipped while a region is in use or when the options turn auto refresh off.
        if (offlineRefreshed || offlineInUse is not null || !options.OfflineAutoRefresh) return;
        offlineRefreshed = true;
        // Runs in the background; storage, access and map failures are swallowed and do not reach
        // Error.
        _ = Task.Run(async () =>
        {
            try
            {
                if ((await Offline.ListAsync()).Count > 0) await Offline.RefreshDueAsync(default);
            }
            catch (Exception e) when (e is SMapException or IOException or UnauthorizedAccessException) { }
        });
    }

    private void ReceivedUnavailable(JsonObject message)
    {
        // Only the unreachable reason triggers a fallback.
        if (Text(message["reason"]) == "unreachable") FallBackOffline();
    }

    private bool AnswerOffline(Uri url, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (core is null || !SMapOfflineServer.Handles(url)) return false;
        var answer = OfflineServer.Answer(url);
        var reason = answer.Status switch
        {
            200 => "OK",
            204 => "No Content",
            404 => "Not Found",
            _ => "Error",
        };
        // The response allows the page's own origin to read it. 204 and unknown statuses get their
        // own reason phrases.
        e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(answer.Body, false), answer.Status, reason,
            "Content-Type: " + answer.ContentType + "\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: https://smap-app.example");
        return true;
    }
    #endregion
    /// <summary>
    /// Command and PageData use the first of circles, points and lines that is set, and polygons
    /// otherwise.
    /// </summary>
    private sealed class Definition
    {
        internal required string Id;
        internal required JsonObject Collection;
        internal SMapPointOptions Points;
        internal SMapLineOptions Lines;
        internal SMapPolygonOptions Polygons;
        internal SMapCircleOptions Circles;
        internal bool Hidden;
    }

    /// <summary>
    /// Callbacks for one layer, with the property its features are keyed by.
    /// </summary>
    private sealed class LayerHandlers
    {
        internal string IdProperty;
        internal Action<SMapFeature, SMapLayerEvent> Hover, DoubleClick, ContextMenu;
        internal Action<SMapClusterInfo> Cluster;
    }

    private sealed class SearchTool
    {
        internal required SMapSearchOptions Options;
        /// <summary>
        /// The last results the search callback gave, so a pick index can be mapped back to a
        /// result.
        /// </summary>
        internal IReadOnlyList<SMapSearchResult> Last = Array.Empty<SMapSearchResult>();
    }

    private sealed class NativeLayer
    {
        /// <summary>
        /// Op names the layer's kind and so which options field NativeCommand reads.
        /// </summary>
        internal required string Op;
        internal required JsonObject Data;
        internal SMapMarkerOptions Markers;
        internal SMapHeatmapOptions Heatmap;
        internal SMapModelOptions Models;
        internal bool Hidden;
    }

    private sealed class CanvasLayer
    {
        internal required JsonObject Options;
        /// <summary>
        /// Called with z, x, y and the pixel size for each tile the page requests.
        /// </summary>
        internal required Func<int, int, int, int, byte[]> Draw;
        internal bool Hidden;
    }

    /// <summary>What the host keeps of a set of reach areas, to add them again after a restart.</summary>
    private sealed class ReachEntry
    {
        internal required SMapReachAreasOptions Options;
        internal required JsonArray Data;
        internal required JsonObject PageOptions;
    }

    /// <summary>
    /// The filter and hidden flag are what the replay applies again after adding the layer.
    /// </summary>
    private sealed class TileEntry
    {
        internal required SMapTileLayerOptions Options;
        internal JsonNode Filter;
        internal bool Hidden;
    }
    #region reach areas - drawn in the page, clicks heard
    internal event Action<SMapReachAreaClick> ReachAreaClicked;

    internal void AddReachAreas(string id, IReadOnlyList<SMapReachBand> bands, SMapReachAreasOptions options)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: addReachAreas needs an id", nameof(id));
        var o = options ?? new SMapReachAreasOptions();
        var entry = new ReachEntry
        {
            Options = o,
            Data = SMapReachAreasJson.Data(bands),
            PageOptions = SMapReachAreasJson.Options(o, ReachClicksWanted?.Invoke() ?? false),
        };
        reach[id] = entry;
        // Adding an id again replaces its entry and moves it to the end of the replay order.
        reachOrder.Remove(id);
        reachOrder.Add(id);
        SendNow(SMapReachAreasJson.Add(id, entry.Data, entry.PageOptions));
    }

    internal SMapReachAreasOptions ReachOptionsOf(string id)
    {
        if (!reach.TryGetValue(id, out var entry)) throw new ArgumentException("sMap: no reach areas " + id, nameof(id));
        return entry.Options;
    }

    internal void SetReachAreas(string id, IReadOnlyList<SMapReachBand> bands)
    {
        if (!reach.TryGetValue(id, out var entry)) throw new ArgumentException("sMap: no reach areas " + id, nameof(id));
        entry.Data = SMapReachAreasJson.Data(bands);
        // An unknown id throws; otherwise the data is kept for the replay and sent when ready.
        SendNow(SMapReachAreasJson.Set(id, entry.Data));
    }

    internal void RemoveReachAreas(string id)
    {
        // An unknown id returns without telling the page.
        if (!reach.Remove(id)) return;
        reachOrder.Remove(id);
        SendNow(SMapReachAreasJson.Remove(id));
    }

    internal IReadOnlyList<string> ReachAreas() => reachOrder.ToList();

    private void ReplayReachAreas()
    {
        foreach (var id in reachOrder)
            if (reach.TryGetValue(id, out var entry)) Send(SMapReachAreasJson.Add(id, entry.Data, entry.PageOptions));
    }

    private void ReceivedReachAreaClick(JsonObject m)
    {
        var click = SMapReachAreasJson.Click(m);
        if (click is null || !reach.TryGetValue(click.Id, out var entry)) return;
        entry.Options.OnClick?.Invoke(click);
        ReachAreaClicked?.Invoke(click);
    }
    #endregion
    #region road attributes - the groups and the detail shown
    internal event Action<SMapRoadAttributesEventArgs> RoadAttributesChanged;
    internal event Action<SMapRoadAttributeClickEventArgs> RoadAttributeClicked;

    internal void SetRoadAttributes(IEnumerable<string> groups, string detail, bool? open)
    {
        var message = SMapRoadAttributesJson.Set(groups, detail, open);
        // Groups are kept only when the message carries a groups array.
        if (message["groups"] is JsonArray) roadGroups = SMapRoadAttributeGroups.Normalize(groups);
        // Any detail other than "full" is kept as "standard".
        if (detail is not null) roadDetail = detail == "full" ? "full" : "standard";
        if (pageReady) SendNow(message);
    }

    internal async Task<SMapRoadAttributesState> RoadAttributesAsync() =>
        SMapRoadAttributesJson.State(await AskPageAsync(new JsonObject { ["cmd"] = "roadAttributes" }));

    private void ReplayRoadAttributes()
    {
        // Nothing is sent unless groups or detail were set or reported.
        if (roadGroups is null && roadDetail is null) return;
        SendNow(SMapRoadAttributesJson.Set(roadGroups, roadDetail, null));
    }

    private void ReceivedRoadAttributeClick(JsonObject m) =>
        RoadAttributeClicked?.Invoke(SMapRoadAttributesJson.Click(m));

    private void ReceivedRoadAttributes(JsonObject m)
    {
        var e = SMapRoadAttributesJson.Change(m);
        // The page's report becomes the host's memory, so a replay restores what the user chose.
        roadGroups = e.Groups;
        roadDetail = e.Detail;
        RoadAttributesChanged?.Invoke(e);
    }
    #endregion
    #region tile layers - vector and raster tiles the app adds
    /// <summary>
    /// Tile layers the app adds, kept so a restart adds them again. While an offline
    /// region that holds the named layer is in use, its tiles are served from this computer.
    /// </summary>
    internal event Action<SMapTileFeature> TileFeatureClicked;

    private readonly Dictionary<string, TileEntry> tileLayers = new(StringComparer.Ordinal);
    private readonly List<string> tileOrder = new();
    /// <summary>
    /// Raster sources and icon sets, kept in the order that ReplayTileLayers sends them.
    /// </summary>
    private readonly List<JsonObject> tileExtras = new();   // sources and icon sets, in the order made

    /// <summary>
    /// The command is built first, so a layer the page would refuse is not kept.
    /// </summary>
    internal void AddTileLayer(string id, SMapTileLayerOptions options)
    {
        var entry = new TileEntry { Options = options };
        var message = TileCommand(id, entry);
        tileLayers[id] = entry;
        // Adding an id again replaces the entry and moves it to the end of the replay order.
        tileOrder.Remove(id);
        tileOrder.Add(id);
        SendNow(message);
    }

    internal void RemoveTileLayer(string id)
    {
        if (!tileLayers.Remove(id)) return;
        tileOrder.Remove(id);
        SendNow(SMapTileLayersJson.Remove(id));
    }

    internal void RefreshTileLayer(string id)
    {
        // An unknown id is ignored.
        if (tileLayers.ContainsKey(id)) SendNow(SMapTileLayersJson.Refresh(id));
    }

    internal void SetTileLayerFilter(string id, JsonNode filter)
    {
        if (!tileLayers.TryGetValue(id, out var entry))
            throw new ArgumentException("sMap: no tile layer " + id, nameof(id));
        // The filter is cloned so the host's copy is its own; null is kept and sent as null.
        entry.Filter = filter?.DeepClone();
        SendNow(SMapTileLayersJson.SetFilter(id, entry.Filter));
    }

    internal void SetTileLayerVisible(string id, bool visible)
    {
        if (!tileLayers.TryGetValue(id, out var entry))
            throw new ArgumentException("sMap: no tile layer " + id, nameof(id));
        entry.Hidden = !visible;
        SendNow(SMapCommands.SetVisible(id, visible));
    }

    internal IReadOnlyList<string> TileLayers() => tileOrder.ToList();

    /// <remarks>
    /// Raster sources and icon sets are kept for a restart; a source added again
    /// under the same id replaces the earlier one.
    /// </remarks>
    internal void AddRasterSource(string id, SMapRasterSourceOptions options)
    {
        // If building the message throws, the earlier source stays in the list.
        var message = SMapTileLayersJson.AddRasterSource(id, options);
        // Earlier sources with the same id are removed from the replay list.
        tileExtras.RemoveAll(c => (string)c["cmd"] == "addRasterSource" && (string)c["id"] == id);
        tileExtras.Add(message);
        SendNow(message);
    }

    internal async Task<IReadOnlyList<string>> AddIconsAsync(string set)
    {
        var message = SMapTileLayersJson.AddIcons(set);
        // Kept once, and before the sources that may name its symbols.
        if (!tileExtras.Any(c => (string)c["cmd"] == "addIcons" && (string)c["set"] == set))
            tileExtras.Insert(0, message);
        // The page makes the pictures; the names come back.
        return SMapTileLayersJson.IconNames(await AskPageAsync((JsonObject)message.DeepClone()));
    }

    /// <summary>The token a tile layer's requests are made with, if it has its own.</summary>
    private Func<Task<string>> LayerTokenSource(string id)
    {
        if (!tileLayers.TryGetValue(id, out var entry)) return null;
        // Unknown layers and layers without a token give null. A fixed non-empty token is wrapped
        // as a completed task.
        return entry.Options.GetToken ?? (entry.Options.Token is { Length: > 0 } t ? (() => Task.FromResult(t)) : null);
    }

    private void ReplayTileLayers()
    {
        // Extras are cloned so the stored ones stay unchanged, and go before the layers that use
        // them.
        foreach (var extra in tileExtras) Send((JsonObject)extra.DeepClone());
        foreach (var id in tileOrder)
            if (tileLayers.TryGetValue(id, out var entry))
            {
                JsonObject command;
                // A layer whose command now fails is reported and skipped; the other layers still
                // replay.
                try { command = TileCommand(id, entry); }
                catch (ArgumentException e) { RaiseError(new(SMapErrorKind.InvalidArgument, e.Message)); continue; }
                Send(command);
                if (entry.Filter is not null) Send(SMapTileLayersJson.SetFilter(id, entry.Filter));
                if (entry.Hidden) Send(SMapCommands.SetVisible(id, false));
            }
    }

    private void ReceivedTileEvent(string type, JsonObject m)
    {
        var f = SMapTileLayersJson.Event(m, out var left);
        if (f is null || !tileLayers.TryGetValue(f.LayerId, out var entry)) return;
        // A hover that left a feature passes null to OnHover.
        if (type == "tileHover") { entry.Options.OnHover?.Invoke(left ? null : f); return; }
        entry.Options.OnClick?.Invoke(f);
        TileFeatureClicked?.Invoke(f);
    }

    /// <summary>An offline region takes the tiles' place while one that holds the layer is in use.</summary>
    private JsonObject TileCommand(string id, TileEntry e)
    {
        // A layer id, or an explicit "layer:" prefix, names a layer an offline region may hold.
        var name = SMapTileSources.IsLayerId(e.Options.Tiles) || e.Options.Tiles.StartsWith("layer:", StringComparison.Ordinal)
            ? e.Options.Tiles.StartsWith("layer:", StringComparison.Ordinal) ? e.Options.Tiles.Substring(6) : e.Options.Tiles
            : null;
        // Example: "layer:roads" names roads, a plain layer id names itself, and any other tiles
        // string names nothing and stays online. A named layer uses offline tiles only when the
        // region in use lists that layer.
        string file = null;
        if (name is not null
            && offlineInUse is { } region
            && Offline.ReadyRegions().FirstOrDefault(r => r.Id == region) is { } info
            && info.Region.Layers.Contains(name))
            file = SMapOfflineServer.LayerTilesUrl(region, name);
        return SMapTileLayersJson.Add(id, e.Options, SMapPage.ImageUrl, IsAppImage, file,
            TileClicksWanted?.Invoke() ?? false, false);
    }
    #endregion
    #region traffic - drawn by the page, its state remembered here
    /// <remarks>
    /// The host keeps what was last asked and reported, and a restart replays it.
    /// </remarks>
    internal event Action<SMapTrafficEventArgs> TrafficChanged;
    internal event Action<SMapTrafficClickEventArgs> TrafficClicked;

    internal void SetTraffic(bool? shown, IEnumerable<string> groups, bool? open)
    {
        // The traffic memory records the request together with whether the page is ready; the
        // message goes only to a ready page.
        var message = traffic.Set(shown, groups, open, pageReady);
        if (pageReady) SendNow(message);
    }

    /// <summary>The traffic state as the page has it.</summary>
    internal async Task<SMapTrafficState> TrafficAsync() =>
        SMapTrafficJson.State(await AskPageAsync(new JsonObject { ["cmd"] = "traffic" }));

    /// <summary>A traffic feature by the id a click reported, asked of the page.</summary>
    internal Task<SMapTrafficFeature> TrafficFeatureAsync(long id)
    {
        var command = SMapTrafficJson.FeatureCommand(id);
        return AskTrafficFeatureAsync(command, id);
    }

    private async Task<SMapTrafficFeature> AskTrafficFeatureAsync(JsonObject command, long id) =>
        SMapTrafficJson.Feature(await AskPageAsync(command), id);

    /// <summary>Again what the page forgot, any choice made while it was away included.</summary>
    private void ReplayTraffic()
    {
        // Nothing is sent when the memory has nothing to replay.
        var message = traffic.Replay();
        if (message is not null) SendNow(message);
    }

    private void ReceivedTraffic(JsonObject m)
    {
        var e = SMapTrafficJson.Change(m);
        // The page's report updates the memory, so the next replay restores it.
        traffic.Reported(e);
        TrafficChanged?.Invoke(e);
    }

    private void ReceivedTrafficClick(JsonObject m)
    {
        if (SMapTrafficJson.Click(m) is { } e) TrafficClicked?.Invoke(e);
    }

    private readonly SMapTrafficMemory traffic = new();
    private SMapTokenProvider trafficTokens;
    #endregion
}
