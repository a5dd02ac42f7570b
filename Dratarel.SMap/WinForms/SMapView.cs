using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dratarel.SMap.Hosting;

namespace Dratarel.SMap.WinForms
{
    /// <summary>
    /// A map control, like MapLibre's <c>MaplibreMap</c>: a <see
    /// cref="UserControl"/> wrapping a <see cref="WebView2"/> running the MapLibre
    /// page. It postMessages commands over and relays the page's event strings back
    /// as CLR events. The underlying web view is reachable through <see
    /// cref="WebView"/>, so it can be targeted directly.
    /// </summary>
    [ToolboxItem(true)]
    public partial class SMapView : UserControl
    {
        /// <summary>
        /// Set before the first await so a second OnLoad (the control re-parented before the
        /// runtime finished) does not start the page twice; it is never cleared, so the map starts
        /// at most once per instance.
        /// </summary>
        private bool loading;

        /// <summary>The web view the map page runs in.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public WebView2 WebView { get; }

        /// <summary>
        /// Requested sizes are kept in logical units so each resize can re-clamp from the original
        /// request rather than from a size already shrunk to a smaller window.
        /// </summary>
        private readonly List<(SMapPlanPanel Panel, SMapToolPosition Corner, double W, double H)> planPanels = new();

        /// <summary>
        /// Created at field initialisation, before the constructor body, so HookHost can attach to
        /// it and Options can be read or set before the page boots.
        /// </summary>
        private readonly SMapWebViewHost host = new SMapWebViewHost();

        public SMapView() : this(new SMapOptions()) { }

        public SMapView(SMapOptions options)
        {
            // Options are required up front because the host reads them when the page boots; null
            // is rejected here rather than failing later during startup.
            host.Options = options ?? throw new ArgumentNullException(nameof(options));
            // Events are relayed before the web view exists, so an error raised while starting is
            // still seen by the consumer.
            HookHost();
            WebView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(WebView);
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The designer never starts a web view; the guard also ignores repeated loads once
            // start-up has begun.
            if (loading || DesignMode) return;
            loading = true;
            // The ensure callback lets StartMapAsync own environment creation and error handling
            // while this control supplies its own WebView2 to bind.
            await StartMapAsync(async environment =>
            {
                await WebView.EnsureCoreWebView2Async(environment);
                return WebView.CoreWebView2;
            });
        }

        /// <summary>Register an image under a key, encoded as PNG.</summary>
        public void RegisterImage(string name, Image image)
        {
            // Null is rejected before a stream is opened. The name is passed through unchecked to
            // the byte overload.
            ArgumentNullException.ThrowIfNull(image);
            using var buffer = new MemoryStream();
            image.Save(buffer, ImageFormat.Png);
            RegisterImage(name, buffer.ToArray());
        }

        /// <summary>
        /// Add a <see cref="System.Drawing.Image"/> under an id, at the pixel ratio the
        /// image was scaled at. <paramref name="options"/> is used as given; the ratio is
        /// only filled in when no options are given.
        /// </summary>
        public Task AddImageAsync(string id, Image image, SMapImageOptions options = null)
        {
            ArgumentNullException.ThrowIfNull(image);
            using var buffer = new MemoryStream();
            image.Save(buffer, ImageFormat.Png);
            // A bitmap carries its scale in HorizontalResolution (96 is natural size).
            double pixelRatio = image.HorizontalResolution > 0 ? image.HorizontalResolution / 96.0 : 1;
            // Given options win outright, so a caller passing options without PixelRatio loses the
            // resolution-derived ratio; eg a 192 dpi bitmap with no options gets ratio 2.
            return AddImageAsync(id, buffer.ToArray(), options ?? new SMapImageOptions { PixelRatio = pixelRatio });
        }

        /// <summary>Place a plan panel in a corner of the map, at its requested size.</summary>
        internal void PlacePlanPanel(SMapPlanPanel panel, SMapToolPosition corner, double width, double height)
        {
            // Registered before Controls.Add so the layout below already includes this panel.
            planPanels.Add((panel, corner, width, height));
            Controls.Add(panel);
            // Brought in front of the WebView, which fills the control and was added first.
            panel.BringToFront();
            LayOutPlanPanels();
        }

        internal void RemovePlanPanel(SMapPlanPanel panel)
        {
            // Matched by reference so two entries for one panel are all removed; the panel is
            // disposed here, so callers must not reuse it.
            planPanels.RemoveAll(p => ReferenceEquals(p.Panel, panel));
            Controls.Remove(panel);
            panel.Dispose();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayOutPlanPanels();
        }

