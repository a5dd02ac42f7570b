namespace Dratarel.SMap;

/// <summary>
/// A page as a node returned it: status, content type and body.
/// </summary>
public sealed record SMapPageAnswer(int Status, string? ContentType, byte[] Body);
