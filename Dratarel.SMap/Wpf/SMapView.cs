using System.ComponentModel;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dratarel.SMap.Hosting;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Wpf;

/// <summary>
/// Shows a map. Put it in your layout like any element: it has the size you give it,
/// and shrinks like any control.
/// </summary>
/// <remarks>
/// The map is drawn by a web view, and this is its only window into it. You never call a
/// web view yourself; everything goes through this control.
///
/// Everything you can ask for is either a property on this class or a method here.
/// Reading the camera is the one place a method replaces a property, because "where
/// the map is" has to be asked: the page is the only thing that knows, and it answers.
/// Every <c>GetX</c> fetches a whole camera and picks one field out of it.
/// </remarks>
public class SMapView : ContentControl, IDisposable
{
    private readonly Grid layout = new();
    private readonly SMapWebViewHost host = new();
    private bool loading;
    private bool disposed;

    /// <summary>The web view inside, for when the control does not say it.</summary>
    public WebView2 WebView { get; }

    /// <summary>Show a map with default options.</summary>
    public SMapView()
        : this(new SMapOptions())
    {
    }

    /// <summary>Show a map with the given options; see <see cref="Options"/>.</summary>
    public SMapView(SMapOptions options)
    {
        // Options are set and the host's events are hooked before anything else. The host can then
        // raise Ready or Error as soon as it starts, and this control forwards those events.
        host.Options = options ?? throw new ArgumentNullException(nameof(options));
        HookHost();
        WebView = new WebView2();

        // [tools] [ map ] [plan]. The web view is never told about the panels: they are
        // controls in the same window, so a window draws over the web view's own layer.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only the middle column stretches. The side columns are Auto, so they take up no width
        // until a plan panel is placed in them.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(WebView, 1);
        layout.Children.Add(WebView);
        Content = layout;
        Loaded += OnLoaded;
        // The focus lives in the web view while the map has it, so this control never
        // holds it itself.
        Focusable = false;
    }

