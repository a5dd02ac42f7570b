namespace Dratarel.SMap;

/// <summary>The width of a road's attribute data - the 'standard' and 'full' sets.</summary>
public static class SMapRoadAttributesDetail
{
    /// <summary>The minimal attribute set, named 'standard'.</summary>
    public const string Standard = "standard";

    /// <summary>The full attribute set, named 'full'.</summary>
    public const string Full = "full";
}
