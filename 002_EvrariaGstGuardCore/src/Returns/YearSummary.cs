/*
 * Turns one taxpayer's stored GST return documents for a financial year into per-month figures and
 * a list of plain-language findings. Build loads every stored document for the year, then walks
 * the year's periods in order, filling a MonthSummary from the rolestatus, gstr3b, gstr3b_auto and
 * gstr2b documents where each is present. It also carries an estimated ITC balance from one 3B
 * month to the next. BuildInsights then reads the finished months to add warnings, problems and
 * notes. The yearly totals are not stored; each read sums the months again.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// The year as a bookkeeper reads it: twelve filing months, the money in each and
/// what it costs. Every figure is a month’s own return as filed.
/// </summary>
public sealed class YearSummary
{
    /// <summary>
    /// The order matches the four-slot head arrays filled in Build: index 0 is IGST, 1 CGST, 2 SGST
    /// and 3 Cess.
    /// </summary>
    public static readonly string[] Heads = ["IGST", "CGST", "SGST", "Cess"];
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Fy { get; init; } = "";
    public string? Filer { get; init; }
    public DateTime? LastFetchedUtc { get; init; }
    public List<MonthSummary> Months { get; } = [];
    public List<Insight> Insights { get; } = [];

    public decimal OutwardTaxable => Months.Sum(m => m.OutwardTaxable);
    public decimal Liability => Months.Sum(m => m.Liability);
    public decimal LiabilityIgst => Months.Sum(m => m.LiabilityIgst);
    public decimal LiabilityCgstSgst => Months.Sum(m => m.LiabilityCgstSgst);
    public decimal Itc2B => Months.Sum(m => m.Itc2B);
    public decimal Itc3B => Months.Sum(m => m.Itc3B);
    public decimal PaidFromItc => Months.Sum(m => m.PaidFromItc);
    public decimal PaidInCash => Months.Sum(m => m.PaidInCash);
    public int Docs2B => Months.Sum(m => m.Docs2B);
    /// <summary>
    /// This counts distinct suppliers across the whole year, so it is not the sum of the monthly
    /// counts; a supplier seen in three months counts once here. Only Build sets it.
    /// </summary>
    public int Suppliers2B { get; private set; }

    /// <summary>True when anything in the twelve months is on disk.</summary>
    public bool AnyData => Months.Any(m => m.Synced);

    // ---------------------------------------------------------------------

    /// <summary>
    /// Builds from the store's month folders. Missing pieces stay missing — the
    /// caller decides how much of an empty month is worth saying.
    /// </summary>
    public static YearSummary Build(ReturnsStore store, string gstin, string fy,
        DateOnly today)
    {
        // The outer key is the period and the inner key is the document name, such as "gstr3b".
        Dictionary<string, Dictionary<string, JsonNode>> stored = store.Load(gstin, fy);
        var y = new YearSummary { Fy = fy, Filer = store.Filer(gstin),
                                  LastFetchedUtc = store.LastFetchedUtc(gstin, fy) };

        var suppliers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The running ITC balance, updated only in months that have a 3B return.
        decimal carry = 0;

        // The carry chain and the empty-month run in BuildInsights both depend on the order these
        // periods come in.
        foreach (string p in Periods.FyMonths(fy))
        {
            var m = new MonthSummary { Period = p };
            // A period with nothing stored gets an empty map, so every lookup below fails and the
            // month keeps Synced false and zero figures.
            stored.TryGetValue(p, out var docs);
            docs ??= new();

            if (docs.TryGetValue("rolestatus", out var rs))
            {
                m.Synced = true;
                RoleStatus role = RoleStatus.Parse(rs);
                // Marks a quarterly filer's month that is not a quarter end; BuildInsights skips
                // such months when looking for overdue returns.
                m.QrmpGap = role.Filer == "Q" && !Periods.IsQuarterEnd(p);
                if (role.Returns.TryGetValue("GSTR1", out var r1))
                {
                    // Listed is set even when the status is not "FIL", so an unfiled return still
                    // counts as listed and can be reported as overdue.
                    m.Gstr1Listed = true; m.Gstr1Filed = r1.Status == "FIL"; m.Gstr1Due = r1.Due;
                }
                if (role.Returns.TryGetValue("GSTR3B", out var r3))
                {
                    m.Gstr3bListed = true; m.Gstr3bFiled = r3.Status == "FIL"; m.Gstr3bDue = r3.Due;
                }
            }

            // If "data" is missing or is not an object, Has3B stays false and the month takes no
            // part in the ITC chain.
            if (docs.TryGetValue("gstr3b", out var gstr3b)
                && gstr3b["data"] is JsonObject b)
            {
                m.Has3B = true;
                if (b["sup_details"] is JsonObject sup)
                {
                    foreach (var (section, node) in sup)
                    {
                        if (node is not JsonObject s) continue;
                        // Only these two sections add taxable value, but every section adds its
                        // tax to the liability.
                        if (section is "osup_det" or "osup_zero")
                            m.OutwardTaxable += Num(s["txval"]);
                        m.LiabilityIgst += Num(s["iamt"]);
                        m.LiabilityCgstSgst += Num(s["camt"]) + Num(s["samt"]);
                        m.LiabilityCess += Num(s["csamt"]);
                    }
                }

                string[] keys = ["iamt", "camt", "samt", "csamt"];
                // The net ITC figure is used when present. Otherwise the itc_avl rows are summed
                // head by head; rows with iamt 100 and 50 give 150 in slot 0.
                if (b["itc_elg"]?["itc_net"] is JsonObject net)
                {
                    for (int i = 0; i < 4; i++)
                        m.Itc3BHeads[i] = Num(net[keys[i]]);
                }
                else if (b["itc_elg"]?["itc_avl"] is JsonArray avl3)
                {
                    for (int i = 0; i < 4; i++)
                        m.Itc3BHeads[i] = avl3.Sum(x => Num(x?[keys[i]]));
                }
                m.Itc3B = m.Itc3BHeads.Sum();

                if (b["tt_val"] is JsonObject tt)
                {
                    m.PaidFromItc = Num(tt["tt_itc_pd"]);
                    m.PaidInCash = Num(tt["tt_csh_pd"]);
                }
            }

            // GSTR-1's own tax and filing date come from GSTR-3B-AUTO.
            if (docs.TryGetValue("gstr3b_auto", out var autoPop)
                && autoPop["data"]?["r3bautopop"] is JsonObject a)
            {
                // 3B-AUTO’s date is DD/MM/YYYY.
                if (Periods.Dmy(a["r1fildt"]?.ToString()) is { } fd)
                {
                    // This block runs after rolestatus, so a parsed filing date marks GSTR-1 as
                    // filed even if rolestatus gave another status.
                    m.Gstr1FiledOn = fd; m.Gstr1Filed = true;
                }
                // Liability1 stays null when the subtotal is absent, and BuildInsights then skips
                // the GSTR-1 against 3B comparison.
                if (a["liabitc"]?["sup_details"]?["osup_3_1a"]?["subtotal"] is JsonObject tp)
                    m.Liability1 = Num(tp["iamt"]) + Num(tp["camt"]) + Num(tp["samt"]) + Num(tp["csamt"]);
            }

            if (docs.TryGetValue("gstr2b", out var gstr2b))
            {
                m.Has2B = true;
                List<InvoiceRow> rows = Gstr2b.Parse(gstr2b, p);
                m.Docs2B = rows.Count;
                // A distinct count for this month only; the yearly set is filled in the loop
                // below.
                m.Suppliers2B = rows.Select(r => r.Gstin).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                foreach (InvoiceRow r in rows)
                    suppliers.Add(r.Gstin);
                // ITCSUMM when the portal sent it, else the same thing read off rows.
                if ((gstr2b["data"] ?? gstr2b)?["itcsumm"]?["itcavl"] is JsonObject avl)
                {
                    // Sign by section: othersup counts against the total.
                    string[] cols = ["igst", "cgst", "sgst", "cess"];
                    foreach (var (section, v) in avl)
                    {
                        // With b2b igst 1000 and othersup igst 200, slot 0 becomes 800.
                        int sign = section == "othersup" ? -1 : 1;
                        for (int i = 0; i < 4; i++)
                            m.Itc2BHeads[i] += sign * HeadSum(v, cols[i]);
                    }
                }
                else
                    foreach (InvoiceRow r in rows.Where(r => !r.ItcAvailable.Equals("N", StringComparison.OrdinalIgnoreCase)))
                    {
                        // This fallback sums the rows not marked "N", using the same head order as
                        // the ITCSUMM path.
                        m.Itc2BHeads[0] += r.Igst; m.Itc2BHeads[1] += r.Cgst;
                        m.Itc2BHeads[2] += r.Sgst; m.Itc2BHeads[3] += r.Cess;
                    }
                m.Itc2B = m.Itc2BHeads.Sum();
            }

            // Estimated ITC balance, month to month: only 3B months feed the chain,
            // and the opening balance before the first of them is unknown.
            if (m.Has3B)
            {
                // Clamped at zero. For example, a carry of 500 plus 300 claimed, less 1000 used,
                // gives 0 rather than -200.
                carry = Math.Max(0, carry + m.Itc3B - m.PaidFromItc);
                m.ItcBalanceEst = carry;
            }

            y.Months.Add(m);
        }

        y.Suppliers2B = suppliers.Count;
        // This runs only after every month is filled, because the findings compare across months.
        y.BuildInsights(today);
        return y;
    }

    // ---------------------------- insights ---------------------------------

    private void BuildInsights(DateOnly today)
    {
        // gaps below ₹1 are rounding
        foreach (MonthSummary m in Months.Where(m => m.Has2B && m.Has3B && Math.Abs(m.ItcGap) >= 1))
            Insights.Add(m.ItcGap > 0
                ? new Insight($"{Mon(m)}: {Money.Short(m.ItcGap)} of 2B ITC not claimed in 3B", "warn", m.Period)
                : new Insight($"{Mon(m)}: 3B claims {Money.Short(-m.ItcGap)} more ITC than 2B", "problem", m.Period));

        // QRMP: only quarter-end months are due
        foreach (MonthSummary m in Months.Where(m => !m.QrmpGap && m.Gstr1Listed && !m.Gstr1Filed && m.Gstr1Due < today))
            Insights.Add(new Insight($"{Mon(m)}: GSTR-1 not filed (due {m.Gstr1Due!.Value.ToString("dd MMM", Inv)})", "problem", m.Period));
        // A missing due date makes the lifted comparison false, so a month with no due date is
        // never reported as overdue; the GSTR-1 check above works the same way.
        foreach (MonthSummary m in Months.Where(m => !m.QrmpGap && m.Gstr3bListed && !m.Gstr3bFiled && m.Gstr3bDue < today))
            Insights.Add(new Insight($"{Mon(m)}: GSTR-3B not filed (due {m.Gstr3bDue!.Value.ToString("dd MMM", Inv)})", "problem", m.Period));

        // This is flagged in one direction only: GSTR-1 tax above 3B by more than the tolerance.
        foreach (MonthSummary m in Months.Where(m => m.Liability1 is { } l && m.Has3B && l - m.Liability > RiskRadar.Tolerance))
            Insights.Add(new Insight($"{Mon(m)}: GSTR-1 tax {Money.Short(m.Liability1!.Value - m.Liability)} more than 3B", "problem", m.Period));

        // Only the latest 3B month is reported, because its balance already carries the months
        // before it.
        MonthSummary? latest = Months.LastOrDefault(m => m.Has3B);
        if (latest is not null && latest.ItcBalanceEst >= 1)
            Insights.Add(new Insight($"{Money.Short(latest.ItcBalanceEst)} ITC left after {Mon(latest)} (estimate)", "good", latest.Period));

        // This is the leading run of synced, inactive months, stopping at the first unsynced or
        // active month. A full run of twelve adds no message.
        List<MonthSummary> empty = Months.TakeWhile(m => m.Synced && !m.Active).ToList();
        if (empty.Count > 0 && empty.Count < 12)
            Insights.Add(new Insight(
                $"No returns on the portal for {Mon(empty[0])}–{Mon(empty[^1])}", "info", null));
    }

    /// <summary>
    /// A three-letter month name in the invariant culture, so the text does not depend on the
    /// machine's locale.
    /// </summary>
    private static string Mon(MonthSummary m) => m.Month.ToString("MMM", Inv);

    /// <summary>
    /// Reads the key directly if it holds a value; otherwise it sums the key across nested objects.
    /// For example, {"a":{"igst":10},"b":{"igst":5}} gives 15.
    /// </summary>
    private static decimal HeadSum(JsonNode? sec, string key)
    {
        if (sec is not JsonObject o) return 0;
        if (o[key] is JsonValue) return Num(o[key]);
        return o.Where(kv => kv.Value is JsonObject).Sum(kv => HeadSum(kv.Value, key));
    }

    /// <summary>
    /// A missing or unparseable value counts as 0 instead of throwing. NumberStyles.Number accepts
    /// a sign and group separators, so "1,234.50" reads as 1234.50.
    /// </summary>
    private static decimal Num(JsonNode? n) =>
        n is not null && decimal.TryParse(n.ToString(), System.Globalization.NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal d) ? d : 0;
}
