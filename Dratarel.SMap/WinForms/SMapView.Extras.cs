using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dratarel.SMap.Hosting;

using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace Dratarel.SMap.WinForms
{
    public partial class SMapView
    {
        /// <summary>
        /// Move the map to cover one or more places.
        /// </summary>
        public void FitBounds(SMapBounds bounds, SMapFitOptions options = null)
            => host.FitBounds(SMapPageJson.Fit(bounds ?? throw new ArgumentNullException(nameof(bounds))), options);

        /// <summary>
        /// Move the map to cover one or more places.
        /// </summary>
        public void FitBounds(IEnumerable<SMapLatLng> positions, SMapFitOptions options = null)
        {
            // Copied once so a lazy sequence is enumerated only once; an empty list sends nothing,
            // as there are no bounds to fit.
            var list = new List<SMapLatLng>(positions ?? throw new ArgumentNullException(nameof(positions)));
            if (list.Count > 0)
                host.FitBounds(SMapPageJson.Fit(list), options);
        }

        /// <summary>
        /// Fit a single <paramref name="position"/>.
        /// </summary>
        public void FitBounds(SMapLatLng position, SMapFitOptions options = null)
            => FitBounds(new[] { position }, options);
        public void FitBounds(System.Text.Json.Nodes.JsonNode geoJson, SMapFitOptions options = null)
            => host.FitBounds(geoJson ?? throw new ArgumentNullException(nameof(geoJson)), options);

        /// <summary>
        /// Move the map to cover one or more places.
        /// </summary>
        public void FitBounds(SMapData data, SMapFitOptions options = null)
        {
            // data is not null-checked here, so a null reaches ToFeatureCollection as a
            // NullReferenceException rather than an ArgumentNullException.
            host.FitBounds(data.ToFeatureCollection(), options);
        }
        public void FitLayer(IReadOnlyList<string> ids, SMapFitOptions options = null)
            => host.FitLayers(ids ?? throw new ArgumentNullException(nameof(ids)), options);

        /// <summary>The camera: center, zoom, bearing and pitch in one record.</summary>
        public Task<SMapCamera> GetCameraAsync() => host.GetCameraAsync();

        /// <summary>
        /// Just the center. Each call is a round trip; read
        /// <see cref="GetCameraAsync"/> once when you want several values.
        /// </summary>
        public async Task<SMapLatLng> GetCenterAsync() => (await host.GetCameraAsync()).Center;
        /// <summary>
        /// Each of these reads the whole camera in a separate round trip, so values from two calls
        /// may come from different frames.
        /// </summary>
        public async Task<double> GetZoomAsync() => (await host.GetCameraAsync()).Zoom;
        public async Task<double> GetBearingAsync() => (await host.GetCameraAsync()).Bearing;
        public async Task<double> GetPitchAsync() => (await host.GetCameraAsync()).Pitch;

        /// <summary>Get the visible area.</summary>
        public Task<SMapBounds> GetBoundsAsync() => host.GetBoundsAsync();

        // ----- Camera moves ------------------------------------------------

        /// <summary>
        /// Set every given camera value at once, with no change animation.
        /// </summary>
        public void JumpTo(SMapCameraOptions camera)
            => host.JumpTo(camera ?? throw new ArgumentNullException(nameof(camera)));

        /// <summary>
        /// Change the camera, animating the change; omitted values stay as they are.
        /// </summary>
        public void EaseTo(SMapCameraOptions camera, TimeSpan? duration = null)
            => host.EaseTo(camera ?? throw new ArgumentNullException(nameof(camera)),
                duration ?? TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Zoom in one step.
        /// </summary>
        public void ZoomIn(TimeSpan? duration = null)
            => host.Zoom(true, duration ?? TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Zoom out one step.
        /// </summary>
        public void ZoomOut(TimeSpan? duration = null)
            => host.Zoom(false, duration ?? TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Listen for a map <paramref name="type"/>; many listeners may share one.
        /// </summary>
        public void On(SMapEventType type, Action<SMapEvent> listener, bool preventDefault = false)
            => host.On(type, listener, preventDefault);

        /// <summary>
        /// Stop listening. Not unbinding holds the listener and whatever it captures.
        /// </summary>
        public void Off(SMapEventType type, Action<SMapEvent> listener)
            => host.Off(type, listener);

        /// <summary>
        /// The next occurrence of an event type, then nothing.
        /// </summary>
        public Task<SMapEvent> OnceAsync(SMapEventType type) => host.OnceAsync(type);

        /// <summary>
        /// Why interaction is off; null while it is on.
        /// </summary>
        public SMapUnavailableReason? Unavailable => host.Unavailable;

        /// <summary>
        /// Convert a position to a point in the map's own CSS space; null for a position off the map.
        /// </summary>
        public Task<SMapPixel?> ProjectAsync(SMapLatLng position) => host.ProjectAsync(position);

        /// <summary>
        /// Convert a <see cref="ProjectAsync"/> result back to a position; null off the map.
        /// </summary>
        public Task<SMapLatLng?> UnprojectAsync(SMapPixel point) => host.UnprojectAsync(point);

        /// <summary>
        /// Ask the map to recompute its size.
        /// </summary>
        public void ResizeMap() => host.Resize();

        /// <summary>
        /// Features drawn under that point, topmost first; null layers means every side layer.
        /// </summary>
        public Task<IReadOnlyList<SMapFeatureAt>> FeaturesAtAsync(SMapPixel point, IReadOnlyList<string> layers = null)
            => host.FeaturesAtAsync(point, layers);

        // ----- Feature state and navigation -------------------------------

        public void SetFeatureState(string layerId, string key, JsonObject state)
            => host.SetFeatureState(layerId, key, state);

        /// <summary>
        /// A state committed through <see cref="SetFeatureState"/>.
        /// </summary>
        public JsonObject FeatureState(string layerId, string key) => host.FeatureState(layerId, key);

        public void RemoveFeatureState(string layerId, string key = null, string name = null)
            => host.RemoveFeatureState(layerId, key, name);

        public void OpenFeaturePopup(string layerId, string key) => host.OpenFeaturePopup(layerId, key);

        public void OpenTooltip(string layerId, string key) => host.OpenTooltip(layerId, key);

        public void CloseTooltip() => host.CloseTooltip();

        public void MoveFeature(string layerId, string key, SMapLatLng position,
                               TimeSpan duration = default, Func<double, double> easing = null)
            => host.MoveFeature(layerId, key, position, duration, easing);

        public void UpdateFeature(string layerId, string key, JsonObject properties)
            => host.UpdateFeature(layerId, key, properties);

        // ----- Images -----------------------------------------------------

        public Task AddImageAsync(string id, byte[] image, SMapImageOptions options = null)
            => host.AddImageAsync(id, image, options);

        /// <summary>Download the image, then add it.</summary>
        public async Task AddImageAsync(string id, Uri url, SMapImageOptions options = null)
        {
            ArgumentNullException.ThrowIfNull(url);
            byte[] bytes;
            // One shared HttpClient for all views avoids a socket per download; only
            // HttpRequestException is wrapped, so cancellation and timeouts propagate as they are.
            try { bytes = await ImageClient.GetByteArrayAsync(url); }
            catch (HttpRequestException e)
            {
                throw new SMapException(SMapErrorKind.Http,
                    "the image could not be read: " + e.Message, url.AbsoluteUri, 0, e);
            }
            await host.AddImageAsync(id, bytes, options);
        }

        public bool HasImage(string id) => host.HasImage(id);

        public void RemoveImage(string id) => host.RemoveImage(id);

        // ----- Circles and export -----------------------------------------

        /// <summary>
        /// Add data points with the given options, drawn as circles.
        /// </summary>
        public void AddCircles(string id, SMapData data, SMapCircleOptions options = null)
            => host.AddCircles(id, data, options);

        public void AddCircles(string id, IEnumerable<SMapPoint> points, SMapCircleOptions options = null)
            => host.AddCircles(id, SMapData.FromPoints(points), options);

        public Task<byte[]> ExportAsync(SMapExportOptions options = null) => host.ExportAsync(options);

        /// <summary>
        /// Register a tool that shows a search box and pans the map to a matching
        /// place.
        /// </summary>
        public void AddTool(string id, SMapSearchOptions search, string label = null,
                            SMapToolPosition position = SMapToolPosition.TopLeft)
            => host.AddSearchTool(id, search, label ?? "Search", position);

        /// <summary>
        /// Raised with the category of a call the map cannot honour.
        /// </summary>
        public event EventHandler<string> Unsupported;

        // ----- Markers, raster, heatmaps, 3D models and canvas tiles ------

        /// <summary>
        /// Draw HTML markers <see cref="AddPoints"/>' pins cannot draw. The marker
        /// element is built in the page from the options.
        /// </summary>
        public void AddCustomMarkers(string id, SMapData data, SMapMarkerOptions options)
            => host.AddCustomMarkers(id, data, options);

        public void AddHeatmap(string id, SMapData data, SMapHeatmapOptions options = null)
            => host.AddHeatmap(id, data, options);

        public void AddModels(string id, SMapData data, SMapModelOptions options)
            => host.AddModels(id, data, options);

        /// <summary>
        /// Draw every tile through your callback, which returns the encoded bytes of a tile.
        /// </summary>
        public void AddCanvasTiles(string id, Func<int, int, int, int, byte[]> draw,
                                   double tileSize = 256, double? minZoom = null, double? maxZoom = null,
                                   double? opacity = null)
            => host.AddCanvasTiles(id, draw, tileSize, minZoom, maxZoom, opacity);

        /// <summary>Set the base imagery.</summary>
        public void SetBaseImagery(SMapBaseImagery imagery) => host.SetBaseImagery(imagery);

        public void SetTerrain(SMapTerrain terrain) => host.SetTerrain(terrain);

        public void SetGoogleBase(SMapGoogleBase google) => host.SetGoogleBase(google);

        /// <summary>Register a layers tool over everything added.</summary>
        public void AddTool(string id, SMapLayersTool layers, string label = "Layers",
                            SMapToolPosition position = SMapToolPosition.TopRight)
            => host.AddLayersTool(id, layers, label, position);

        /// <summary>
        /// Keep this map's camera and <paramref name="other"/>'s in step, the other's
        /// zoom offset by <paramref name="offsetZoom"/>. Dispose the result to stop.
        /// </summary>
        public IDisposable SyncWith(SMapView other, double offsetZoom = 0)
        {
            ArgumentNullException.ThrowIfNull(other);
            var link = new SyncLink(this, other, offsetZoom);
            link.Start();
            return link;
        }

        private sealed class SyncLink : IDisposable
        {
            private readonly SMapView first, second;
            private readonly double dz;
            private Guid firstWatch, secondWatch;
            private bool watchingSecond, stopped;

            internal SyncLink(SMapView first, SMapView second, double dz) { this.first = first; this.second = second; this.dz = dz; }

            internal async void Start()
            {
                // The first watch is set at once so moves on the first map are mirrored even
                // before both pages are ready.
                firstWatch = first.host.WatchCamera((lat, lng, z, br, p) => second.host.JumpTo(lat, lng, z + dz, br, p));
                try
                {
                    // Both pages must be ready before the initial camera copy, or the jump would
                    // be sent to a page that cannot apply it.
                    await first.host.WhenPageReady();
                    await second.host.WhenPageReady();
                    var cam = await first.host.CameraAsync();
                    // The initial copy makes the second map match the first at link time; it is
                    // skipped if Dispose ran while waiting.
                    if (cam is { } c && !stopped) second.host.JumpTo(c.Lat, c.Lng, c.Zoom + dz, c.Bearing, c.Pitch);
                }
                catch (SMapException) { /* a page that never boots never syncs */ }
                // If disposed during the wait, the reverse watch is never added, so Dispose leaves
                // no handler behind.
                if (stopped) return;
                // The reverse direction subtracts dz, so a jump from either side maps back to the
                // same pair of zooms, eg dz 2: first at 10 puts second at 12, and second at 12
                // gives first 10.
                secondWatch = second.host.WatchCamera((lat, lng, z, br, p) => first.host.JumpTo(lat, lng, z - dz, br, p));
                // Set only after secondWatch is assigned, so Dispose never unwatches a default Guid on the
                // second map.
                watchingSecond = true;
            }

            public void Dispose()
            {
                stopped = true;
                first.host.UnwatchCamera(firstWatch);
                if (watchingSecond) second.host.UnwatchCamera(secondWatch);
            }
        }

        private static readonly HttpClient ImageClient = new HttpClient();

        // ----- Draw, select and the plan editor ---------------------------

        /// <summary>
        /// Draw shapes the user can edit and read back.
        /// </summary>
        public SMapDrawTool DrawTool(SMapDrawOptions options = null)
            => new SMapDrawTool(host.DrawTool(options));

        /// <summary>Mark the points, lines and shapes inside a rectangle, or a lasso.</summary>
        public Task<SMapSelection> SelectAreaAsync(bool lasso = false, IReadOnlyList<string> layers = null)
            => host.SelectAreaAsync(lasso, layers);

        /// <summary>Bind the engine to a layer without a panel or a tool; dispose it to unbind.</summary>
        public SMapPlanLayer AttachPlanEditor(SMapPlanEditor editor, SMapPlanLayerOptions options = null)
        {
            ArgumentNullException.ThrowIfNull(editor);
            return new SMapPlanLayer(new SMapPlanBinding(host, editor, options ?? new SMapPlanLayerOptions()));
        }

        /// <summary>
        /// Draw plan diagrams on the map, optionally with an editing panel and its tool.
        /// </summary>
        public SMapPlanEditing PlanEditor(SMapPlanEditorOptions options, SMapPlanLayerOptions layer = null,
            SMapPlanPanelOptions panel = null, bool withPanel = true)
        {
            ArgumentNullException.ThrowIfNull(options);
            var layerOptions = layer ?? new SMapPlanLayerOptions();
            var seed = options.Plan;
            // The editor gets a copy with Plan cleared, so the plan is loaded once below through
            // SetPlanAsync rather than at construction, and the caller's options stay untouched.
            var copy = options.Copy();
            copy.Plan = null;
            // A missing server URL falls back to the map's own BaseUrl.
            if (copy.SmapUrl is null)
                copy.SmapUrl = host.Options.BaseUrl;

            var editor = new SMapPlanEditor(copy);
            var attached = AttachPlanEditor(editor, layerOptions);
            SMapPlanPanel panelView = null;
            string toolId = null;
            if (withPanel)
            {
                // The panel options are copied before defaults are filled in, so the caller's
                // object is not changed.
                var panelOptions = panel?.Copy() ?? new SMapPlanPanelOptions();
                if (panelOptions.Language == null) panelOptions.Language = MapLanguage;
                if (panelOptions.Colors == null) panelOptions.Colors = layerOptions.Colors;
                panelView = new SMapPlanPanel(editor, panelOptions);
                // None is not a corner the layout handles, so a panel asking for it is
                // placed top left instead.
                PlacePlanPanel(panelView, panelOptions.Position == SMapToolPosition.None ? SMapToolPosition.TopLeft : panelOptions.Position,
                    panelOptions.Width, panelOptions.Height);
                var id = panelOptions.ToolId ?? layerOptions.Id + "-editor";
                // A failed tool registration is reported through Error while the panel stays
                // placed; toolId stays null so the returned handle owns no tool.
                try { AddTool(id, panelView, panelView.Model.Title); toolId = id; }
                catch (ArgumentException e) { host.RaiseError(new SMapException(SMapErrorKind.InvalidArgument, e.Message, null, 0, e)); }
            }
            var editing = new SMapPlanEditing(this, editor, attached, panelView, toolId);
            // The plan is loaded after the layer and panel exist so both see the first plan.
            if (seed is not null)
                SMapPlanPanelLayout.Act(editor.SetPlanAsync(seed));
            return editing;
        }
    }
}
