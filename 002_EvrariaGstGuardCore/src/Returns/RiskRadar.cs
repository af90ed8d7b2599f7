using System.Text.Json.Nodes;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// Detection logic in the app itself, not on the website that shows it.
/// Flags what is certain from the returns and due dates in hand: ITC in
/// GSTR-3B beyond what GSTR-2B offers, tax declared in GSTR-1 exceeding
/// GSTR-3B, and returns past their due date.
/// </summary>
public sealed class RiskRadar
{
    // Deliberately small. A gap inside the rounding line of a month's
    // totals is not worth an alert.
    public const decimal Tolerance = 1_000m;

    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;
    private readonly ReturnsStore _returns;
    private readonly ILogger _log;

    public RiskRadar(DataPaths paths, LeaseLock locks, ReturnsStore returns, ILogger log)
    {
        _paths = paths;
        _locks = locks;
        _returns = returns;
        _log = log;
    }

    private string File(string gstin) => Path.Combine(_paths.ClientDir(gstin), "risks.json");

    // Per-head total off a table of taxable / IGST / CGST / SGST / cess rows
    // (GSTR-2B and the GSTR-3B "ITC available" table use the same shape).
    private static decimal Tax(JsonNode? o) =>
        new[] { "iamt", "camt", "samt", "csamt" }.Sum(k => Num(o?[k]));

