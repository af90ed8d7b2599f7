/*
 * Holds a fixed catalogue of notice types and a fixed set of notice statuses with display labels.
 * Find resolves a notice code exactly. Normalize resolves loose text by reducing it and each
 * catalogue code to a compact upper-case form, then returning the first catalogue code the text
 * contains, or OTHER if none. Statuses map to labels and are grouped into an Open set and a
 * narrower Active set.
 */
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>The code's list of notices, with everything the team needs to deal with each one.</summary>
public sealed record NoticeType(
    string Code, string Name, string Section, string Reply, int TypicalDays, string Outcome, bool IsOrder = false);

public static class NoticeTypes
{
    /// <summary>
    /// List order matters to Normalize, which returns the first code contained in the text, and
    /// OTHER sits last where Normalize skips it. Only DRC-07 is flagged as an order.
    /// </summary>
    public static readonly IReadOnlyList<NoticeType> All =
    [
        new("ASMT-10", "Scrutiny of returns", "Sec 61", "ASMT-11", 30,
            "ASMT-12 closure, or Sec 73/74 proceedings"),
        new("DRC-01A", "Intimation before show cause notice", "Rule 142(1A)", "DRC-01A Part B", 30,
            "Pay via DRC-03, or SCN follows"),
        new("DRC-01", "Show cause notice", "Sec 73 / 74 / 74A", "DRC-06", 30,
            "Order in DRC-07, or proceedings dropped"),
        new("REG-17", "Notice to cancel registration", "Sec 29", "REG-18", 7,
            "REG-19 cancellation or REG-20 dropped"),
        new("REG-03", "Notice seeking clarification on registration", "Rule 9", "REG-04", 7,
            "Registration approved or rejected"),
        new("ADT-01", "Departmental audit notice", "Sec 65", "Records and submissions", 15,
            "Audit proceeds; findings in ADT-02"),
        new("ADT-02", "Audit findings", "Sec 65(6)", "Submissions", 30,
            "Sec 73/74 proceedings"),
        new("RFD-08", "Notice proposing refund rejection", "Rule 92(3)", "RFD-09", 15,
            "RFD-06 order"),
        new("DRC-07", "Summary of order (demand)", "Sec 73 / 74", "Appeal (APL-01) or rectification", 90,
            "Appeal window (GST Guard Pro)", IsOrder: true),
        new("GSTR-3A", "Notice to return defaulter", "Sec 46", "File the pending return", 15,
            "Best judgement assessment u/s 62 (ASMT-13) if the return is still not filed"),
        new("OTHER", "Other notice or letter", "", "Reply / submissions", 15, ""),
    ];

    /// <summary>
    /// Matches on the trimmed code, ignoring case, so a null code or one not in the list yields
    /// null.
    /// </summary>
    public static NoticeType? Find(string code) =>
        All.FirstOrDefault(t => string.Equals(t.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Best match for the model's free text — 'Form GST DRC-01', 'ASMT-10' map to a code. Codes are
    /// tried in list order, so DRC-01A is checked before DRC-01.
    /// </summary>
    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "OTHER";
        var compact = Compact(raw);
        foreach (var t in All)
        {
            if (t.Code == "OTHER") continue;
            var c = Compact(t.Code);
            // Contains lets surrounding text pass. "Form GST DRC-01A" compacts to "DRC-01A", which
            // matches DRC-01A before DRC-01 is tried.
            if (compact == c || compact.Contains(c)) return t.Code;
        }
        return "OTHER";
    }

    /// <summary>
    /// FORMGST is removed before GST, since the other order would leave FORM behind. For example,
    /// "GST-DRC-01" becomes "-DRC-01", and the trim leaves "DRC-01". Catalogue codes are compacted
    /// too, so GSTR-3A is compared as "R-3A".
    /// </summary>
    static string Compact(string s) =>
        s.Trim().ToUpperInvariant().Replace(" ", "").Replace("FORMGST", "").Replace("GST", "").Trim('-');
}

public static class NoticeStatus
{
    public const string Received = "received";
    public const string Parsed = "parsed";
    public const string AwaitingDocs = "awaiting_docs";
    public const string Preparing = "preparing";
    public const string Filed = "filed";
    public const string Closed = "closed";
    public const string OrderIssued = "order_issued";

    /// <summary>
    /// Closed and OrderIssued fall in neither Open nor Active. Filed is open but not active.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label)> All =
    [
        (Received, "Received"),
        (Parsed, "Parsed · confirm fields"),
        (AwaitingDocs, "Awaiting client documents"),
        (Preparing, "Preparing reply"),
        (Filed, "Reply filed · awaiting outcome"),
        (Closed, "Closed"),
        (OrderIssued, "Order issued"),
    ];

    /// <summary>
    /// An unknown code gives the default tuple, whose null label falls back to the code itself, or
    /// to an empty string when the code is null.
    /// </summary>
    public static string Label(string code) => All.FirstOrDefault(s => s.Code == code).Label ?? code ?? "";

    /// <summary>Statuses where the deadline clock still matters.</summary>
    public static readonly IReadOnlySet<string> Open = new HashSet<string>
    {
        Received, Parsed, AwaitingDocs, Preparing, Filed,
    };

    /// <summary>Statuses the team is actively working on.</summary>
    public static readonly IReadOnlySet<string> Active = new HashSet<string>
    {
        Received, Parsed, AwaitingDocs, Preparing,
    };
}
