using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// The notices & orders endpoints of the portal: one JSON list of notices and orders, a PDF per notice,
/// and the supporting documents a notice carries, whose ids come from that same JSON.
/// </summary>
public static class NoticeEndpoints
{
    private static string NoticesPage(GstPortalClient p) => p.Hosts.Services + "/services/auth/notices";

    /// <summary>The GSTIN signed in to the portal.</summary>
    public static async Task<string?> SignedInGstinAsync(GstPortalClient p, CancellationToken ct = default)
    {
        var us = await p.GetJsonAsync(p.Hosts.Services + "/services/api/ustatus",
            p.Hosts.Services + "/services/auth/fowelcome", ct);
        var gstin = us?["gstin"]?.ToString();
        // A blank GSTIN gives null; otherwise it is trimmed and upper-cased so it compares the
        // same as stored GSTINs.
        return string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant();
    }

    /// <summary>Every notice and order on the portal.</summary>
    public static async Task<List<JsonObject>> ListAsync(GstPortalClient p, CancellationToken ct = default)
    {
        // Opens the notices page before asking for the list; the list POST names that same page as
        // its referrer.
        await p.OpenPageAsync(NoticesPage(p), ct);
        var node = await p.PostJsonAsync(p.Hosts.Services + "/services/auth/api/get/notices",
            new { onLoad = true }, NoticesPage(p), ct: ct);
        // Anything but a JSON array, including null, throws, so a changed response is never read
        // as an empty list.
        if (node is not JsonArray arr) throw new PortalException(
            "The notices list came back in an unexpected shape; the portal may have changed.");
        // Entries that are not JSON objects are dropped.
        return arr.OfType<JsonObject>().ToList();
    }

    /// <summary>The notice as a portal item (no PDF yet).</summary>
    public static PortalItem ToItem(JsonObject r)
    {
        var form = FormFor(r);
        // HasFile needs both docId and applnId because the PDF address is built from both.
        var item = new PortalItem
        {
            PortalRef = S(r, "noticeOrderId"),
            FormRaw = form,
            ReferenceNo = S(r, "noticeOrderId"),
            IssueDate = Dmy(S(r, "dtOfIssue")),
            DueDate = Dmy(S(r, "dueDate")),
            Description = string.Join(" · ",
                new[] { S(r, "descr"), S(r, "issuedBy") is { Length: > 0 } by ? "Issued by: " + by : "" }
                    .Where(s => s.Length > 0)),
            Amount = Amount(S(r, "amount")),
            Kind = S(r, "type") == "Order" ? "order" : "notice",
            Informational = IsInformational(r),
            HasFile = S(r, "docId").Length > 0 && S(r, "applnId").Length > 0
        };
        item.FormType = Notices.NoticeTypes.Normalize(item.FormRaw);
        // CNREG attachments are fetched by AttachmentsAsync, so only other notices get this note.
        if (r["suppDcxTxofr"] is JsonArray sd && sd.Count > 0 && S(r, "applnCd") != "CNREG")
            item.Notes.Add($"{sd.Count} attachment(s) on the portal not downloaded: open the notice on the portal");
        if (r["addtnlDocs"] is JsonArray ad && ad.Count > 0)
            item.Notes.Add("Additional documents on the portal not downloaded: open the notice on the portal");
        // "As Applicable" fails Dmy, leaving DueDate null; the note tells staff where to find it.
        if (S(r, "dueDate").Contains("applicable", StringComparison.OrdinalIgnoreCase))
            item.Notes.Add("Due date shown as \"As Applicable\" on the portal: take it from the notice");
        return item;
    }

    /// <summary>The notice PDF; asked for again as a PDF if the first attempt fails.</summary>
    public static Task<PortalFile> DownloadAsync(GstPortalClient p, JsonObject r, CancellationToken ct = default)
        => GetFileWithRetryAsync(p,
            $"{p.Hosts.Services}/document/{Uri.EscapeDataString(S(r, "docId"))}/{Uri.EscapeDataString(S(r, "applnId"))}",
            "The notice PDF", ct);

    /// <summary>The supporting documents a registration notice (CNREG) carries.</summary>
    public static async Task<List<(PortalFile File, string Label)>> AttachmentsAsync(GstPortalClient p,
        JsonObject r, CancellationToken ct = default)
    {
        var outList = new List<(PortalFile, string)>();
        bool register = S(r, "applnCd") == "CNREG";
        // applnId is required because it is sent as the draftId.
        if (register && S(r, "applnId").Length > 0 && r["suppDcxTxofr"] is JsonArray supp)
        {
            foreach (var d in supp.OfType<JsonObject>())
            {
                string docId = S(d, "id");
                // Entries with no id cannot be fetched and are skipped.
                if (docId.Length == 0) continue;
                string label = S(d, "docName") is { Length: > 0 } nm ? nm : "Attachment";
                var f = await GetFileWithRetryAsync(p,
                    $"{p.Hosts.Services}/downloadhb/download/new?docId={Uri.EscapeDataString(docId)}&mod=REG-ORDR-SUPP&draftId={Uri.EscapeDataString(S(r, "applnId"))}",
                    label, ct);
                // The file name is the portal's own name, else docName, else
                // attachment_{docId}.pdf.
                outList.Add((f with { FileName = f.FileName ?? (S(d, "docName") is { Length: > 0 } n ? n : $"attachment_{docId}.pdf") }, label));
            }
        }
        return outList;
    }

