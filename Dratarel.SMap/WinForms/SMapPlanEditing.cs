using System;

namespace Dratarel.SMap.WinForms
{
    /// <summary>
    /// What <see cref="SMapView.PlanEditor"/> set up: the editor, its layer, and the panel and
    /// tool when there is one. The WinForms twin of the WPF class of the same name.
    /// </summary>
    public sealed class SMapPlanEditing : IDisposable
    {
        private readonly SMapView map;
        private readonly string toolId;

        internal SMapPlanEditing(SMapView map, SMapPlanEditor editor, SMapPlanLayer layer, SMapPlanPanel panel, string toolId)
        {
            this.map = map;
            Editor = editor;
            Layer = layer;
            Panel = panel;
            this.toolId = toolId;
        }

        public SMapPlanEditor Editor { get; }
        public SMapPlanLayer Layer { get; }
        public SMapPlanPanel Panel { get; }

        /// <summary>The tool goes first, then the layer, then the panel, and the editor last.</summary>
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
