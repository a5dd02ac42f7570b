/*
 * Holds the editor, plan layer, optional panel and optional tool id of one plan-editing session,
 * and tears them all down together through Destroy or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Dratarel.SMap.Hosting;

namespace Dratarel.SMap.Wpf
{
    public sealed class SMapPlanEditing : IDisposable
    {
        private readonly SMapView map;
        /// <summary>
        /// Null when the session has no tool, in which case Destroy removes none.
        /// </summary>
        private readonly string? toolId;

        internal SMapPlanEditing(SMapView map, SMapPlanEditor editor, SMapPlanLayer layer, SMapPlanPanel? panel, string? toolId)
        {
            this.map = map;
            Editor = editor;
            Layer = layer;
            Panel = panel;
            this.toolId = toolId;
        }

        public SMapPlanEditor Editor { get; }
        public SMapPlanLayer Layer { get; }
        public SMapPlanPanel? Panel { get; }
        /// <summary>
        /// Removes the tool first, then the layer, then detaches the panel before taking it off the
        /// map, and destroys the editor last.
        /// </summary>
        public void Destroy()
        {
            if (toolId != null) map.RemoveTool(toolId);
            Layer.Remove();
            if (Panel != null)
            {
                Panel.Detach();
                map.RemovePlanPanel(Panel);
            }
            Editor.Destroy();
        }
        public void Dispose() => Destroy();
    }
}
