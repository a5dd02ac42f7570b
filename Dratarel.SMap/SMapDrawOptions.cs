using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Réglages d'un contrôle de tracé (<c>SMap.drawing</c>).</summary>
public sealed record SMapDrawOptions
{
	/// <summary>
	/// Collection GeoJSON (texte ou objet) d'entités déjà tracées. Change de valeur après init
	/// → uniquement les ajouts/retraits/changements sont appliqués, les dessins en cours sont préservés.
	/// </summary>
	[Description("Collection GeoJSON (texte ou objet) d'entités déjà tracées.")]
	public JsonObject? Features { get; init; }

	/// <summary>Outils de tracé proposés.</summary>
	[Description("Outils de tracé proposés.")]
	public IReadOnlyList<SMapDrawShape> Modes { get; init; } = Enum.GetValues<SMapDrawShape>();

	/// <summary>Active la magnétisation des sommets sur les entités proches.</summary>
	[Description("Active la magnétisation des sommets sur les entités proches.")]
	public bool Snap { get; init; } = true;

	/// <summary>Position de la barre d'outils de formes intégrée.</summary>
	[Description("Position de la barre d'outils de formes intégrée.")]
	public SMapToolPosition? Toolbar { get; init; } = SMapToolPosition.TopLeft;

	/// <summary>
	/// Libellés d'affichage des symboles, clé = <see cref="SMapDrawSymbol"/> au format snake (<c>colors</c>, <c>fill_color</c>, <c>fill_opacity</c>, <c>stroke_width</c>).
	/// Les valeurs d'état (sur / hors) se configurent par symbole via <see cref="SMapDrawStyle"/> ; sans entrée, une coche est affichée.
	/// </summary>
	[Description("Libellés d'affichage des symboles.")]
	public IReadOnlyDictionary<string, string>? Labels { get; init; }

	/// <summary>Mémoire de la dernière couleur choisie (surchargée par la propriété dynamique <c>color</c>).</summary>
	[Description("Mémoire de la dernière couleur choisie (surchargée par la propriété dynamique color).")]
	public string Color { get; init; } = "#2563eb";

	/// <summary>Appelé après un tracé, une modification ou une suppression.</summary>
	[Description("Appelé après un tracé, une modification ou une suppression.")]
	public Action<SMapDrawEvent>? OnChange { get; init; }

	/// <summary>Appelé à chaque rafraîchissement pendant la manipulation des formes.</summary>
	[Description("Appelé à chaque rafraîchissement pendant la manipulation des formes.")]
	public Action<SMapDrawingEvent>? OnDrawing { get; init; }

	/// <summary>Affiche distance et surface pendant le tracé (libellés également ajoutés aux exports).</summary>
	[Description("Affiche distance et surface pendant le tracé, libellés incluses aux exports.")]
	public bool Measure { get; init; }

	/// <summary>Propriété des propriétés de l'entité contenant la valeur de style.</summary>
	[Description("Propriété des propriétés de l'entité contenant la valeur de style.")]
	public string? StyleProperty { get; init; }

	/// <summary>Valeurs « sur » / « hors » des symboles, clé = <see cref="SMapDrawSymbol"/> au format snake.</summary>
	[Description("Valeurs « sur » / « hors » des symboles.")]
	public IReadOnlyDictionary<string, SMapDrawStyle>? Styles { get; init; }

	/// <summary>Active le tracé des figures auto-intersectées.</summary>
	[Description("Active le tracé des figures auto-intersectées.")]
	public bool AllowSelfIntersection { get; init; } = true;

	/// <summary>
	/// Couches MapLibre magnétisées en plus des sources du contrôle. Nécessite <c>Snap</c> et un persist=true
	/// (tracé sur des couches MapLibre) ; les encres du contrôle ont toujours priorité sur un clic.
	/// </summary>
	[Description("Couches MapLibre magnétisées en plus des sources du contrôle.")]
	public IReadOnlyList<string>? SnapLayers { get; init; }
}
