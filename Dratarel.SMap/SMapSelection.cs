/*
 * Pairs feature JSON objects, grouped under string keys, with one geometry JSON object.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Record equality calls each member's own Equals, so selections with equal JSON may compare
/// unequal.
/// </summary>
public sealed record SMapSelection(
	IReadOnlyDictionary<string, IReadOnlyList<JsonObject>> Features,
	JsonObject                                             Geometry
);
