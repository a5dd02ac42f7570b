namespace Dratarel.SMap;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>WMS layer url management: tile url construction and percent-escaping.</summary>
public static class SMapWmsUrl
{
	/// <summary>Build the full wms.show URL for an external WMS/WMTS layer. `{bbox-epsg-3857}` is left literal on purpose -- sMap fills it in per tile.</summary>
	public static string Build(string url, string layers, string? styles = null, string? format = null, bool transparent = true, string version = "1.3.0", int tileSize = 256, IEnumerable<KeyValuePair<string, string>>? parameters = null)
	{
		// Both url and layers must be non-empty, because a GetMap request without them cannot be
		// formed.
		if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(layers))
		{
			throw new SMapException(SMapErrorKind.InvalidArgument, "a WMS layer needs url and layers");
		}

		List<KeyValuePair<string, string>> all =
		[
			new("SERVICE", "WMS"),
			new("REQUEST", "GetMap"),
			new("VERSION", version),
			new("LAYERS", layers),
			new("STYLES", styles ?? ""),
			new("FORMAT", format ?? "image/png"),
			new("TRANSPARENT", transparent ? "TRUE" : "FALSE"),
			new("WIDTH", tileSize.ToString(CultureInfo.InvariantCulture)),
			new("HEIGHT", tileSize.ToString(CultureInfo.InvariantCulture)),
			new(version == "1.3.0" ? "CRS" : "SRS", "EPSG:3857"),
		];

		// Caller parameters replace a default of the same key in place, so a key like FORMAT
		// appears once and keeps its position. The match is case-sensitive, so "format" is
		// appended as a second key.
		foreach (var (k, v) in parameters ?? Array.Empty<KeyValuePair<string, string>>())
		{
			int index = all.FindIndex(x => x.Key == k);
			if (index >= 0)
			{
				all[index] = new(k, v);
			}
			else
			{
				all.Add(new(k, v));
			}
		}

		// With no query string a "?" starts one; if the url already ends in "?" or "&" nothing is
		// added, otherwise "&" joins the new pairs.
		string separator = url.IndexOf('?') < 0 ? "?" : url.EndsWith('?') || url.EndsWith('&') ? "" : "&";

		// BBOX is appended after encoding so its braces stay literal; a caller-supplied BBOX key
		// would still be followed by this one.
		return url + separator + string.Join("&", all.Select(x => x.Key + "=" + EncodeUriComponent(x.Value))) + "&BBOX={bbox-epsg-3857}";
	}

	/// <summary>Emulate JS <c>encodeURIComponent</c>, leaving <c>!'()*</c> unescaped.</summary>
	public static string EncodeUriComponent(string s) => Uri.EscapeDataString(s)
		.Replace("%21", "!")
		.Replace("%27", "'")
		.Replace("%28", "(")
		.Replace("%29", ")")
		.Replace("%2A", "*");
}
