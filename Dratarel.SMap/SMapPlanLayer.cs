/*
 * A public handle whose every member forwards to the SMapPlanBinding given to its internal
 * constructor; it keeps no state beyond that binding.
 */
using System.Collections.Generic;
using Dratarel.SMap.Hosting;

namespace Dratarel.SMap
{
    public sealed class SMapPlanLayer
    {
        private readonly SMapPlanBinding binding;

        internal SMapPlanLayer(SMapPlanBinding binding) { this.binding = binding; }

        public SMapPlanEditor Editor => binding.Editor;
        public SMapPlanLayerOptions Options => binding.Options;
        public IReadOnlyList<string> LayerIds => binding.LayerIds;
        public SMapPlanFeatures Features() => binding.Features();
        public void Remove() => binding.Remove();
    }
}
