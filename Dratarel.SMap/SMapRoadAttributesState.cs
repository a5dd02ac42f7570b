/*
 * Carries the road attributes panel's state in two shapes. The record is a full snapshot, with a
 * nullable availability flag and a reduced flag. The event argument, for a change notice, holds
 * only groups, detail and open. SMapRoadAttributesJson builds both and always gives detail as
 * standard or full.
 */
namespace Dratarel.SMap;

/// <summary>A road attributes panel's state as the page reports it.</summary>
/// <param name="Available">
/// Whether the page could show anything at all. <c>null</c> is "not yet reported".
/// </param>
/// <param name="Groups">The active groups, in the page's order.</param>
/// <param name="Detail"><c>"standard"</c> or <c>"full"</c>.</param>
/// <param name="Open">Whether the panel is shown.</param>
/// <param name="Reduced">Whether the page reports the panel as reduced.</param>
public sealed record SMapRoadAttributesState(bool? Available, IReadOnlyList<string> Groups, string Detail, bool Open,
                                             bool Reduced);

/// <summary>What the page reports when the panel's state changes.</summary>
public sealed class SMapRoadAttributesEventArgs : EventArgs
{
    /// <summary>The active groups, in the page's order.</summary>
    public IReadOnlyList<string> Groups { get; }

    /// <summary><c>"standard"</c> or <c>"full"</c>.</summary>
    public string Detail { get; }

    /// <summary>Whether the panel is shown.</summary>
    public bool Open { get; }

    /// <summary>
    /// The values are stored as given, with no copying or checks, so the groups list is shared with
    /// whoever built it.
    /// </summary>
    public SMapRoadAttributesEventArgs(IReadOnlyList<string> groups, string detail, bool open)
    {
        Groups = groups;
        Detail = detail;
        Open = open;
    }
}
