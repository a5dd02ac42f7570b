namespace Dratarel.SMap;

/// <summary>A geographic coordinate pair.</summary>
public readonly record struct SMapLatLng(double Lat, double Lng);
