/*
 * Holds the traffic settings last made by the application or reported by the page, so a page that
 * returns can be given them again. Config passes the remembered values into the startup config.
 * Set records each application change and returns the command. Reported overwrites shown and
 * groups from page events. Replay builds a catch-up command and then drops the pending open
 * choice.
 */
namespace Dratarel.SMap;

/// <summary>
/// What a traffic control remembers of the settings the application made, so they can be given
/// again to a page that comes back. Not part of the public API. Not thread-safe: one control's
/// calls all come from the UI thread.
/// </summary>
internal sealed class SMapTrafficMemory
{
    /// <summary>
    /// null means nothing has been remembered for that setting.
    /// </summary>
    private bool? shown;
    private IReadOnlyList<string>? groups;
    private bool? open;

    // shown and groups are what the options say until they are set or reported.
    internal System.Text.Json.Nodes.JsonObject? Config(SMapTrafficOptions o) =>
        SMapTrafficJson.Config(o, shown, groups);

    // shown and groups are always remembered; an open choice only while the page is not ready.
    internal System.Text.Json.Nodes.JsonObject Set(bool? newShown, IEnumerable<string>? newGroups,
        bool? newOpen, bool pageReady)
    {
        // Groups are normalized once, so the remembered list and the sent command match.
        var normalized = newGroups is null ? null
            : SMapTrafficGroups.Normalize(newGroups);
        if (newShown is { } s) shown = s;
        if (normalized is not null) groups = normalized;
        // When the page is ready, the open choice goes straight into the returned command and is
        // not stored.
        if (newOpen is { } o && !pageReady) open = o;
        return SMapTrafficJson.Set(newShown, normalized, newOpen);
    }

    internal void Reported(SMapTrafficEventArgs e)
    {
        // The page's reported values replace whatever the application set last.
        shown = e.Shown;
        groups = e.Groups;
    }

    // null when nothing is remembered; the open choice is given once and then forgotten.
    internal System.Text.Json.Nodes.JsonObject? Replay()
    {
        if (shown is null && groups is null && open is null) return null;
        var command = SMapTrafficJson.Set(shown, groups, open);
        // Only the open choice is cleared, so a later Replay still repeats shown and groups.
        open = null;
        return command;
    }
}