    /// <summary>
    /// For a notice to a return defaulter (APL3A), fills the return period and a plain description from the
    /// GSTR-3A summary (<c>returns/auth/api/gstr3a/summary</c>).
    /// </summary>
    public static async Task EnrichAsync(GstPortalClient p, JsonObject r, PortalItem item, CancellationToken ct = default)
    {
        // Only APL3A notices with a defaulter id are looked up; others keep the item as ToItem
        // built it.
        if (S(r, "applnCd") != "APL3A" || S(r, "appDefId").Length == 0) return;
        var j = await p.GetJsonAsync(
            $"{p.Hosts.Returns}/returns/auth/api/gstr3a/summary?defaulter_id={Uri.EscapeDataString(S(r, "appDefId"))}&order_id={Uri.EscapeDataString(S(r, "noticeOrderId"))}",
            p.Hosts.Returns + "/returns/auth/gstr3a", ct);
        var data = j?["data"] as JsonObject;
        // Without a data object the item is left unchanged.
        if (data is null) return;
        // A missing return type is taken as 3B, giving GSTR-3B.
        string period = S(data, "ret_period"), ret = S(data, "retTyp") is { Length: > 0 } rt ? rt : "3B";
        item.TaxPeriod = period;
        // Replaces the description built in ToItem.
        item.Description = $"Notice to return defaulter u/s 46: GSTR-{ret} for {(period.Length > 0 ? period : "the period")} not filed. File the return within 15 days.";
    }

    /// <summary>The case-folder note if the GSTIN has any case folders on the portal, otherwise null.</summary>
    public static async Task<string?> CaseFoldersAsync(GstPortalClient p, string gstin, CancellationToken ct = default)
    {
        var node = await p.PostJsonAsync(p.Hosts.Services + "/litserv/auth/api/case/task/get",
            new { gstIn = gstin }, NoticesPage(p), forXhr: true, ct: ct);
        // A non-empty array or object counts as case folders, and so does any other non-null
        // value. Null, [] and {} count as none.
        bool any = node is JsonArray arr ? arr.Count > 0 : node is JsonObject o ? o.Count > 0 : node is not null;
        return any ? CaseFolderNote : null;
    }

    public const string CaseFolderNote =
        "This client has case folders on the portal (e.g. ASMT-10 / DRC-01 proceedings). Their notices and orders are in the list above; replies, hearing dates and documents inside a case folder are only on the portal, so open the case there.";

    private static async Task<PortalFile> GetFileWithRetryAsync(GstPortalClient p, string url,
        string label, CancellationToken ct)
    {
        // Only a PortalException triggers the retry; other exceptions and cancellation pass
        // straight through.
        try { return await p.GetFileAsync(url, NoticesPage(p), ct: ct); }
        catch (PortalException)
        {
            try
            {
                // The second attempt asks for a PDF only, with a browser-style Accept header.
                return await p.GetFileAsync(url, NoticesPage(p), pdfOnly: true,
                    accept: "text/html,application/xhtml+xml,application/xml;q=0.9,application/pdf,*/*;q=0.8", ct: ct);
            }
            catch (PortalException ex) { throw new PortalException(label + ": " + ex.Message, ex.HttpStatus); }
        }
    }

    /// <summary>dd/MM/yyyy (the portal's own format) to a date.</summary>
    internal static DateOnly? Dmy(string s)
    {
        // Either / or - is accepted as the separator, and only the start is matched, so trailing
        // text such as a time is ignored. An impossible day like 31/02 fails the parse and gives
        // null.
        var m = Regex.Match(s ?? "", @"^(\d{2})[/-](\d{2})[/-](\d{4})");
        return m.Success && DateOnly.TryParseExact($"{m.Groups[3]}-{m.Groups[2]}-{m.Groups[1]}", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    internal static decimal? Amount(string s)
    {
        // Strips ₹, commas and spaces, so "₹ 1,25,000.50" becomes 125000.50. Empty or NA gives
        // null.
        string clean = Regex.Replace(s ?? "", @"[₹,\s]", "");
        if (clean.Length == 0 || clean.Equals("NA", StringComparison.OrdinalIgnoreCase)) return null;
        return decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>The form the staff see: GSTR-3A for a return defaulter notice, REG-17 for a registration
    /// notice, otherwise the portal's description or, failing that, its code.</summary>
    internal static string FormFor(JsonObject r) => (S(r, "applnCd"), S(r, "type")) switch
    {
        ("APL3A", _) => "GSTR-3A",
        ("CNREG", "Notice") => "REG-17",
        _ => S(r, "descr") is { Length: > 0 } d ? d : S(r, "applnCd")
    };

    /// <summary>An approved order for an amendment, approval or grant: nothing left to act on.</summary>
    internal static bool IsInformational(JsonObject r) => S(r, "type") == "Order" && S(r, "authStatus") == "APR"
        && Regex.IsMatch(S(r, "descr"), "amendment|approv|grant", RegexOptions.IgnoreCase);

    /// <summary>
    /// A missing property or a JSON null gives "". Numbers come back as their text, so Amount and
    /// Dmy accept either strings or numbers.
    /// </summary>
    private static string S(JsonObject o, string name)
        => o.TryGetPropertyValue(name, out var v) && v is not null ? v.ToString().Trim() : "";
}
