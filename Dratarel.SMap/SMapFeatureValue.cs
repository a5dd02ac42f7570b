/*
 * Resolves map style values for each feature from one of three sources: a fixed constant, a
 * function of the feature's JSON properties, or a lookup of a named property. Each of these falls
 * back when it yields nothing usable. Drag options use the same value type to decide per entity
 * whether it can be dragged, and their callbacks receive the feature and drag records declared
 * alongside. Tooltips turn a feature's properties into text, and cluster rings pair a property
 * name with a limit and a color.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>A style value that is a constant, a per-feature function, or a property reference;
/// also implicitly from a plain value.</summary>
public sealed class SMapFeatureValue<T>
{
    /// <summary>
    /// Only read when IsConstant is true; otherwise it holds default.
    /// </summary>
    private readonly T constant;
    /// <summary>
    /// Set only by Computed, which rejects a null function, so a non-null value here means function
    /// mode.
    /// </summary>
    private readonly Func<JsonObject, T>? computed;

    /// <summary>Whether this is a plain constant.</summary>
    public bool IsConstant { get; }
    /// <summary>The property key to read, when this is a bare property reference.</summary>
    public string? Property { get; }
    /// <summary>The fallback when a value can't be used.</summary>
    public T Default { get; }

    /// <summary>
    /// Private so that the factory methods decide the mode; each factory sets only one of the
    /// constant, the function or the property name.
    /// </summary>
    private SMapFeatureValue(bool isConstant, T constant, Func<JsonObject, T>? computed, string? property, T fallback)
    {
        IsConstant = isConstant;
        this.constant = constant;
        this.computed = computed;
        Property = property;
        Default = fallback;
    }

    /// <summary>A constant value.</summary>
    public static SMapFeatureValue<T> Of(T value) => new(true, value, null, null, default!);

    /// <summary>A computed value — a function of a feature's properties.</summary>
    public static SMapFeatureValue<T> Computed(Func<JsonObject, T> f) => new(false, default!, f ?? throw new ArgumentNullException(nameof(f)), null, default!);

    /// <summary>The value read directly from a named feature property.</summary>
    public static SMapFeatureValue<T> FromProperty(string name, T fallback = default!) => new(false, default!, null, name, fallback);

    /// <summary>The value for a feature with these properties, or <paramref name="fallback"/> when it can't be used.</summary>
    public T Read(JsonObject properties, T fallback)
    {
        if (IsConstant)
        {
            // For reference types a null constant gives the caller's fallback instead.
            return constant ?? fallback;
        }
        if (computed is not null)
        {
            // A null result from the function also gives the caller's fallback.
            return computed(properties) ?? fallback;
        }
        // The indexer gives null for a missing key, and a null name also leaves raw null; both
        // cases reach the final return.
        var raw = Property is null ? null : properties[Property];
        // Succeeds only when the stored JSON value converts directly to T.
        if (raw is JsonValue jv && jv.TryGetValue<T>(out var value))
        {
            return value;
        }
        // A second attempt used only when T is double, letting SMapPageJson.Num produce the
        // number.
        if (raw is JsonValue jn && typeof(T) == typeof(double) && SMapPageJson.Num(jn) is double n)
        {
            return (T)(object)n;
        }
        // Default is preferred over the caller's fallback. For value types it is never null, so
        // FromProperty("drag") on a bool with the key absent returns false, whatever fallback was
        // passed.
        return Default ?? fallback;
    }

    /// <summary>Implicitly a constant value.</summary>
    public static implicit operator SMapFeatureValue<T>(T value) => Of(value);
}