        /// <summary>
        /// Place each panel in its corner: clamp each side to the control minus a 10px
        /// inset, and never below one pixel.
        /// </summary>
        private void LayOutPlanPanels()
        {
            // Scaled to the control's DPI, so the inset is 10 logical pixels on any display; the
            // requested sizes are scaled the same way below.
            int inset = LogicalToDeviceUnits(10);
            foreach (var (panel, corner, reqW, reqH) in planPanels)
            {
                bool east = corner == SMapToolPosition.TopRight || corner == SMapToolPosition.BottomRight;
                bool south = corner == SMapToolPosition.BottomLeft || corner == SMapToolPosition.BottomRight;
                int w = LogicalToDeviceUnits((int)Math.Round(reqW));
                int h = LogicalToDeviceUnits((int)Math.Round(reqH));
                // A zero-size client area (eg minimised) skips clamping so the requested size is
                // kept rather than collapsing to one pixel.
                if (ClientSize.Width > 0)
                    w = Math.Max(1, Math.Min(w, ClientSize.Width - 2 * inset));
                if (ClientSize.Height > 0)
                    h = Math.Max(1, Math.Min(h, ClientSize.Height - 2 * inset));
                // None and any other non-east corner fall to the left edge, and non-south
                // corners to the top.
                int x = east ? ClientSize.Width - w - inset : inset;
                int y = south ? ClientSize.Height - h - inset : inset;
                panel.Bounds = new Rectangle(x, y, w, h);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The host owns the page and its callbacks; it is only released on a managed dispose,
            // before the base disposes the child WebView.
            if (disposing) host.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Raised once the page has booted and every call is understood.</summary>
        public event EventHandler Ready;

        /// <summary>Raised when a command could not be applied.</summary>
        public event EventHandler<SMapErrorEventArgs> Error;

        private void HookHost()
        {
            // Host events carry no sender, so each is re-raised with this control as sender;
            // handlers attached later are still reached since the fields are read at raise time.
            host.Ready += () => Ready?.Invoke(this, EventArgs.Empty);
            host.Error += e => Error?.Invoke(this, new SMapErrorEventArgs(e));
            host.ToolsChanged += (_, e) => ToolsChanged?.Invoke(this, e);
            host.Unsupported += what => Unsupported?.Invoke(this, what);
        }

        /// <summary>Connection configuration (BaseUrl, Token). Read before the page boots.</summary>
        public SMapOptions Options { get => host.Options; set => host.Options = value; }

        /// <summary>
        /// Folder the WebView2 runtime stores data in. Defaults next to the
        /// assembly, i.e. the app folder, which a GUI app cannot write to
        /// when installed under Program Files; set this to a writable folder
        /// (eg <c>Environment.SpecialFolder.LocalApplicationData</c>) in
        /// that case. Read before the runtime is created.
        /// </summary>
        public string UserDataFolder { get; set; }

        /// <summary>The style the map is built on.</summary>
        public SMapStyle MapStyle => host.Style;

        /// <summary>The name of the style the map is built on.</summary>
        public string MapStyleName => host.StyleName;

        /// <summary>The language the map's place names are rendered in.</summary>
        public string MapLanguage => host.Language;

        public Uri Node => host.Node;

        /// <summary>True once the page has booted and every call is understood.</summary>
        public bool IsReady => host.IsReady;

        public SMapTokenProvider Tokens => host.Tokens;

        public SMapNodeSelector Nodes => host.Nodes;

        /// <summary>Complete once <see cref="IsReady"/> is true. A waiter; many may share one.</summary>
        public Task ReadyAsync() => host.ReadyTask;

        /// <summary>
        /// Switch to a map style the server offers; side data already added is
        /// re-applied once the new style has loaded.
        /// </summary>
        public void SetStyle(SMapStyle style) => host.SetStyle(style);

        /// <summary>
        /// Switch to the style with this name. Prefer the <see cref="SMapStyle"/>
        /// overload when a built-in suffices.
        /// </summary>
        public void SetStyle(string style) => host.SetStyle(style);

        /// <summary>
        /// Render the map's place names in another language, eg "tr" for Turkish.
        /// </summary>
        public void SetLanguage(string language) => host.SetLanguage(language);

        /// <summary>Render buildings as 3D extrusions.</summary>
        public void SetBuildings3D(bool on, string color = null, double? opacity = null)
            => host.SetBuildings3D(on, color, opacity);

        /// <summary>Register a PNG under a key; layers then use it via Icon.</summary>
        public void RegisterImage(string name, byte[] png) => host.RegisterImage(name, png);

        /// <summary>Draw points with the given options; read the result with <see cref="Layers"/>.</summary>
        public void AddPoints(string id, IEnumerable<SMapPoint> points, SMapPointOptions options = null)
            => host.AddPoints(id, SMapData.FromPoints(points), options);

        /// <summary>Draw points carrying their own properties, which the options index into.</summary>
        public void AddPoints(string id, SMapData data, SMapPointOptions options = null)
            => host.AddPoints(id, data, options);

        public void AddLines(string id, IEnumerable<SMapLine> lines, SMapLineOptions options = null)
            => host.AddLines(id, SMapData.FromLines(lines), options);

        public void AddLines(string id, SMapData data, SMapLineOptions options = null)
            => host.AddLines(id, data, options);

        public void AddPolygons(string id, IEnumerable<SMapPolygon> polygons, SMapPolygonOptions options = null)
            => host.AddPolygons(id, SMapData.FromPolygons(polygons), options);

        public void AddPolygons(string id, SMapData data, SMapPolygonOptions options = null)
            => host.AddPolygons(id, data, options);

        /// <summary>Replace a layer's features; its styling is unchanged.</summary>
        public void SetData(string id, SMapData data) => host.SetData(id, data);

        public void SetVisible(string id, bool visible) => host.SetVisible(id, visible);

        /// <summary>Remove a layer and its source.</summary>
        public void RemoveLayer(string id) => host.RemoveLayer(id);

        /// <summary>Ids of the side layers added so far, in the order added.</summary>
        public IReadOnlyList<string> Layers() => host.Layers();

        /// <summary>Fit one of <see cref="Layers"/> in view.</summary>
        public void FitLayer(string id, double padding = 40, double maxZoom = 15, bool animated = true)
            => host.FitLayer(id, padding, maxZoom, animated);

        /// <summary>Handle taps on a side layer's features.</summary>
        public void OnTap(string id, Action<System.Text.Json.Nodes.JsonObject, SMapLatLng> handler)
            => host.OnTap(id, handler);

        /// <summary>Move the camera to a point, keeping the current zoom unless one is given.</summary>
        public void FlyTo(SMapLatLng center, double? zoom = null) => host.FlyTo(center, zoom);

        public void AddSource(string id, System.Text.Json.Nodes.JsonObject source) => host.AddSource(id, source);

        public void RemoveSource(string id) => host.RemoveSource(id);

        public void AddStyleLayer(System.Text.Json.Nodes.JsonObject layer, SMapLayerPosition position = null)
            => host.AddStyleLayer(layer, position);

        public void SetPaint(string layerId, string name, System.Text.Json.Nodes.JsonNode value)
            => host.SetPaint(layerId, name, value);

        public void SetLayout(string layerId, string name, System.Text.Json.Nodes.JsonNode value)
            => host.SetLayout(layerId, name, value);

        public void SetFilter(string layerId, System.Text.Json.Nodes.JsonNode filter) => host.SetFilter(layerId, filter);

        public Task<System.Text.Json.Nodes.JsonObject> GetStyleLayerAsync(string layerId) => host.GetStyleLayerAsync(layerId);

        /// <summary>
        /// Merge paints, layouts and visibility onto the map's own basemap.
        /// </summary>
        public void SetBasemap(System.Text.Json.Nodes.JsonObject overrides) => host.SetBasemap(overrides);

        public System.Text.Json.Nodes.JsonObject Basemap() => host.Basemap();

        public Task<System.Text.Json.Nodes.JsonObject> ReadFormatAsync(string text, SMapReadOptions options = null)
            => host.ReadFormatAsync(text, options);

        public Task<System.Text.Json.Nodes.JsonObject> ReadFormatAsync(byte[] bytes, SMapReadOptions options = null)
            => host.ReadFormatAsync(bytes, options);

        public void AddData(string id, string text, SMapDataOptions options = null) => host.AddData(id, text, options);

        public void AddData(string id, byte[] bytes, SMapDataOptions options = null) => host.AddData(id, bytes, options);

        public Task<System.Text.Json.Nodes.JsonObject> ToGeoJsonAsync(string layerId) => host.ToGeoJsonAsync(layerId);

        public Task<string> ToKmlAsync(string layerId) => host.ToKmlAsync(layerId);

        /// <summary>
        /// Turn GPX/KML/CSV bytes into GeoJSON.
        /// </summary>
        public Task<System.Text.Json.Nodes.JsonObject> ConvertAsync(byte[] bytes, SMapReadOptions options)
            => host.ConvertAsync(bytes, options ?? throw new ArgumentNullException(nameof(options)));

        public Task<System.Text.Json.Nodes.JsonObject> ConvertAsync(string text, SMapReadOptions options)
            => host.ConvertAsync(System.Text.Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text))),
                options ?? throw new ArgumentNullException(nameof(options)));

