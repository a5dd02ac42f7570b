namespace Dratarel.SMap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>External tile-source policy: forbidden hosts (Google / Bing) are never an acceptable tile source.</summary>
public static class SMapExternalSources
{
	/// <summary>Is this a pmtiles:// (or other scheme) URL pointing at a forbidden host?</summary>
	public static bool IsForbidden(string url)
	{
		string s = url.StartsWith("pmtiles://", StringComparison.OrdinalIgnoreCase) ? url["pmtiles://".Length..] : url;
		// A url without a scheme, such as a relative path, gives no match and is never treated as
		// forbidden.
		Match match = HostOf.Match(s);
		return match.Success && Forbidden.IsMatch(match.Groups[1].Value);
	}

	/// <summary>Throw unless none of url, tiles[] or pmtiles names a forbidden host.</summary>
	public static void RefuseForbidden(System.Text.Json.Nodes.JsonObject options)
	{
		List<string> values = [];
		foreach (string key in (string[])["url", "pmtiles"])
		{
			if (options[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s))
			{
				values.Add(s);
			}
		}

		if (options["tiles"] is System.Text.Json.Nodes.JsonArray tiles)
		{
			// Non-string entries in tiles are skipped rather than rejected.
			values.AddRange(tiles.OfType<System.Text.Json.Nodes.JsonValue>().Select(t => t.TryGetValue(out string? s) ? s : null).OfType<string>());
		}

		if (values.Any(IsForbidden))
		{
			throw new SMapException(SMapErrorKind.InvalidArgument, "Google and Bing tiles cannot be used (their licences do not allow it)");
		}
	}

	/// <summary>
	/// Anchoring on start or a dot matches subdomains like mt0.google.com but not notgoogle.com.
	/// </summary>
	private static readonly Regex Forbidden = new(@"(^|\.)(google\.[a-z.]+|googleapis\.com|gstatic\.com|ggpht\.com|virtualearth\.net|bing\.com|bing\.net)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex HostOf = new(@"^[a-z][a-z0-9+.-]*://([^/?#:]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
