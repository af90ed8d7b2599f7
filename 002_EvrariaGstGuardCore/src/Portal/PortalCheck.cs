namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// One run of a check of the GST portal for notices.
/// </summary>
public sealed class PortalCheck
{
    public string Id { get; set; } = "";

    /// <summary>The GSTIN the check ran for.</summary>
    public string Gstin { get; set; } = "";

    /// <summary>
    /// UTC start and finish of the run.
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
    public DateTime FinishedAtUtc { get; set; }
    public string StartedBy { get; set; } = "";
    public string Machine { get; set; } = "";

    /// <summary>ok: every notice on the portal is in GST Guard · partial: some items need attention (see
    /// <see cref="Notes"/>) · busy: the portal was in use, not checked · failed · session_expired.</summary>
    public string Status { get; set; } = "ok";

    /// <summary>Short summary-line form of a status word.</summary>
    public static string StatusLabel(string s) => s switch
    {
        "ok" => "Checked",
        "partial" => "Checked · see notes",
        "failed" => "Check failed",
        "session_expired" => "Portal signed out",
        _ => s ?? ""
    };

    /// <summary>
    /// Found is the number the portal listed. The others split it in the Summary line.
    /// </summary>
    public int Found { get; set; }
    public int Imported { get; set; }
    public int Skipped { get; set; }

    /// <summary>Notices on the portal that were already here, matched to them.</summary>
    public int Linked { get; set; }

    /// <summary>Portal notices older than 90 days, or for information: added as closed items.</summary>
    public int AddedClosed { get; set; }

    public int Failed { get; set; }
    /// <summary>
    /// Shown alone for busy and empty failed runs; otherwise appended after the counts.
    /// </summary>
    public string Error { get; set; } = "";

    /// <summary>How many notices already in GST Guard had their missing file downloaded again this run.</summary>
    public int Refetched { get; set; }

    /// <summary>
    /// Worked out on each read and not saved. Busy always shows only Error. Failed and
    /// session_expired show only Error when nothing was found; otherwise the counts are shown,
    /// followed by Error.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary =>
        Status is "busy" || Status is "failed" or "session_expired" && Found == 0 ? Error
        : $"{Found} on the portal: {Imported} new and open, {AddedClosed} added as closed (older than 90 days, or for information), {Linked} matched to notices already here, {Skipped} already in GST Guard" +
          (Failed > 0 ? $", {Failed} could not be brought in" : "") + "." +
          (Refetched > 0 ? $" {Refetched} missing file(s) downloaded again." : "") +
          (Error.Length > 0 ? " " + Error : "");

    /// <summary>Human-readable notes the check picked up about the notices.</summary>
    public List<string> Notes { get; set; } = new();
}
