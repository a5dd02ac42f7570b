namespace Dratarel.SMap
{
    using System;
    using System.Collections.Generic;

    // Options for the map tools control: which tools are hidden, where the panel goes, and its labels.
    public sealed class SMapToolsOptions
    {
        /// <summary>
        /// Ordinal comparison: tool ids are matched case-sensitively and byte-for-byte.
        /// </summary>
        public ISet<string> Hidden { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Nullable, so a caller can set null in place of a position.
        /// </summary>
        public SMapToolPosition? Control { get; set; } = SMapToolPosition.Toolbar;
        public SMapToolsLabels Labels { get; set; } = new SMapToolsLabels();
    }

    public sealed class SMapToolsLabels
    {
        public string Button { get; set; } = "Map tools";
        public string ShowAll { get; set; } = "Show all";
        public string HideAll { get; set; } = "Hide all";
    }

    public sealed record SMapToolState(string Id, string Label, bool Visible);

    public sealed class SMapToolsChangedEventArgs : EventArgs
    {
        public IReadOnlyList<string> Hidden { get; }
        public string Changed { get; }

        /// <summary>
        /// Hidden is the full hidden set after the change. Changed is the single tool id that
        /// triggered it.
        /// </summary>
        public SMapToolsChangedEventArgs(IReadOnlyList<string> hidden, string changed)
        {
            Hidden = hidden;
            Changed = changed;
        }
    }
}
