using System.ComponentModel;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Valeur du callback <c>OnChange</c> déclenché après un tracé, une modification ou une suppression.</summary>
/// <param name="Type">Nature de l'événement : <c>draw.create</c>, <c>draw.update</c> ou <c>draw.delete</c>.</param>
/// <param name="Feature">Dernière entité créée ou modifiée (objet JSON GeoJSON). Absente après une suppression.</param>
/// <param name="Features">Ensemble complet des entités présentes dans la couche, toutes formes confondues.</param>
public sealed record SMapDrawEvent(
	[property: Description("draw.create | draw.update | draw.delete.")]
	string Type,
	[property: Description("Dernière entité créée ou modifiée (GeoJSON) ; absente pour delete.")]
	JsonObject? Feature,
	[property: Description("Ensemble complet des entités présentes dans la couche.")]
	JsonObject? Features);