    /// <summary>
    /// This is async void, so StartMapAsync catches its own failures and reports them through
    /// Error. Nothing else could observe them.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again each time the control is put back into a visual tree. The loading
        // flag makes the web view start only once. The designer never starts a browser, and a
        // disposed control never starts one either.
        if (loading || disposed || DesignerProperties.GetIsInDesignMode(this)) return;
        loading = true;
        // Creating the core is passed in as a function, so StartMapAsync first gets the shared
        // environment for UserDataFolder and then hands it to this web view.
        await StartMapAsync(async environment =>
        {
            await WebView.EnsureCoreWebView2Async(environment);
            return WebView.CoreWebView2;
        });
    }

    private async Task StartMapAsync(Func<CoreWebView2Environment, Task<CoreWebView2>> ensure)
    {
        try
        {
            // This reads UserDataFolder at load time, which is why the folder must be chosen
            // before the control first loads.
            CoreWebView2Environment environment = await SMapWebViewEnvironment.GetAsync(UserDataFolder);
            CoreWebView2 core = await ensure(environment);
            await host.StartAsync(core);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            // A missing runtime gets its own message, because the general catch below would only
            // repeat the exception text.
            host.RaiseError(new SMapException(SMapErrorKind.WebView,
                "the WebView2 Runtime is not installed", null, 0, ex));
        }
        catch (SMapException ex)
        {
            // The host's own failures are reported as they are, not wrapped.
            host.RaiseError(ex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            host.RaiseError(new SMapException(SMapErrorKind.WebView,
                "the web view could not be started: " + ex.Message, null, 0, ex));
        }
    }

    /// <summary>Raised once the map is shown.</summary>
    public event EventHandler? Ready;

    /// <summary>Raised when something goes wrong, however it was asked for.</summary>
    public event EventHandler<SMapErrorEventArgs>? Error;

    /// <summary>
    /// Each host event is raised again with this control as its sender. Handlers read Error? and
    /// the others when the event fires, so handlers added after construction are still called.
    /// </summary>
    private void HookHost()
    {
        host.Ready += () => Ready?.Invoke(this, EventArgs.Empty);
        host.Error += e => Error?.Invoke(this, new SMapErrorEventArgs(e));
        host.ToolsChanged += (_, e) => ToolsChanged?.Invoke(this, e);
        host.Unsupported += what => Unsupported?.Invoke(this, what);
    }

    /// <summary>The options the map was made with.</summary>
    public SMapOptions Options
    {
        get => host.Options;
        set => host.Options = value;
    }

    /// <summary>
    /// Where the browser keeps its files, or <c>null</c> for the default.
    /// Choose it before the map is first shown: the folder is in use once a web view is running.
    /// </summary>
    public string? UserDataFolder { get; set; }

    /// <summary>The style the map currently uses.</summary>
    public SMapStyle MapStyle => host.Style;

    /// <summary>The style the map currently uses, as its id: what <see cref="SetStyle(string)"/> takes back for a custom style.</summary>
    public string MapStyleName => host.StyleName;

    /// <summary>The language the map draws its labels in.</summary>
    public string MapLanguage => host.Language;

    /// <summary>The server the map is reading from, or <c>null</c> until it is chosen.</summary>
    public Uri? Node => host.Node;

    /// <summary>True once the map is drawn and options are applied directly.</summary>
    public bool IsReady => host.IsReady;

    /// <summary>What supplies the map's tokens.</summary>
    public SMapTokenProvider Tokens => host.Tokens;

    /// <summary>What chooses the server the map reads from.</summary>
    public SMapNodeSelector Nodes => host.Nodes;

    /// <summary>Completes once the map is ready.</summary>
    public Task ReadyAsync() => host.ReadyTask;

    /// <summary>Switch the map to another of its styles.</summary>
    public void SetStyle(SMapStyle style) => host.SetStyle(style);

    /// <summary>
    /// Switch to another style: one of <see cref="SMapStyle"/>'s, or a custom style's id.
    /// </summary>
    public void SetStyle(string style) => host.SetStyle(style);

    /// <summary>Draw the labels in another language, or <c>null</c> to draw each in its own.</summary>
    public void SetLanguage(string? language) => host.SetLanguage(language);

    /// <summary>Show the buildings in three dimensions, or turn that off.</summary>
    public void SetBuildings3D(bool on, string? color = null, double? opacity = null)
        => host.SetBuildings3D(on, color, opacity);

    /// <summary>Teach one name for an image given as PNG bytes.</summary>
    public void RegisterImage(string name, byte[] png) => host.RegisterImage(name, png);

    /// <summary>Points, each drawn with the given options.</summary>
    public void AddPoints(string id, IEnumerable<SMapPoint> points, SMapPointOptions? options = null)
        => host.AddPoints(id, SMapData.FromPoints(points), options);

    /// <summary>Points from a data source.</summary>
    public void AddPoints(string id, SMapData data, SMapPointOptions? options = null)
        => host.AddPoints(id, data, options);

    /// <summary>Lines, each drawn with the given options.</summary>
    public void AddLines(string id, IEnumerable<SMapLine> lines, SMapLineOptions? options = null)
        => host.AddLines(id, SMapData.FromLines(lines), options);

    /// <summary>Lines from a data source.</summary>
    public void AddLines(string id, SMapData data, SMapLineOptions? options = null)
        => host.AddLines(id, data, options);

    /// <summary>Polygons, each drawn with the given options.</summary>
    public void AddPolygons(string id, IEnumerable<SMapPolygon> polygons, SMapPolygonOptions? options = null)
        => host.AddPolygons(id, SMapData.FromPolygons(polygons), options);

    /// <summary>Polygons from a data source.</summary>
    public void AddPolygons(string id, SMapData data, SMapPolygonOptions? options = null)
        => host.AddPolygons(id, data, options);

    /// <summary>Replace the data of a layer.</summary>
    public void SetData(string id, SMapData data) => host.SetData(id, data);

    /// <summary>Show or hide a layer.</summary>
    public void SetVisible(string id, bool visible) => host.SetVisible(id, visible);

    /// <summary>Take a layer off the map.</summary>
    public void RemoveLayer(string id) => host.RemoveLayer(id);

    /// <summary>The ids of the layers added to the map.</summary>
    public IReadOnlyList<string> Layers() => host.Layers();

    /// <summary>Move the camera so that a layer fits the view.</summary>
    public void FitLayer(string id, double padding = 40, double maxZoom = 15, bool animated = true)
        => host.FitLayer(id, padding, maxZoom, animated);

    /// <summary>Call a handler when a feature of a layer is tapped.</summary>
    public void OnTap(string id, Action<JsonObject, SMapLatLng> handler) => host.OnTap(id, handler);

    /// <summary>Fly to a place, optionally at a zoom.</summary>
    public void FlyTo(SMapLatLng center, double? zoom = null) => host.FlyTo(center, zoom);

    /// <summary>Add a raw style source.</summary>
    public void AddSource(string id, JsonObject source) => host.AddSource(id, source);

    /// <summary>Remove a raw style source.</summary>
    public void RemoveSource(string id) => host.RemoveSource(id);

    /// <summary>Add a raw style layer.</summary>
    public void AddStyleLayer(JsonObject layer, SMapLayerPosition? position = null)
        => host.AddStyleLayer(layer, position);

    /// <summary>Set one paint property of a style layer.</summary>
    public void SetPaint(string layerId, string name, JsonNode value) => host.SetPaint(layerId, name, value);

    /// <summary>Set one layout property of a style layer.</summary>
    public void SetLayout(string layerId, string name, JsonNode value) => host.SetLayout(layerId, name, value);

    /// <summary>Set the filter of a style layer.</summary>
    public void SetFilter(string layerId, JsonNode filter) => host.SetFilter(layerId, filter);

    /// <summary>Read a style layer back.</summary>
    public Task<JsonObject> GetStyleLayerAsync(string layerId) => host.GetStyleLayerAsync(layerId);

    /// <summary>Override parts of the base map.</summary>
    public void SetBasemap(JsonObject overrides) => host.SetBasemap(overrides);

    /// <summary>The base map overrides in use.</summary>
    public JsonObject Basemap() => host.Basemap();

    /// <summary>Read data in one of the supported formats from text.</summary>
    public Task<JsonObject> ReadFormatAsync(string text, SMapReadOptions? options = null)
        => host.ReadFormatAsync(text, options);

    /// <summary>Read data in one of the supported formats from bytes.</summary>
    public Task<JsonObject> ReadFormatAsync(byte[] bytes, SMapReadOptions? options = null)
        => host.ReadFormatAsync(bytes, options);

    /// <summary>Add data given as text as a layer.</summary>
    public void AddData(string id, string text, SMapDataOptions? options = null)
        => host.AddData(id, text, options);

    /// <summary>Add data given as bytes as a layer.</summary>
    public void AddData(string id, byte[] bytes, SMapDataOptions? options = null)
        => host.AddData(id, bytes, options);

    /// <summary>A layer's data as GeoJSON.</summary>
    public Task<JsonObject> ToGeoJsonAsync(string layerId) => host.ToGeoJsonAsync(layerId);

    /// <summary>A layer's data as KML.</summary>
    public Task<string> ToKmlAsync(string layerId) => host.ToKmlAsync(layerId);

    /// <summary>Convert data given as bytes.</summary>
    public Task<JsonObject> ConvertAsync(byte[] bytes, SMapReadOptions options)
        => host.ConvertAsync(bytes, options ?? throw new ArgumentNullException(nameof(options)));

    /// <summary>Convert data given as text.</summary>
    public Task<JsonObject> ConvertAsync(string text, SMapReadOptions options)
        => host.ConvertAsync(Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text))),
            options ?? throw new ArgumentNullException(nameof(options)));

    /// <summary>A raster tile layer.</summary>
    public void AddRasterLayer(string id, SMapRasterLayerOptions options)
        => host.AddExternal("addRasterLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());

    /// <summary>A WMS layer.</summary>
    public void AddWmsLayer(string id, SMapWmsLayerOptions options)
        => host.AddExternal("addWmsLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());

    /// <summary>A WMTS layer.</summary>
    public void AddWmtsLayer(string id, SMapWmtsLayerOptions options)
        => host.AddExternal("addWmtsLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());

    /// <summary>A vector tile layer.</summary>
    public void AddVectorTiles(string id, SMapVectorTilesOptions options)
        => host.AddExternal("addVectorTiles", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());

    /// <summary>An ArcGIS layer.</summary>
    public void AddArcGisLayer(string id, SMapArcGisLayerOptions options)
        => host.AddExternal("addArcGisLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());

    /// <summary>The added layers, as JSON.</summary>
    public Task<JsonObject> ToJsonAsync() => host.ToJsonAsync();

    /// <summary>Load layers saved by <see cref="ToJsonAsync"/>.</summary>
    public void LoadLayers(JsonObject json) => host.LoadLayers(json);

    /// <summary>The address of a style's raster tiles.</summary>
    public string RasterUrl(string style, string? language = null, bool retina = false)
        => host.RasterUrl(style, language, retina);

    /// <summary>Run a script in the map's page.</summary>
    public Task<string> CallJavaScriptAsync(string script) => host.CallJavaScriptAsync(script);

    /// <summary>Raised when the tools change.</summary>
    public event EventHandler<SMapToolsChangedEventArgs>? ToolsChanged;

    /// <summary>One of the map's built-in tools.</summary>
    public void AddTool(string id, SMapToolKind kind, string? label = null, SMapToolPosition? position = null)
        => host.AddTool(new SMapToolRegistry.Entry(id, label ?? SMapToolRegistry.DefaultLabel(kind),
            position ?? SMapToolRegistry.DefaultPosition(kind), kind, null), null);

    /// <summary>A tool that toggles the given layers.</summary>
    public void AddTool(string id, IReadOnlyList<string> layers, string? label = null)
    {
        // The layer list is copied, so the caller's list can change later without changing the
        // tool.
        ArgumentNullException.ThrowIfNull(layers);
        host.AddTool(new SMapToolRegistry.Entry(id, label ?? id, SMapToolPosition.None, null,
            new List<string>(layers)), null);
    }

    /// <summary>A tool that shows and hides an element of your own.</summary>
    public void AddTool(string id, UIElement view, string? label = null)
    {
        // The host shows or hides the caller's element through this callback. The element must
        // already be somewhere in the layout.
        ArgumentNullException.ThrowIfNull(view);
        host.AddTool(new SMapToolRegistry.Entry(id, label ?? id, SMapToolPosition.None, null, null),
            visible => view.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>Take a tool away.</summary>
    public void RemoveTool(string id) => host.RemoveTool(id);

    /// <summary>Show or hide one tool.</summary>
    public void SetToolVisible(string id, bool visible) => host.SetToolVisible(id, visible);

    /// <summary>Show or hide all tools.</summary>
    public void SetToolsVisible(bool visible) => host.SetToolsVisible(visible);

    /// <summary>The tools and their state.</summary>
    public IReadOnlyList<SMapToolState> Tools() => host.Tools();

    /// <summary>Move the camera so that the bounds fit the view.</summary>
    public void FitBounds(SMapBounds bounds, SMapFitOptions? options = null)
        => host.FitBounds(SMapPageJson.Fit(bounds ?? throw new ArgumentNullException(nameof(bounds))), options);

    /// <summary>Move the camera so that the positions fit the view; nothing happens for none.</summary>
    public void FitBounds(IEnumerable<SMapLatLng> positions, SMapFitOptions? options = null)
    {
        // The positions are read once into a list, so a lazy sequence is not enumerated twice.
        // With no positions there are no bounds, so the camera stays where it is.
        List<SMapLatLng> list = (positions ?? throw new ArgumentNullException(nameof(positions))).ToList();
        if (list.Count > 0)
            host.FitBounds(SMapPageJson.Fit(list), options);
    }

    /// <summary>Move the camera to one position.</summary>
    public void FitBounds(SMapLatLng position, SMapFitOptions? options = null)
        => FitBounds(new[] { position }, options);

    /// <summary>Move the camera so that GeoJSON fits the view.</summary>
    public void FitBounds(JsonNode geoJson, SMapFitOptions? options = null)
        => host.FitBounds(geoJson ?? throw new ArgumentNullException(nameof(geoJson)), options);

    /// <summary>Move the camera so that data fits the view.</summary>
    public void FitBounds(SMapData data, SMapFitOptions? options = null)
        => host.FitBounds(data.ToFeatureCollection(), options);

    /// <summary>Move the camera so that several layers fit the view.</summary>
    public void FitLayer(IReadOnlyList<string> ids, SMapFitOptions? options = null)
        => host.FitLayers(ids ?? throw new ArgumentNullException(nameof(ids)), options);

    /// <summary>Where the map is now.</summary>
    public Task<SMapCamera> GetCameraAsync() => host.GetCameraAsync();

    /// <summary>The centre of the map now.</summary>
    public async Task<SMapLatLng> GetCenterAsync() => (await host.GetCameraAsync()).Center;

    /// <summary>The zoom of the map now.</summary>
    public async Task<double> GetZoomAsync() => (await host.GetCameraAsync()).Zoom;

    /// <summary>The bearing of the map now.</summary>
    public async Task<double> GetBearingAsync() => (await host.GetCameraAsync()).Bearing;

    /// <summary>The pitch of the map now.</summary>
    public async Task<double> GetPitchAsync() => (await host.GetCameraAsync()).Pitch;

    /// <summary>The part of the world the map shows now.</summary>
    public Task<SMapBounds> GetBoundsAsync() => host.GetBoundsAsync();

    /// <summary>Move the camera at once.</summary>
    public void JumpTo(SMapCameraOptions camera)
        => host.JumpTo(camera ?? throw new ArgumentNullException(nameof(camera)));

    /// <summary>Move the camera smoothly, by default over half a second.</summary>
    public void EaseTo(SMapCameraOptions camera, TimeSpan? duration = null)
        => host.EaseTo(camera ?? throw new ArgumentNullException(nameof(camera)),
            duration ?? TimeSpan.FromMilliseconds(500));

    /// <summary>Zoom in one step.</summary>
    public void ZoomIn(TimeSpan? duration = null) => host.Zoom(true, duration ?? TimeSpan.FromMilliseconds(500));

    /// <summary>Zoom out one step.</summary>
    public void ZoomOut(TimeSpan? duration = null) => host.Zoom(false, duration ?? TimeSpan.FromMilliseconds(500));

    /// <summary>Listen to a map event.</summary>
    public void On(SMapEventType type, Action<SMapEvent> listener, bool preventDefault = false)
        => host.On(type, listener, preventDefault);

    /// <summary>Stop listening to a map event.</summary>
    public void Off(SMapEventType type, Action<SMapEvent> listener) => host.Off(type, listener);

    /// <summary>Wait for the next map event of a type.</summary>
    public Task<SMapEvent> OnceAsync(SMapEventType type) => host.OnceAsync(type);

    /// <summary>Why the map cannot be shown, or <c>null</c>.</summary>
    public SMapUnavailableReason? Unavailable => host.Unavailable;

    /// <summary>The pixel a position is drawn at.</summary>
    public Task<SMapPixel?> ProjectAsync(SMapLatLng position) => host.ProjectAsync(position);

    /// <summary>The position drawn at a pixel.</summary>
    public Task<SMapLatLng?> UnprojectAsync(SMapPixel point) => host.UnprojectAsync(point);

    /// <summary>Make the map take its new size.</summary>
    public void ResizeMap() => host.Resize();

    /// <summary>The features drawn at a pixel.</summary>
    public Task<IReadOnlyList<SMapFeatureAt>> FeaturesAtAsync(SMapPixel point, IReadOnlyList<string>? layers = null)
        => host.FeaturesAtAsync(point, layers);

    /// <summary>Set the state of one feature.</summary>
    public void SetFeatureState(string layerId, string key, JsonObject state) => host.SetFeatureState(layerId, key, state);

    /// <summary>The state of one feature.</summary>
    public JsonObject FeatureState(string layerId, string key) => host.FeatureState(layerId, key);

    /// <summary>Remove the state of a feature, or of all features.</summary>
    public void RemoveFeatureState(string layerId, string? key = null, string? name = null)
        => host.RemoveFeatureState(layerId, key, name);

    /// <summary>Open the popup of one feature.</summary>
    public void OpenFeaturePopup(string layerId, string key) => host.OpenFeaturePopup(layerId, key);

    /// <summary>Open the tooltip of one feature.</summary>
    public void OpenTooltip(string layerId, string key) => host.OpenTooltip(layerId, key);

    /// <summary>Close the open tooltip.</summary>
    public void CloseTooltip() => host.CloseTooltip();

    /// <summary>Move one feature, optionally animated.</summary>
    public void MoveFeature(string layerId, string key, SMapLatLng position,
        TimeSpan duration = default, Func<double, double>? easing = null)
        => host.MoveFeature(layerId, key, position, duration, easing);

    /// <summary>Change the properties of one feature.</summary>
    public void UpdateFeature(string layerId, string key, JsonObject properties)
        => host.UpdateFeature(layerId, key, properties);

    /// <summary>Teach one name for an image given as bytes.</summary>
    public Task AddImageAsync(string id, byte[] image, SMapImageOptions? options = null)
        => host.AddImageAsync(id, image, options);

    /// <summary>Teach one name for an image. Register images before the layers that use them.</summary>
    public void RegisterImage(string name, BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The bitmap is encoded as PNG, because the byte overload takes PNG bytes.
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream png = new();
        encoder.Save(png);
        RegisterImage(name, png.ToArray());
    }

    /// <summary>Teach one name for an image from a <see cref="BitmapSource"/>. Register images before the layers that use them.</summary>
    public Task AddImageAsync(string id, BitmapSource image, SMapImageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream png = new();
        encoder.Save(png);

        // A device-independent width is not how many pixels the image has, and a symbol
        // is sized in pixels: at 2x it is twice the length it asks for. Whatever the
        // caller passed is respected.
        double ratio = image.DpiX > 0 ? image.DpiX / 96.0 : 1;
        return AddImageAsync(
            id,
            png.ToArray(),
            options ?? new SMapImageOptions { PixelRatio = ratio });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose can be called more than once; the later calls do nothing. Setting the flag also
        // stops a later Loaded event from starting the map.
        if (disposed) return;
        disposed = true;
        // The host is disposed before the web view it drives.
        host.Dispose();
        WebView.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Where a <see cref="SMapPlanPanel"/> goes: left of the map, or right of it.</summary>
    internal void PlacePlanPanel(SMapPlanPanel panel, SMapToolPosition corner, double width, double height)
    {
        // Only the two right corners put the panel in the right column. Every other position,
        // including None, goes left.
        bool right = corner is SMapToolPosition.TopRight or SMapToolPosition.BottomRight;
        bool bottom = corner is SMapToolPosition.BottomLeft or SMapToolPosition.BottomRight;
        panel.Width = width;
        // Height is a maximum, not a fixed size, so a short plan list does not leave an empty
        // panel.
        panel.MaxHeight = height;
        // The panel gets a 6-pixel gap on every side except the one next to the window edge. On
        // the right it is 0,6,6,6, and on the left 6,6,0,6.
        panel.Margin = new Thickness(right ? 0 : 6, 6, right ? 6 : 0, 6);
        panel.VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        Grid.SetColumn(panel, right ? 2 : 0);
        layout.Children.Add(panel);
    }

    /// <summary>Take a panel back out.</summary>
    internal void RemovePlanPanel(SMapPlanPanel panel) => layout.Children.Remove(panel);

    /// <summary>Link this map to another so they move in step, for comparing two backdrops.</summary>
    /// <param name="offsetZoom">How much more zoomed-in the other is than this one.</param>
    /// <returns>Dispose it to stop the link.</returns>
    public IDisposable SyncWith(SMapView other, double offsetZoom = 0)
    {
        ArgumentNullException.ThrowIfNull(other);
        SyncLink link = new(this, other, offsetZoom);
        link.Start();
        return link;
    }

    /// <summary>A tool that pops the map's own search.</summary>
    public void AddTool(string id, SMapSearchOptions search, string? label = null, SMapToolPosition position = SMapToolPosition.TopLeft)
        => host.AddSearchTool(id, search, label ?? "Search", position);

    /// <summary>Raised when the map reports a problem of its own rather than with what it was asked to pass.</summary>
    public event EventHandler<string>? Unsupported;

    /// <summary>Square and rotated symbols, optionally sized and rounded by the values on each point.</summary>
    public void AddCustomMarkers(string id, SMapData data, SMapMarkerOptions options)
        => host.AddCustomMarkers(id, data, options);

    /// <summary>A density picture over a GeoJSON source of points.</summary>
    public void AddHeatmap(string id, SMapData data, SMapHeatmapOptions? options = null)
        => host.AddHeatmap(id, data, options);

    /// <summary>Model-type markers on points, lines, or polygons.</summary>
    public void AddModels(string id, SMapData data, SMapModelOptions options)
        => host.AddModels(id, data, options);

    /// <summary>A canvas layer that draws its own pictures, called once per tile and zoom.</summary>
    /// <remarks>
    /// <paramref name="draw"/> returns the tile's image, or <c>null</c> for an empty tile.
    /// </remarks>
    public void AddCanvasTiles(
        string id,
        Func<int, int, int, int, byte[]?> draw,
        double tileSize = 256,
        double? minZoom = null,
        double? maxZoom = null,
        double? opacity = null)
        => host.AddCanvasTiles(id, draw,
            tileSize, minZoom, maxZoom, opacity);

    /// <summary>Show or hide the base imagery independently.</summary>
    public void SetBaseImagery(SMapBaseImagery imagery) => host.SetBaseImagery(imagery);

    /// <summary>Change terrain settings independently.</summary>
    public void SetTerrain(SMapTerrain terrain) => host.SetTerrain(terrain);

    /// <summary>Change Google Base imagery settings independently.</summary>
    public void SetGoogleBase(SMapGoogleBase google) => host.SetGoogleBase(google);

    /// <summary>A tool that lists the map's own layers, each with a checkbox.</summary>
    public void AddTool(string id, SMapLayersTool layers,
        string label = "Layers", SMapToolPosition position = SMapToolPosition.TopRight)
        => host.AddLayersTool(id, layers, label, position);

    /// <summary>An interactive draw mode, over the map's own draw toolbar.</summary>
    public SMapDrawTool DrawTool(SMapDrawOptions? options = null)
        => new(host.DrawTool(options));

    /// <summary>Let the user drag a rectangle on the map, and read what the box covers.</summary>
    public Task<SMapSelection> SelectAreaAsync(bool lasso = false,
        IReadOnlyList<string>? layers = null)
        => host.SelectAreaAsync(lasso, layers);

    /// <summary>A plan's layers on this map, without the panel: for a mode of your own.</summary>
    public SMapPlanLayer AttachPlanEditor(SMapPlanEditor editor, SMapPlanLayerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(editor);
        return new SMapPlanLayer(new SMapPlanBinding(host, editor, options ?? new SMapPlanLayerOptions()));
    }

    /// <summary>The panel, and its own overview and draw menu: the whole routes editor.</summary>
    public SMapPlanEditing PlanEditor(SMapPlanEditorOptions options,
        SMapPlanLayerOptions? layer = null, SMapPlanPanelOptions? panel = null, bool withPanel = true)
    {
        ArgumentNullException.ThrowIfNull(options);
        SMapPlanLayerOptions layerOptions = layer ?? new SMapPlanLayerOptions();
        // The seed plan is taken out of the options, and the editor is built from a copy without
        // it. The plan is then set only after the layers and panel exist, so they see it arrive
        // like any later change.
        SMapPlan? seed = options.Plan;
        SMapPlanEditorOptions copy = options.Copy();
        copy.Plan = null;
        // A base URL given on the editor options wins. The map's own base URL is used only when
        // none was given.
        copy.SmapUrl ??= host.Options.BaseUrl;
        SMapPlanEditor editor = new(copy);
        SMapPlanLayer attached = AttachPlanEditor(editor, layerOptions);

        SMapPlanPanel? panelView = null;
        string? toolId = null;
        if (withPanel)
        {
            // The caller's panel options are copied, so filling in the language and colours here
            // never changes the object the caller passed.
            SMapPlanPanelOptions p = panel?.Copy() ?? new SMapPlanPanelOptions();
            p.Language ??= MapLanguage;
            p.Colors ??= layerOptions.Colors;
            panelView = new SMapPlanPanel(editor, p);
            // A panel position of None has no column, so it is placed top left.
            PlacePlanPanel(panelView, p.Position == SMapToolPosition.None ? SMapToolPosition.TopLeft : p.Position, p.Width, p.Height);
            // Without a ToolId, the tool id comes from the layer id. For example, a layer "plan"
            // gives "plan-editor", and two editors on the same layer id collide here.
            string id = p.ToolId ?? layerOptions.Id + "-editor";
            try
            {
                AddTool(id, panelView, panelView.Model.Title);
                // toolId stays null when AddTool throws. The editing object then has no button to
                // remove or restore.
                toolId = id; // only once there is a button to restore
            }
            catch (ArgumentException ex) // the id is taken: the panel stays, without a tool
            {
                // A taken id is reported through Error instead of thrown. The editor and its panel
                // remain in use without a toggle.
                host.RaiseError(new SMapException(SMapErrorKind.InvalidArgument, ex.Message, null, 0, ex));
            }
        }

        SMapPlanEditing editing = new(this, editor, attached, panelView, toolId);
        // The plan is set last, after the SMapPlanEditing object exists. The call is not awaited,
        // so PlanEditor returns before the plan has settled into the layers.
        if (seed is not null)
            SMapPlanPanelLayout.Act(editor.SetPlanAsync(seed)); // settles into the layers
        return editing;
    }

    private sealed class SyncLink : IDisposable
    {
        /// <summary>
        /// a is the map that was asked to sync, and b is the other map. dz is the zoom offset of b
        /// relative to a.
        /// </summary>
        private readonly SMapView a, b;
        private readonly double dz;
        private Guid ta, tb;
        private bool hasB;
        private bool stopped;

        internal SyncLink(SMapView a, SMapView b, double dz)
        {
            this.a = a; this.b = b; this.dz = dz;
        }

        /// <summary>
        /// Only this end's watch is set up at once. The watch on b is added only after both pages
        /// are ready and b has been put at a's camera, so b's starting camera is never copied onto
        /// a. Because the method is async void, nothing awaits it: any exception other than
        /// SMapException escapes to the dispatcher.
        /// </summary>
        internal async void Start()
        {
            // b follows a at a's zoom plus dz. For example, with dz = 1, a at zoom 12 puts b at
            // 13.
            ta = a.host.WatchCamera((lat, lng, z, br, p) =>
                b.host.JumpTo(lat, lng, z + dz, br, p));
            try
            {
                await a.host.WhenPageReady();
                await b.host.WhenPageReady();
                // This runs after two awaits, so Dispose may already have run. The stopped check
                // keeps a disposed link from moving b once more. The first camera is copied by
                // hand because a watch only reports later moves.
                if (await a.host.CameraAsync() is { } c && !stopped)
                    b.host.JumpTo(c.Lat, c.Lng, c.Zoom + dz, c.Bearing, c.Pitch);
            }
            catch (SMapException) { /* one of the maps never came up, so there is nothing to link */ }
            // If Dispose ran while the pages were loading, the watch on b is never added, so there
            // is nothing left for Dispose to miss.
            if (stopped) return;
            // Both ways, so scrolling either one follows.
            tb = b.host.WatchCamera((lat, lng, z, br, p) =>
                a.host.JumpTo(lat, lng, z - dz, br, p));
            // This is set only after tb holds a real token, so Dispose unwatches b only when there
            // is something to unwatch.
            hasB = true;
        }

        public void Dispose()
        {
            // Dispose sets the flag first, so that a Start still waiting on the pages sees it
            // before adding the watch on b.
            stopped = true;
            a.host.UnwatchCamera(ta);
            // ta is always set, because Start assigns it before its first await. tb may still be
            // its default value, so hasB guards it.
            if (hasB) b.host.UnwatchCamera(tb);
        }
    }
    /// <summary>
    /// A single shared client is used for all image downloads instead of a new one per call.
    /// </summary>
    private static readonly HttpClient ImageClient = new();
    /// <summary>Fetch an image from a web address, and teach it under a name.</summary>
    /// <remarks>
    /// Use this when the image already exists as a file: the control downloads it and
    /// teaches it to the map.
    /// </remarks>
    public async Task AddImageAsync(string id, Uri url, SMapImageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(url);
        byte[] png;
        // Only HTTP failures become Http errors, with the address attached. The bytes
        // are passed on as they are, without checking that they are PNG.
        try { png = await ImageClient.GetByteArrayAsync(url); }
        catch (HttpRequestException ex) { throw new SMapException(SMapErrorKind.Http,
            "the image could not be read: " + ex.Message, url.AbsoluteUri, 0, ex); }
        await host.AddImageAsync(id, png, options);
    }
    
    /// <summary>Whether an image is taught under this name.</summary>
    public bool HasImage(string id) => host.HasImage(id);

    /// <summary>Forget a taught image.</summary>
    public void RemoveImage(string id) => host.RemoveImage(id);

    /// <summary>Circles drawn at the points of a data source.</summary>
    public void AddCircles(string id, SMapData data,
        SMapCircleOptions? options = null) => host.AddCircles(id, data, options);

    /// <summary>Circles drawn at the points given.</summary>
    public void AddCircles(string id, IEnumerable<SMapPoint> points,
        SMapCircleOptions? options = null)
        => host.AddCircles(id, SMapData.FromPoints(points), options);

    /// <summary>Export the map.</summary>
    public Task<byte[]> ExportAsync(SMapExportOptions? options = null)
        => host.ExportAsync(options);
}

/// <summary>The reason a map was asked to do something it cannot.</summary>
public sealed class SMapErrorEventArgs : EventArgs
{
    /// <summary>The reason a map was asked to do something it cannot.</summary>
    public SMapException Exception { get; }

    /// <summary>The reason a map was asked to do something it cannot.</summary>
    public SMapErrorEventArgs(SMapException exception) => Exception = exception;
}
