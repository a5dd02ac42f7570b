namespace Dratarel.SMap;
using System.Text.Json.Nodes;

/// <summary>Layer block returned to the host. <c>Id</c> and <c>Kind</c> are always required.</summary>
public sealed record SMapLayerEntry
{
	public required string Id { get; init; }

	/// <summary>Layer type to mount.</summary>
	public required SMapLayerKind Kind { get; init; }

	/// <summary>
	/// Null members are left unset, so the host applies its own default for them.
	/// </summary>
	public SMapSlot? Slot { get; init; }

	/// <summary>Layer id to insert before.</summary>
	public string? Before { get; init; }

	public double? ZIndex { get; init; }

	public bool? Visible { get; init; }

	public string? Group { get; init; }

	/// <summary>Source data.</summary>
	public JsonObject? Data { get; init; }

	/// <summary>Style options for the layer.</summary>
	public JsonObject? Options { get; init; }

	/// <summary>
	/// Separate from Options; its role is decided by the host that reads it.
	/// </summary>
	public JsonObject? Layer { get; init; }
}

/// <summary>Basemap settings: style, language and per-layer overrides.</summary>
public sealed record SMapLayerBasemap
{
	public string? Style { get; init; }
	public string? Language { get; init; }

	/// <summary>
	/// Per-layer settings applied over the chosen basemap style.
	/// </summary>
	public JsonObject? Overrides { get; init; }
}
