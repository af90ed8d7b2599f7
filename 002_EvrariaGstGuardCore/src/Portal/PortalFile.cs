namespace Evraria.GstGuard.Core.Portal;

/// <summary>Binary payload returned by portal downloads.</summary>
public sealed record PortalFile(
    byte[] Bytes,
    string ContentType,
    string FileName);
