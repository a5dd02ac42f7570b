/*
 * Holds one layer's indoor settings as an immutable record: level, floor-switcher placement,
 * style, minimum zoom, basemap handling and a click callback. It also defines event data that
 * pairs an id with a level.
 */
using System;

namespace Dratarel.SMap;

/// <summary>
/// The indoor options of a layer. A level, style or min zoom left null is not sent.
/// </summary>
public sealed record SMapIndoorOptions
{
	public string Level { get; init; }

	public SMapIndoorControl Control { get; init; }

	public SMapIndoorStyle Style { get; init; }

	public double? MinZoom { get; init; }

	public SMapIndoorBasemap Basemap { get; init; }

	public Action<SMapIndoorClick> OnClick { get; init; }
}

public sealed class SMapIndoorLevelEventArgs(string id, string level) : EventArgs
{
	public string Id { get; } = id;

	public string Level { get; } = level;
}