        /// <summary>
        /// A raster tile layer above the basemap.
        /// </summary>
        public void AddRasterLayer(string id, SMapRasterLayerOptions options)
        {
            host.AddExternal("addRasterLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());
        }
        public void AddWmsLayer(string id, SMapWmsLayerOptions options)
        {
            host.AddExternal("addWmsLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());
        }
        public void AddWmtsLayer(string id, SMapWmtsLayerOptions options)
        {
            host.AddExternal("addWmtsLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());
        }
        public void AddVectorTiles(string id, SMapVectorTilesOptions options)
        {
            host.AddExternal("addVectorTiles", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());
        }
        public void AddArcGisLayer(string id, SMapArcGisLayerOptions options)
        {
            host.AddExternal("addArcGisLayer", id, (options ?? throw new ArgumentNullException(nameof(options))).ToJson());
        }

        /// <summary>
        /// The page's layer state as interchange JSON, which feeds <see cref="LoadLayers"/>.
        /// </summary>
        public Task<System.Text.Json.Nodes.JsonObject> ToJsonAsync() => host.ToJsonAsync();

        /// <summary>
        /// Replay interchange JSON produced by <see cref="ToJsonAsync"/>.
        /// </summary>
        public void LoadLayers(System.Text.Json.Nodes.JsonObject json) => host.LoadLayers(json);

        /// <summary>Build a raster tile URL.</summary>
        public string RasterUrl(string style, string language = null, bool retina = false)
            => host.RasterUrl(style, language, retina);

        /// <summary>
        /// Run a statement in the page and return its result as JSON text.
        /// </summary>
        public Task<string> CallJavaScriptAsync(string script) => host.CallJavaScriptAsync(script);

        // ----- Tools ------------------------------------------------------

        /// <summary>
        /// Raised when the tools in the current tool set change, so the consumer can
        /// rebind a toggle's state.
        /// </summary>
        public event EventHandler<SMapToolsChangedEventArgs> ToolsChanged;

        /// <summary>
        /// Register a tool. Re-adding an id replaces the tool.
        /// </summary>
        public void AddTool(string id, SMapToolKind kind, string label = null,
                            SMapToolPosition? position = null)
            => host.AddTool(new SMapToolRegistry.Entry(
                id, label ?? SMapToolRegistry.DefaultLabel(kind),
                position ?? SMapToolRegistry.DefaultPosition(kind), kind, null), null);

        /// <summary>
        /// Register a layers tool, with each listed layer's visibility bound to the
        /// toggle.
        /// </summary>
        public void AddTool(string id, IReadOnlyList<string> layers, string label = null)
        {
            ArgumentNullException.ThrowIfNull(layers);
            host.AddTool(new SMapToolRegistry.Entry(id, label ?? id, SMapToolPosition.None,
                                                    null, new List<string>(layers)), null);
        }

        /// <summary>
        /// Register a tool whose toggle shows or hides a WinForms <see cref="Control"/>.
        /// The control is neither docked nor added here.
        /// </summary>
        public void AddTool(string id, System.Windows.Forms.Control view, string label = null)
        {
            ArgumentNullException.ThrowIfNull(view);
            host.AddTool(
                new SMapToolRegistry.Entry(id, label ?? id, SMapToolPosition.None, null, null),
                visible => view.Visible = visible);
        }

        /// <summary>Remove a registered tool.</summary>
        public void RemoveTool(string id) => host.RemoveTool(id);

        /// <summary>Show or hide a tool.</summary>
        public void SetToolVisible(string id, bool visible) => host.SetToolVisible(id, visible);

        /// <summary>Show or hide them all at once, their registrations and states untouched.</summary>
        public void SetToolsVisible(bool visible) => host.SetToolsVisible(visible);

        /// <summary>Every registered tool.</summary>
        public IReadOnlyList<SMapToolState> Tools() => host.Tools();

        private async Task StartMapAsync(Func<CoreWebView2Environment, Task<CoreWebView2>> ensure)
        {
            try
            {
                // UserDataFolder is read here, so setting it after OnLoad has no effect on this
                // control.
                var environment = await SMapWebViewEnvironment.GetAsync(UserDataFolder);
                var core = await ensure(environment);
                await host.StartAsync(core);
            }
            catch (WebView2RuntimeNotFoundException e)
            {
                // A missing runtime is reported through Error rather than thrown, because OnLoad
                // is async void and an escaping exception would end the process.
                host.RaiseError(new SMapException(SMapErrorKind.WebView,
                    "the WebView2 Runtime is not installed", null, 0, e));
            }
            catch (SMapException e)
            {
                // The host's own failures are reported as they are, not wrapped.
                host.RaiseError(e);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                host.RaiseError(new SMapException(SMapErrorKind.WebView,
                    "the web view could not be started: " + e.Message, null, 0, e));
            }
        }
    }

    public sealed class SMapErrorEventArgs : EventArgs
    {
        public SMapException Exception { get; }

        public SMapErrorEventArgs(SMapException exception) => Exception = exception;
    }
}
