/*
 * Two export formats: Png is 0 and Jpeg is 1.
 */
namespace Dratarel.SMap;

/// <summary>The image formats a map view is exported to.</summary>
public enum SMapExportFormat
{
    Png,
    Jpeg,
}
