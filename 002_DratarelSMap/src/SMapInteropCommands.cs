/*
 * Builds the generic call command and its argument array. Byte arrays travel inside JSON as base64
 * text under a lone $bytes member and are read back the same way.
 */
using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// The interop commands.
/// </summary>
internal static class SMapInteropCommands
{
	/// <summary>
	/// The <c>call</c> command, with an optional "id" and an optional "tap" of an index and an id.
	/// </summary>
	internal static JsonObject Call(string method, JsonArray args, int? id = null, int? tapIndex = null, string tapId = null)
	{
		// Args are deep-cloned so the caller's array is not attached to this command and stays
		// usable.
		var call = new JsonObject
		{
			["cmd"] = "call",
			["method"] = method,
			["args"] = args.DeepClone(),
		};

		if (id.HasValue)
		{
			call["id"] = id.Value;
		}

		if (tapIndex.HasValue)
		{
			// A null tapId is written as JSON null.
			call["tap"] = new JsonObject { ["index"] = tapIndex.Value, ["id"] = tapId };
		}

		return call;
	}

	/// <summary>
	/// Bytes as base64 under <c>$bytes</c>.
	/// </summary>
	internal static JsonObject Bytes(byte[] bytes) => new() { ["$bytes"] = Convert.ToBase64String(bytes) };

	/// <summary>
	/// A <c>$bytes</c> node as its bytes, null for any other node.
	/// </summary>
	internal static byte[] ReadBytes(JsonNode node) => node is JsonObject o && o.Count == 1 && o["$bytes"] is JsonValue v && v.TryGetValue<string>(out var s)
		? Convert.FromBase64String(s)
		: null;

	/// <summary>
	/// The args of a <c>call</c>.
	/// </summary>
	internal static JsonArray Args(params JsonNode[] args)
	{
		var arr = new JsonArray();

		foreach (var a in args)
		{
			// A null argument is kept as JSON null, so later arguments keep their positions. Every
			// other node is cloned so it can join this array.
			arr.Add(a?.DeepClone());
		}

		return arr;
	}
}
