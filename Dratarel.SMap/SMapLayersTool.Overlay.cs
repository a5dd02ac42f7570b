using System.Collections.Generic;
using System.ComponentModel;

namespace Dratarel.SMap;

public sealed partial record SMapLayersTool
{
	/// <summary>Couche superposable, cochée via une checkbox (<c>SMap.layers</c>).</summary>
	/// <param name="Id">Identifiant de la couche, rendu dans <c>OnChange</c>.</param>
	/// <param name="Label">Libellé de la case à cocher.</param>
	/// <param name="Layers">Identifiants des calques MapLibre rattachés à cette couche.</param>
	public sealed record Overlay(
		[property: Description("Identifiant de la couche, rendu dans OnChange.")]
		string Id,
		[property: Description("Libellé de la case à cocher.")]
		string Label,
		[property: Description("Identifiants des calques MapLibre rattachés à cette couche.")]
		IReadOnlyList<string> Layers)
	{
		/// <summary>
		/// Defaults to true, so every overlay starts checked on load unless Visible is explicitly
		/// set to false; a plain bool also means an unset value is never distinguishable from an
		/// explicit true.
		/// </summary>
		[Description("Case cochée au chargement.")]
		public bool Visible { get; init; } = true;
	}
}
