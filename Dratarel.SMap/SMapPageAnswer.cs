namespace Dratarel.SMap;

/// <summary>
/// A page as a node returned it: status, content type and body.
/// The status, content type and body handed back for one page request.
/// </summary>
public sealed record SMapPageAnswer(int Status, string? ContentType, byte[] Body);
