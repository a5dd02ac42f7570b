using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dratarel.SMap;

/// <summary>Réglages du contrôle de couches (<c>SMap.layers</c>).</summary>
public sealed partial record SMapLayersTool
{
	/// <summary>Fonds de carte disponibles.</summary>
	[Description("Fonds de carte disponibles.")]
	public IReadOnlyList<Base> Bases { get; init; } = Array.Empty<Base>();

	/// <summary>Couches superposables (checkboxes).</summary>
	[Description("Couches superposables (checkboxes).")]
	public IReadOnlyList<Overlay> Overlays { get; init; } = Array.Empty<Overlay>();

	/// <summary>Identifiant du fond initial.</summary>
	[Description("Identifiant du fond initial.")]
	public string? Value { get; init; }

	/// <summary>Callback : id du fond actif + ids des couches cochées.</summary>
	[Description("Annonce le fond actif + les couches cochées.")]
	public Action<string, IReadOnlyList<string>>? OnChange { get; init; }
}
