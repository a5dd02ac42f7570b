/*
 * The map operations a plan overlay calls: adding point and line layers, replacing their data,
 * removing them, routing drag messages for an id, and reporting errors.
 */
using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>What a plan overlay needs of a map.</summary>
/// <remarks>
/// One string id names a layer across AddPoints or AddLines, SetData, RemoveLayer and the
/// PlanDragOn/PlanDragOff pair.
/// </remarks>
internal interface ISMapPlanSurface
{
    void AddPoints(string id, SMapData data, SMapPointOptions options);
    void AddLines(string id, SMapData data, SMapLineOptions options);
    void SetData(string id, SMapData data);
    void RemoveLayer(string id);
    void PlanDragOn(string id, Action<JsonObject> handler);
    void PlanDragOff(string id);
    /// <summary>
    /// Reports an error to the map instead of throwing it.
    /// </summary>
    void RaiseError(Exception error);
}
