using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap {
    /// <summary>Represents a feature available on a map</summary>
    /// <param name="Key">The unique ID of this feature</param>
    /// <param name="Properties">Properties of this feature</param>
    /// <param name="Position">Position of this feature</param>
    /// <returns><see cref="SMapFeature"/></returns>
    public sealed record SMapFeature(string Key, JsonObject Properties, SMapLatLng Position);

    /// <summary>Represents a drag event arguments</summary>
    public sealed record SMapDragEvent(SMapLatLng Position, double X, double Y);

    /// <summary>Represents a dragging behaviour when the feature is customizable</summary>
    public sealed record SMapDragOptions {
        /// <summary>Defines a drag disabling policy with a dynamic function</summary>
        /// <returns>SMapDragOptions</returns>
        /// <example>
        /// <code>
        /// map.MarkerStyle.Options = new(){
        ///   Draggable = new((f) => false),
        /// }
        /// </code>
        /// </example>
        public SMapFeatureValue<bool>? Draggable { get; init; }

        /// <summary>Fires when a dragging starts</summary>
        /// <returns>SMapDragOptions</returns>
        public Action<SMapFeature, SMapDragEvent>? OnDragStart { get; init; }

        /// <summary>Fires when a feature is dragging</summary>
        /// <returns>SMapDragOptions</returns>
        public Action<SMapFeature, SMapDragEvent>? OnDrag { get; init; }

        /// <summary>Fires when a dragging ends</summary>
        /// <returns>SMapDragOptions</returns>
        public Action<SMapFeature, SMapDragEvent>? OnDragEnd { get; init; }
    }

    /// <summary>Represents a number of features inside a ring</summary>
    public sealed record SMapClusterRing(string Property) {
        /// <summary>Limit of this ring</summary>
        public int Limit { get; init; } = 500;

        /// <summary>Color of this ring</summary>
        public string? Color { get; init; }
    }
}
