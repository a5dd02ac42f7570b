using System.ComponentModel;

namespace Dratarel.SMap;

public sealed partial record SMapLayersTool
{
	/// <summary>Fond de carte du sélecteur (<c>SMap.layers</c>).</summary>
	/// <param name="Id">Identifiant — transmis à <c>OnChange</c>.</param>
	/// <param name="Label">Libellé affiché.</param>
	public sealed record Base(
		[property: Description("Identifiant — transmis à OnChange.")]
		string Id,
		[property: Description("Libellé affiché.")]
		string Label)
	{
		/// <summary>URL de style MapLibre (fond vectoriel).</summary>
		[Description("URL de style MapLibre (fond vectoriel).")]
		public string? Style { get; init; }

		/// <summary>Fond raster générique (<c>name</c> / <c>url</c>).</summary>
		[Description("Fond raster générique (name / url).")]
		public SMapBaseImagery? Imagery { get; init; }

		/// <summary>Fond raster Google (ajoute <c>key</c> à la requête des tuiles).</summary>
		[Description("Fond raster Google (ajoute key à la requête des tuiles).")]
		public SMapGoogleBase? Google { get; init; }
	}
}
