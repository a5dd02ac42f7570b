using System;
using System.Text.Json;

namespace Dratarel.SMap
{
    /// <summary>Raised when a <see cref="SMapMarker" /> is **tapped** — its own event, not the
    /// map's. The args carry the <see cref="Marker" /> that was hit.</summary>
    public sealed class SMapMarkerTapEventArgs : EventArgs
    {
        /// <summary>Builds the args for a hit <see cref="SMapMarker" />.</summary>
        public SMapMarkerTapEventArgs(SMapMarker marker) => Marker = marker;

        /// <summary>The marker that was tapped.</summary>
        public SMapMarker Marker { get; }
    }
}
