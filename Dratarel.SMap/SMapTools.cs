/*
 * Keeps a registry of map tools in registration order, together with a set of hidden ids, and
 * turns tools and options into the JSON a page reads. Add validates an entry and replaces any tool
 * with the same id. SetVisible, SetAllVisible and ReplaceHidden change the hidden set, and only
 * when something actually moved they raise Changed through Notify with the registered hidden ids
 * at that moment. The hidden set may also name ids that no tool has yet, and those stay there
 * until a tool with that id is added. PageOption and AddCommand are static builders for the tools
 * page option and the addTool command.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

/// <summary>
/// Where on the map a tool is drawn.
/// </summary>
public enum SMapToolPosition
{
    /// <summary>No place at all.</summary>
    None,

    /// <summary>The top-left corner of the map.</summary>
    TopLeft,

    /// <summary>The top-right corner of the map.</summary>
    TopRight,

    /// <summary>The bottom-left corner of the map.</summary>
    BottomLeft,

    /// <summary>The bottom-right corner of the map.</summary>
    BottomRight,

    /// <summary>
    /// The toolbar across the top of the map — only the tools control sits there, so
    /// <see cref="SMapToolRegistry.Add"/> will not take it.
    /// </summary>
    Toolbar,
}

/// <summary>
/// What one of the map's built-in tools draws.
/// </summary>
public enum SMapToolKind
{
    /// <summary>The north arrow.</summary>
    Compass,

    /// <summary>The zoom buttons.</summary>
    Zoom,

    /// <summary>The scale bar.</summary>
    Scale,

    /// <summary>The button that centres the map on the user's place.</summary>
    Locate,
}

/// <summary>
/// The wording of the toolbar the map draws.
/// </summary>
public sealed class SMapToolsLabels
{
    /// <summary>What the toolbar's own toggle is called.</summary>
    public string Button { get; set; } = "Map tools";

    /// <summary>What the toggle offers to show everything.</summary>
    public string ShowAll { get; set; } = "Show all";

    /// <summary>What the toggle offers to hide everything.</summary>
    public string HideAll { get; set; } = "Hide all";
}

/// <summary>
/// The map's tools options: which start hidden, where the tools control sits, and the
/// toolbar's labels.
/// </summary>
public sealed class SMapToolsOptions
{
    /// <summary>The tools to start with hidden.</summary>
    public ISet<string> Hidden { get; set; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Where the tools control sits, or <c>null</c> to have none.</summary>
    public SMapToolPosition? Control { get; set; } = SMapToolPosition.Toolbar;

    /// <summary>The toolbar's labels.</summary>
    public SMapToolsLabels Labels { get; set; } = new();
}

/// <summary>
/// A tool and whether it is drawn — its id, its label, and whether it is showing. What
/// <see cref="SMapToolRegistry.States"/> reports.
/// </summary>
public sealed record SMapToolState(
    string Id,
    string Label,
    bool Visible);

/// <summary>
/// What the set of hidden tools changed to, and what the change was about.
/// </summary>
public sealed class SMapToolsChangedEventArgs : EventArgs
{
    /// <summary>
    /// Every hidden registered tool now, in registration order.
    /// </summary>
    public IReadOnlyList<string> Hidden { get; }

    /// <summary>What the change was about — a tool's id, or <c>null</c> for a change that
    /// covered all of them.</summary>
    public string? Changed { get; }

    /// <summary>The hidden ids and what the change was about.</summary>
    public SMapToolsChangedEventArgs(IReadOnlyList<string> hidden, string? changed)
        => (Hidden, Changed) = (hidden, changed);
}

/// <summary>
/// The map's tools under the handle's control — which are registered and which are hidden.
///
/// <para>The set is <em>what is hidden</em>: every registered tool is shown until something
/// hides it. Each change answers with exactly the ids that changed, and a change that
/// changes nothing is announced to nobody.</para>
/// </summary>
public sealed class SMapToolRegistry
{
    // A tool id is 1 to 64 letters, digits, "-", "_" and ".".
    private static readonly Regex IdPattern = new("^[A-Za-z0-9._-]{1,64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A tool the registry holds.
    /// </summary>
    /// <param name="Id">The tool's id — the key it is added and found under.</param>
    /// <param name="Label">What the map names the tool.</param>
    /// <param name="Position">Where the map draws the tool, or <see cref="SMapToolPosition.None"/> for a data-layer tool.</param>
    /// <param name="Kind">The built-in tool it draws, or <c>null</c> for none.</param>
    /// <param name="Layers">The ordered, non-empty layer ids a data-layer tool is rendered from, or <c>null</c>.</param>
    public sealed record Entry(
        string Id,
        string Label,
        SMapToolPosition Position,
        SMapToolKind? Kind = null,
        IReadOnlyList<string>? Layers = null)
    {
        /// <summary>The page kind the tool is drawn by, or <c>null</c> to use <see cref="Kind"/>.</summary>
        public string? PageKind { get; init; }

        /// <summary>Options passed along with the tool's kind, or <c>null</c> for none.</summary>
        public JsonObject? PageOptions { get; init; }
    }

    /// <summary>
    /// Compared ordinally and kept apart from entries, so removing a tool leaves its hidden state
    /// in place for a later tool with the same id.
    /// </summary>
    private readonly HashSet<string> hidden;
    /// <summary>
    /// List order is registration order.
    /// </summary>
    private readonly List<Entry> entries = new();

    /// <summary>A registry holding what the handle was told to start with hidden.</summary>
    public SMapToolRegistry(IEnumerable<string>? hidden = null)
        => this.hidden = new HashSet<string>(hidden ?? Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>Raised when the set of hidden tools changes.</summary>
    public event EventHandler<SMapToolsChangedEventArgs>? Changed;

    /// <summary>The tools registered, in registration order.</summary>
    public IReadOnlyList<Entry> Entries => entries;

    /// <summary>Find a registered tool by its id, or <c>null</c> when there is none.</summary>
    public Entry? this[string id] => entries.FirstOrDefault(e => e.Id == id);

    /// <summary>Whether the tool is drawn — shown until something hides it.</summary>
    public bool IsVisible(string id) => !hidden.Contains(id);

    /// <summary>Every hidden registered tool now.</summary>
    public IReadOnlyList<string> Hidden => entries
        .Where(e => hidden.Contains(e.Id))
        .Select(e => e.Id)
        .ToList();

    /// <summary>Every registered tool with its label and whether it is showing.</summary>
    public IReadOnlyList<SMapToolState> States()
        => entries.Select(e => new SMapToolState(e.Id, e.Label, IsVisible(e.Id))).ToList();

    /// <summary>
    /// Check <paramref name="id"/> is a valid tool id.
    /// </summary>
    public static void CheckId(string id)
    {
        // The pattern is anchored at both ends, so "a b" or a 65-character id fails. A null id
        // fails the same check and gets this message rather than an ArgumentNullException.
        if (id == null || !IdPattern.IsMatch(id))
        {
            throw new ArgumentException("sMap: a tool id is 1-64 letters, digits, \"-\", \"_\" or \".\"", nameof(id));
        }
    }

    /// <summary>
    /// Register a tool, replacing any with the same id, and answer with the one replaced or
    /// <c>null</c>. A built-in tool must sit somewhere, nothing but the tools control sits in
    /// the toolbar, and a data-layer tool names one or more layers and no place.
    /// </summary>
    public Entry? Add(Entry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        CheckId(entry.Id);
        // Every check runs before Remove is called below, so a rejected entry leaves any tool
        // already under its id in place.
        if (entry.Kind != null && entry.Position == SMapToolPosition.None)
        {
            throw new ArgumentException("sMap: a tool the map makes sits in a corner", nameof(entry));
        }

        if (entry.Position == SMapToolPosition.Toolbar)
        {
            throw new ArgumentException("sMap: only the tools control sits in the toolbar", nameof(entry));
        }

        // Layers decides the tool's form: an entry with layers must have no Kind and position
        // None. An entry with neither Layers nor Kind may sit in any corner except the toolbar.
        if (entry.Layers != null)
        {
            if (entry.Kind != null || entry.Position != SMapToolPosition.None)
            {
                throw new ArgumentException("sMap: a data-layer tool is not placed in a corner", nameof(entry));
            }

            // A non-empty set of references; a duplicate is collapsed when the command is
            // built, so it is not rejected here.
            if (entry.Layers.Count == 0 || entry.Layers.Any(string.IsNullOrEmpty))
            {
                throw new ArgumentException("sMap: a data-layer tool names one or more layer ids", nameof(entry));
            }
        }

        // Replacing goes through Remove, which neither touches the hidden set nor raises Changed,
        // so the new tool keeps the visibility of the one it replaces. Because it is appended, it
        // takes last place in registration order.
        var replaced = Remove(entry.Id);
        entries.Add(entry);
        return replaced;
    }

    /// <summary>Unregister a tool and answer with it, or <c>null</c> when there is none.</summary>
    public Entry? Remove(string id)
    {
        // Ids are unique in the list because Add always removes before appending, so the first
        // match is the only one.
        var at = entries.FindIndex(e => e.Id == id);
        if (at < 0)
        {
            return null;
        }

        var removed = entries[at];
        entries.RemoveAt(at);
        return removed;
    }

    /// <summary>
    /// Show or hide one tool, and answer with every id that changed — empty when the tool is
    /// unknown or already where asked.
    /// </summary>
    public IReadOnlyList<string> SetVisible(string id, bool visible)
    {
        // Registration is checked through the indexer, so an unregistered id is left alone even
        // when the hidden set holds it.
        if (this[id] == null || IsVisible(id) == visible)
        {
            return Array.Empty<string>();
        }

        if (visible)
        {
            hidden.Remove(id);
        }
        else
        {
            hidden.Add(id);
        }

        Notify(id);
        return new[] { id };
    }

    /// <summary>
    /// Show or hide all registered tools, and answer with every id that changed — empty when
    /// there is nothing to change, in which case nothing is <see cref="Changed">reported</see>.
    /// </summary>
    public IReadOnlyList<string> SetAllVisible(bool visible)
    {
        // Materialized before the loop: a lazy query would run again when the caller enumerates
        // the result and, once the hidden set has changed, would find nothing left to change.
        var changed = entries
            .Where(e => IsVisible(e.Id) != visible)
            .Select(e => e.Id)
            .ToList();
        if (changed.Count == 0)
        {
            return changed;
        }

        foreach (var id in changed)
        {
            if (visible)
            {
                hidden.Remove(id);
            }
            else
            {
                hidden.Add(id);
            }
        }

        // One Changed covers the whole batch, and its null Changed id means it covered all tools.
        Notify(null);
        return changed;
    }

    /// <summary>
    /// Settle the hidden set of the registered tools to what was reported, and answer with
    /// the ids whose visibility changed. A report that changes nothing is announced to
    /// nobody.
    /// </summary>
    public IReadOnlyList<string> ReplaceHidden(IEnumerable<string> reported, string? changed)
    {
        var reportedSet = new HashSet<string>(reported ?? Array.Empty<string>(), StringComparer.Ordinal);
        // A tool moved when its reported state differs from its current one, that is, reported but
        // visible, or unreported but hidden. With tools a, b, c, b hidden and a report of a and b,
        // this gives [a] and c stays shown.
        var moved = entries
            .Where(e => reportedSet.Contains(e.Id) == IsVisible(e.Id))
            .Select(e => e.Id)
            .ToList();
        if (moved.Count == 0)
        {
            return moved;
        }

        // Only registered ids are touched, so reported ids with no tool are ignored and
        // unregistered ids already hidden stay hidden.
        foreach (var entry in entries)
        {
            if (reportedSet.Contains(entry.Id))
            {
                hidden.Add(entry.Id);
            }
            else
            {
                hidden.Remove(entry.Id);
            }
        }

        // The caller's changed value goes into the event as given, whether it names a tool or is
        // null.
        Notify(changed);
        return moved;
    }

    /// <summary>
    /// Hidden builds a new list for each event, so handlers get the registered hidden ids after the
    /// change, in registration order, and later changes do not alter that list.
    /// </summary>
    private void Notify(string? changed) => Changed?.Invoke(this, new SMapToolsChangedEventArgs(Hidden, changed));

    /// <summary>The corner name used on the wire.</summary>
    public static string WebCorner(SMapToolPosition p) => p switch
    {
        SMapToolPosition.TopLeft => "top-left",
        SMapToolPosition.TopRight => "top-right",
        SMapToolPosition.BottomLeft => "bottom-left",
        SMapToolPosition.BottomRight => "bottom-right",
        SMapToolPosition.Toolbar => "toolbar",
        _ => "none",
    };

    /// <summary>
    /// Where a built-in tool goes when no place is named: the scale bottom-left, the others
    /// top-left.
    /// </summary>
    public static SMapToolPosition DefaultPosition(SMapToolKind kind) => kind == SMapToolKind.Scale
        ? SMapToolPosition.BottomLeft
        : SMapToolPosition.TopLeft;

    /// <summary>What a built-in tool is named when no label is given.</summary>
    public static string DefaultLabel(SMapToolKind kind) => kind switch
    {
        SMapToolKind.Compass => "Compass",
        SMapToolKind.Zoom => "Zoom",
        SMapToolKind.Scale => "Scale",
        _ => "Locate",
    };

    /// <summary>
    /// The tools option a page reads: the hidden set now, where the tools control sits
    /// (<c>false</c> for none), and the toolbar's labels.
    /// </summary>
    public static JsonObject PageOption(SMapToolsOptions options, IEnumerable<string> hiddenNow)
    {
        ArgumentNullException.ThrowIfNull(options);

        var hidden = new JsonArray();
        foreach (var id in hiddenNow)
        {
            hidden.Add(id);
        }

        // A null Labels object falls back to the default wording rather than failing.
        var labels = options.Labels ?? new SMapToolsLabels();
        // Control TopRight writes "top-right"; Control null or None writes false.
        return new JsonObject
        {
            ["hidden"] = hidden,
            ["control"] = options.Control is { } c && c != SMapToolPosition.None
                ? JsonValue.Create(WebCorner(c))
                : JsonValue.Create(false),
            ["labels"] = new JsonObject
            {
                ["button"] = labels.Button,
                ["showAll"] = labels.ShowAll,
                ["hideAll"] = labels.HideAll,
            },
        };
    }

    /// <summary>
    /// The <c>addTool</c> command for a registered tool: its id and label, and then either
    /// its layers, or its kind, options and position.
    /// </summary>
    public static JsonObject AddCommand(Entry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var command = new JsonObject
        {
            ["cmd"] = "addTool",
            ["id"] = entry.Id,
            ["label"] = entry.Label,
        };
        // A data-layer entry stops here, so PageKind, Kind, options and position are never written
        // for it.
        if (entry.Layers is { } ids)
        {
            // A data-layer tool travels by the layers it draws from, in the order given,
            // a duplicate collapsed.
            var layers = new JsonArray();
            // Tool layers ["roads", "rivers", "roads"] travel as ["roads", "rivers"].
            foreach (var layerId in ids.Distinct(StringComparer.Ordinal))
            {
                layers.Add(layerId);
            }

            command["layers"] = layers;
            return command;
        }

        // An entry with neither PageKind nor Kind leaves with only cmd, id and label. Without a
        // PageKind the enum name is lowercased, so Zoom is sent as "zoom".
        if (entry.PageKind != null || entry.Kind != null)
        {
            // An entry with both a PageKind and a Kind draws by its PageKind.
            command["kind"] = entry.PageKind ?? entry.Kind!.Value.ToString().ToLowerInvariant();
            if (entry.PageOptions != null)
            {
                // Cloned because a JsonNode can belong to only one parent; attaching the entry's
                // own object would tie it to this command and fail for the next one built from the
                // same entry.
                command["options"] = entry.PageOptions.DeepClone();
            }

            // Positions here are camelCase, unlike the kebab-case names WebCorner gives the page
            // option. BottomRight and every value not listed fall to the last arm.
            command["position"] = entry.Position switch
            {
                SMapToolPosition.TopLeft => "topLeft",
                SMapToolPosition.TopRight => "topRight",
                SMapToolPosition.BottomLeft => "bottomLeft",
                _ => "bottomRight",
            };
        }

        return command;
    }
}
