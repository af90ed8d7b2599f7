using System.Text.Json.Serialization;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// One GST notice (DRC-01/01A/02) and everything the firm has done about it. Notices arrive by
/// email from gst.gov.in; this is where each one is confirmed against gst.gov.in, matched to an
/// engagement (client/GSTIN), assigned and worked to closure.
///
/// Confirmation is deliberate: an email can say anything, so a portal fetch downloads the order
/// PDF into the usual <c>Imports/</c> place and <em>proposes</em> the fields that were read out.
/// A person confirms, and the original is kept — that is what lets anyone negotiate with GST
/// later.
/// </summary>
public sealed class Notice
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The GSTIN the notice is filed under; compare it with GstinOnNotice rather than assuming they
    /// match.
    /// </summary>
    public string Gstin { get; set; } = "";

    /// <summary>received → acknowledged → replied → resolved | closed.</summary>
    public string Status { get; set; } = "received";

    // ── What the notice says (proposed from the order PDF at confirm, editable) ──

    /// <summary>DRC-01 / DRC-01A / DRC-02 / OTHER.</summary>
    public string FormType { get; set; } = "OTHER";
    public string ReferenceNo { get; set; } = "";
    public DateOnly? IssueDate { get; set; }
    /// <summary>
    /// Null when no date is known; DaysLeft then returns null rather than a count.
    /// </summary>
    public DateOnly? DueDate { get; set; }
    public string Din { get; set; } = "";

    /// <summary>The GSTIN the notice itself is addressed to — what the order said, which may differ from
    /// <see cref="Gstin"/> (a portal fetch files the notice under the GSTIN it was fetched with). Both are
    /// shown so the mismatch is visible; neither silently wins.</summary>
    public string GstinOnNotice { get; set; } = "";

    // The Section / tax period / financial year / issuing officer were removed from the UI (the firm keeps
    // them on GST's portal) but the properties and their column mappings stay — removing them would change
    // <c>notices.json</c> structurally and force a reseed.
    public string Section { get; set; } = "";
    public string TaxPeriod { get; set; } = "";
    public string FinancialYear { get; set; } = "";
    public string Officer { get; set; } = "";

    /// <summary>
    /// Decimal keeps rupee-and-paise amounts exact when the three parts are added together.
    /// </summary>
    public decimal AmountTax { get; set; }
    public decimal AmountInterest { get; set; }
    public decimal AmountPenalty { get; set; }
    /// <summary>
    /// Derived and not serialised, so it can never disagree with its parts: 1,000 tax + 180
    /// interest + 100 penalty = 1,280.
    /// </summary>
    [JsonIgnore] public decimal AmountTotal => AmountTax + AmountInterest + AmountPenalty;

    /// <summary>"parsed" when read from the order text, "manual" when someone typed it.</summary>
    public string DueDateSource { get; set; } = "manual";

    /// <summary>
    /// Freeform context from the email body or a portal note — never parsed for amounts, only shown,
    /// because amounts there are explanatory ("approx ₹7.4 lakh") and have been wrong here before.
    /// </summary>
    public string Summary { get; set; } = "";

    public List<NoticeIssue> Issues { get; set; } = new();

    /// <summary>Copies kept in <c>Clients/{GSTIN}/Notices/</c> — the portal original and the
    /// emailed package, never overwritten.</summary>
    public List<NoticeFile> Files { get; set; } = new();

    // ── Working ──

    public string Owner { get; set; } = "";
    public DateTime? ConfirmedAtUtc { get; set; }
    public string ConfirmedBy { get; set; } = "";

    // ── Closure ──

    public DateOnly? ReplyFiledOn { get; set; }
    public string ReplyArn { get; set; } = "";
    public string Outcome { get; set; } = "";
    public DateOnly? OutcomeOn { get; set; }

    // ── Provenance ──

    /// <summary>"email" when it came from a .eml, "manual" when typed, else the portal reference.</summary>
    public string Source { get; set; } = "manual";

    public string PortalRef { get; set; } = "";
    public List<string> PortalNotes { get; set; } = new();

    /// <summary>
    /// All timestamps on a notice are UTC.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public string UpdatedBy { get; set; } = "";

    /// <summary>Optimistic lock, same scheme as the rest of the store.</summary>
    public int Version { get; set; }

    /// <summary>
    /// Worked out from Status on every read and not serialised, so changing Status is the only way
    /// to open or close a notice.
    /// </summary>
    [JsonIgnore] public bool IsOpen => NoticeStatus.Open.Contains(Status);

    /// <summary>Calendar days to the due date; negative once it has passed.</summary>
    public int? DaysLeft(DateOnly today) => DueDate == null ? null : DueDate.Value.DayNumber - today.DayNumber;
}

/// <summary>
/// A demand the notice makes (for DRC-01/01A: one disputed period/section/amount; for DRC-02: one
/// demanded item). This is the line the notice is actually about — an FY arrear is never per-HSN,
/// only the notice is; that is a constraint GST imposes, not a gap here.
/// </summary>
public sealed class NoticeIssue
{
    /// <summary>
    /// Orders the issues within one notice.
    /// </summary>
    public int Seq { get; set; }

    public string Description { get; set; } = "";

    /// <summary>"2024-25" or "2024-25-Q3" — empty when the notice can't say.</summary>
    public string Period { get; set; } = "";

    public string DeptWorking { get; set; } = "";
    public decimal AmountTax { get; set; }
    public decimal AmountInterest { get; set; }
    public decimal AmountPenalty { get; set; }
    /// <summary>
    /// Same sum per issue, e.g. 500 + 90 + 0 = 590. Unlike AmountTotal this has no JsonIgnore, so
    /// it is written out with the issue and recomputed from the parts on reading.
    /// </summary>
    public decimal Total => AmountTax + AmountInterest + AmountPenalty;

    /// <summary>"tax" or "-" — the required field on DRC-01C. Null on other form types.</summary>
    public string? Position { get; set; }

    /// <summary>Free text for DRC-01C — has to justify, not just name, the amount.</summary>
    public string PositionNote { get; set; } = "";

    /// <summary>What is actually payable on this issue once ITC is allowed for. Negative means GST still
    /// owes us. Null when it could not be worked out: a figure we could not answer from the package stays
    /// blank.</summary>
    public decimal? Payable { get; set; }
}

/// <summary>One stored copy of a notice document.</summary>
public sealed class NoticeFile
{
    /// <summary>
    /// The name on disk in the client's notice folder; OriginalName keeps what the file was called
    /// when it arrived.
    /// </summary>
    public string StoredName { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string Kind { get; set; } = "notice";
    public DateTime AddedAtUtc { get; set; }
    public string AddedBy { get; set; } = "";
}
