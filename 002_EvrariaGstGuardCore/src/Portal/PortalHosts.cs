namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// Target hosts for the GST portal.
/// </summary>
public sealed record PortalHosts(
    string Services,
    string Returns,
    string? Gstr2bHost = null)
{
    /// <summary>Production hosts.</summary>
    public static readonly PortalHosts Live = new(
        Services: "https://services.gst.gov.in",
        Returns: "https://return.gst.gov.in",
        Gstr2bHost: "https://gstr2b.gst.gov.in");

    /// <summary>Returns the Gstr2bHost or falls back to Returns.</summary>
    public string Gstr2b => Gstr2bHost ?? Returns;
}