    /// <summary>
    /// Missing or unparsable amounts count as zero, so one bad field lowers a head total instead of
    /// failing the month. Invariant culture makes "1,234.50" parse the same whatever the PC's
    /// locale.
    /// </summary>
    private static decimal Num(JsonNode? n) =>
        n != null && decimal.TryParse(n.ToString(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>The year's months in order, from stored snapshots only.</summary>
    public IReadOnlyList<MonthFigures> Monthly(string gstin, string fy)
    {
        var byPeriod = _returns.Load(gstin, fy);
        return Periods.FyMonths(fy).Select(p =>
        {
            byPeriod.TryGetValue(p, out var per);
            // A period with no snapshot gets an empty map, so every figure below comes out null
            // and Compute skips that month instead of reading it as zero.
            per ??= new Dictionary<string, JsonNode>();
            RoleStatus? role = per.TryGetValue("rolestatus", out var rs) ? RoleStatus.Parse(rs) : null;
            var gstr3b = per.TryGetValue("gstr3b", out var g3) ? g3["data"] : null;
            var autoPop = per.TryGetValue("gstr3b_auto", out var ap) ? ap["data"]?["r3bautopop"]?["liabitc"] : null;
            // The pre-populated 3B's eligible ITC is what GSTR-2B offers; the filed 3B's is the claim.
            decimal? itc2B = (autoPop?["elgitc"] as JsonObject)?.Where(kv => kv.Key.StartsWith("itc4a", StringComparison.Ordinal))
                .Sum(kv => Tax(kv.Value?["subtotal"]));
            decimal? itc3B = (gstr3b?["itc_elg"]?["itc_avl"] as JsonArray)?.Sum(n => Tax(n));
            var cell = autoPop?["sup_details"]?["osup_3_1a"];
            // Null rather than 0 when the cell is absent, so a missing pre-populate never reads as
            // a zero liability.
            decimal? outward = cell is null ? null : Tax(cell["subtotal"]);
            var declared = gstr3b?["sup_details"];
            decimal? liability = declared is null ? null : Tax(declared["osup_det"]);
            // A quarterly filer's months other than the quarter-end; Compute never reports these
            // as overdue.
            bool qrmpGap = role?.Filer == "Q" && !Periods.IsQuarterEnd(p);
            return new MonthFigures(p, Periods.Label(p), role is not null, qrmpGap, role?.Filer,
                DueFor("GSTR1", role), DueFor("GSTR3B", role), outward, liability, itc2B, itc3B);
        }).ToList();
    }

    /// <summary>
    /// Bands are 5,00,000 and up for high, 50,000 up to that for medium, and below that for low.
    /// For example, a gap of 60,000 is medium.
    /// </summary>
    private static string SeverityFor(decimal amt) => amt >= 500_000m ? "high" : amt >= 50_000m ? "medium" : "low";

    /// <summary>
    /// Pure detection over figures already in hand, so it is testable without
    /// a portal or a store.
    /// </summary>
    public static List<Risk> Compute(IReadOnlyList<MonthFigures> rows, DateOnly today)
    {
        var risks = new List<Risk>();

        // Tolerance is checked per month and with a strict ">", so a gap of exactly 1,000 is not
        // flagged. Twelve months of 900 each add nothing.
        var itcExcess = rows
            .Where(r => r.Itc3b is { } a && r.Itc2b is { } b && a - b > Tolerance)
            .Select(r => new RiskMonth
            {
                Period = r.Period, Label = r.PeriodLabel, Months = r.MonthsCovered,
                A = r.Itc3b!.Value, B = r.Itc2b!.Value, Gap = r.Itc3b.Value - r.Itc2b.Value,
            })
            .ToList();
        if (itcExcess.Count > 0)
        {
            // Severity uses the exact sum and only Amount is rounded, so a total of 49,999.60
            // shows as 50,000 yet stays "low".
            var total = itcExcess.Sum(m => m.Gap);
            risks.Add(new Risk
            {
                Kind = "itc_excess",
                Amount = Math.Round(total),
                Severity = SeverityFor(total),
                Months = itcExcess,
            });
        }

        var liabilityShort = rows
            .Where(r => r.Liab1 is { } a && r.Liab3b is { } b && a - b > Tolerance)
            .Select(r => new RiskMonth
            {
                Period = r.Period, Label = r.PeriodLabel, Months = r.MonthsCovered,
                A = r.Liab1!.Value, B = r.Liab3b!.Value, Gap = r.Liab1.Value - r.Liab3b.Value,
            })
            .ToList();
        if (liabilityShort.Count > 0)
        {
            var total = liabilityShort.Sum(m => m.Gap);
            risks.Add(new Risk
            {
                Kind = "liability_short",
                Amount = Math.Round(total),
                Severity = SeverityFor(total),
                Months = liabilityShort,
            });
        }

        var overdue = new List<RiskMonth>();
        foreach (var r in rows)
        {
            if (r.QrmpGap) continue;
            foreach (var (rt, due) in new[] { ("GSTR-1", r.Gstr1), ("GSTR-3B", r.Gstr3b) })
            {
                // Skipped when the status is "FIL", when no due date is known, or when the due
                // date is today or later. Only a date strictly before today counts.
                if (due is not { } dv || dv.status == "FIL" || dv.when is not { } d || d >= today) continue;
                overdue.Add(new RiskMonth { Period = r.Period, Label = r.PeriodLabel, Return = rt, Due = d, Months = r.MonthsCovered });
            }
        }
        if (overdue.Count > 0)
        {
            // This counts months covered, not returns, so two unfiled quarterly GSTR-3B returns
            // make 6 and the risk becomes "high".
            var unfiled3B = overdue.Where(m => m.Return == "GSTR-3B").Sum(m => m.Months);
            risks.Add(new Risk
            {
                Kind = "not_filed",
                Severity = unfiled3B >= 6 ? "high" : "deadline",
                Months = overdue,
                Unfiled3bMonths = unfiled3B,
            });
        }

        return risks;
    }

    /// <summary>
    /// "3 quarters and 1 month" over the periods a risk covers, so the
    /// sentences below stay plain English for quarterly filers too.
    /// </summary>
    public static string PeriodCount(IEnumerable<RiskMonth> months)
    {
        var list = months.ToList();
        // A period covering 3 months counts as a quarter and anything else as a month. Each period
        // counts once, so an overdue GSTR-1 and GSTR-3B for the same month give "1 month".
        int q = list.Where(x => x.Months == 3).Select(x => x.Period).Distinct().Count();
        int m = list.Where(x => x.Months != 3).Select(x => x.Period).Distinct().Count();
        static string Part(int n, string w) => $"{n} {w}{(n == 1 ? "" : "s")}";
        var parts = new[] { q > 0 ? Part(q, "quarter") : null, m > 0 ? Part(m, "month") : null }.Where(x => x != null);
        var s = string.Join(" and ", parts);
        // An empty input gives "0 months" rather than an empty string.
        return string.IsNullOrEmpty(s) ? "0 months" : s;
    }

    /// <summary>
    /// Plain-English explanation, the likely cause on the taxpayer's side
    /// (they cannot see the counterparty's filing), and what to do.
    /// </summary>
    public static RiskFix Suggestion(Risk r) => r.Kind switch
    {
        "itc_excess" => new RiskFix(
            "ITC claimed in GSTR-3B is more than GSTR-2B",
            $"In {PeriodCount(r.Months)} the ITC claimed in GSTR-3B is {Money.Short(r.Amount)} more than the ITC available in GSTR-2B. Usually the supplier " +
            "has not filed GSTR-1 for those invoices, or filed it late, or the invoice is in the books but not on the portal.",
            new[]
            {
                "Reconcile purchase invoices of these months with GSTR-2B (Purchases vs GSTR-2B) and list the missing invoices by supplier.",
                "Ask those suppliers to file or amend GSTR-1.",
                "For invoices still missing, reverse the ITC in the next GSTR-3B (with interest if utilised) and re-claim when it appears in GSTR-2B.",
            },
            "Sec 16(2)(aa) and Rule 36(4): ITC only when the invoice appears in GSTR-2B. A typical trigger for ASMT-10 / DRC-01A."),

        "liability_short" => new RiskFix(
            "Tax in GSTR-1 is more than tax paid in GSTR-3B",
            $"In {PeriodCount(r.Months)} the tax on outward supplies reported in GSTR-1 is {Money.Short(r.Amount)} more than declared in GSTR-3B.",
            new[]
            {
                "Check for invoices reported in GSTR-1 but missed in GSTR-3B, and for credit notes or amendments shown in different months.",
                "If tax was short-paid, pay the difference through the next GSTR-3B or DRC-03 with interest u/s 50.",
                "Keep the reconciliation on file to answer an ASMT-10 quickly.",
            },
            "Sec 37 and 39 (returns must match); Sec 50 (interest). A typical trigger for ASMT-10 and Sec 73 demand."),

        _ => new RiskFix(
            "Returns not filed",
            $"{r.Months.Count} return(s) are past their due date" + (r.Unfiled3bMonths >= 6
                ? $"; GSTR-3B has not been filed for {(r.Months.Any(x => x.Months == 3) ? $"{r.Unfiled3bMonths / 3} quarters ({r.Unfiled3bMonths} months)" : $"{r.Unfiled3bMonths} months")}."
                : "."),
            (r.Unfiled3bMonths >= 6
                ? new[] { "File the pending returns, oldest first, with late fee and interest.", "Six months of non-filing allows cancellation of registration (REG-17): file now and keep proof ready." }
                : new[] { "File the pending returns, oldest first, with late fee and interest." }),
            "Sec 39 and 47 (late fee), Sec 50 (interest), Sec 29(2)(c) (cancellation for non-filing), Sec 46 (GSTR-3A notice)."),
    };

    public IReadOnlyList<Risk> List(string gstin)
    {
        // Both a null read and a file that fails to parse come back as an empty list.
        try { return AtomicFile.ReadJson<List<Risk>>(File(gstin)) ?? new List<Risk>(); }
        catch (System.Text.Json.JsonException e)
        {
            _log.Warning(e, "risks: damaged file for {Gstin}", gstin);
            return new List<Risk>();
        }
    }

    /// <summary>
    /// Recomputes a client's financial-year risks and merges them with what
    /// was already there, keeping statuses (accepted, dismissed) and first-
    /// seen dates. A risk that no longer holds moves to "resolved" rather
    /// than disappearing, so the record of what was caught and how it was
    /// answered survives. Detection runs here in the app, never on the
    /// website that shows it.
    /// </summary>
    public IReadOnlyList<Risk> Recompute(string gstin, string fy, DateOnly today)
    {
        // Detection runs before the lock is taken. The lock then covers only the read, merge and
        // write of risks.json, and Decide uses the same key.
        var found = Compute(Monthly(gstin, fy), today);
        var result = new List<Risk>();
        var guard = _locks.Run("risks-" + gstin, "Risk Radar", () =>
        {
            var all = List(gstin).ToList();
            var now = DateTime.UtcNow;
            foreach (var f in found)
            {
                // There is one risk per kind per financial year, matching the Id built below. The
                // file holds every year for the client, so each match is filtered by fy.
                var existing = all.FirstOrDefault(r => r.Fy == fy && r.Kind == f.Kind);
                if (existing is null)
                {
                    existing = new Risk { Id = fy + "-" + f.Kind, Gstin = gstin, Fy = fy, Kind = f.Kind, FirstSeenUtc = now };
                    all.Add(existing);
                }
                existing.Amount = f.Amount;
                existing.Severity = f.Severity;
                existing.Months = f.Months;
                existing.Unfiled3bMonths = f.Unfiled3bMonths;
                // A risk that is back to being a problem reopens even if it
                // was resolved; accepted/dismissed ones keep their status.
                if (existing.Status == "resolved") existing.Status = "open";
                existing.UpdatedAtUtc = now;
            }
            // Only open risks move to resolved. An accepted or dismissed risk that no longer holds
            // keeps its status.
            foreach (var r in all.Where(r => r.Fy == fy && r.Status == "open" && found.All(g => g.Kind != r.Kind)))
            {
                r.Status = "resolved";
                r.UpdatedAtUtc = now;
            }
            AtomicFile.WriteJson(File(gstin), all);
            result.AddRange(all.Where(r => r.Fy == fy));
        }, TimeSpan.FromSeconds(10));
        if (!guard.Acquired)
            _log.Warning("risks: could not lock {Gstin} to recompute", gstin);
        // This is empty when the lock was not acquired within 10 seconds.
        return result;
    }

    /// <summary>
    /// Records the team member's decision on one risk: accepted (real, here
    /// is the replying step), dismissed (false alarm, with a required reason)
    /// or reopened.
    /// </summary>
    public string? Decide(string gstin, string riskId, string action, string? note, string? actor)
    {
        // "reopen" goes straight to "open", and a later Recompute can move the risk to "resolved"
        // if it no longer holds.
        var to = action switch { "accept" => "accepted", "dismiss" => "dismissed", "reopen" => "open", _ => null };
        if (to is null) return "Unknown action.";
        if (to == "dismissed" && string.IsNullOrWhiteSpace(note))
            return "A dismissal needs a reason; it is kept in the record.";
        // Null means success, and any other value is a message for the user.
        string? error = null;
        var guard = _locks.Run("risks-" + gstin, "Risk Radar", () =>
        {
            var all = List(gstin).ToList();
            var r = all.FirstOrDefault(x => x.Id == riskId);
            if (r is null) { error = "That risk is no longer on the list."; return; }
            r.Status = to;
            // A blank note leaves the earlier note in place, which keeps the reason given for a
            // dismissal.
            if (!string.IsNullOrWhiteSpace(note)) r.Note = note!.Trim();
            r.DecidedBy = actor;
            r.DecidedAtUtc = r.UpdatedAtUtc = DateTime.UtcNow;
            AtomicFile.WriteJson(File(gstin), all);
        }, TimeSpan.FromSeconds(5));
        return guard.Acquired ? error : "Another PC is updating this client's risks. Try again in a moment.";
    }

    private static (string, DateOnly?)? DueFor(string ty, RoleStatus? role) =>
        role?.Returns.TryGetValue(ty, out var v) == true ? v : null;
}
