/*
 * Declares what a plan surface must support: point and line layers kept by id, data replacement,
 * layer removal, per-layer drag handlers, and error reporting.
 */
using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting
{
    internal interface ISMapPlanSurface
    {
        void AddPoints(string id, SMapData data, SMapPointOptions options);
        void AddLines(string id, SMapData data, SMapLineOptions options);
        void SetData(string id, SMapData data);
        void RemoveLayer(string id);
        void PlanDragOn(string id, Action<JsonObject> handler);
        void PlanDragOff(string id);
        void RaiseError(Exception error);
    }
}
