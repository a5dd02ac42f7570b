using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>
/// One string id names a layer across AddPoints or AddLines, SetData, RemoveLayer and the
/// PlanDragOn/PlanDragOff pair.
/// </summary>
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
