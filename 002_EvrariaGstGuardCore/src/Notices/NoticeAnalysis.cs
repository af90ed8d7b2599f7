using System.Text.RegularExpressions;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// The official side of a notice, taken from what the taxpayer actually filed. We do not
/// try to re-prove the whole thing (a DRC-01 can run to thousands of lines) — for each
/// category it recomputes the figure from returns we hold and puts it next to the
/// department's, so the CA sees where the two agree and where they do not.
/// </summary>
public static class NoticeAnalysis
{
    /// <summary>Interest at 18% p.a. on each month's amount from its GSTR-3B due date till today: sum(l x r x days/365).</summary>
    public static decimal InterestTill(IEnumerable<(string Period, string Label, decimal Liable)> months, DateOnly today)
        => Math.Round(months.Sum(m =>
            m.Liable * Rate * Math.Max(0, today.DayNumber - Periods.Gstr3bDue(m.Period).DayNumber) / 365));

    /// <summary>
    /// Sorts an issue by its description: ITC, liability, or anything else.
    /// </summary>
    public static string IssueType(string text)
    {
        // ITC is tested first, so a description matching both lists, such as "credit on outward
        // supplies", is sorted as ITC. The word "credit" alone is enough.
        if (Regex.IsMatch(text, @"\bitc\b|input tax|gstr-?2a|gstr-?2b|credit", RegexOptions.IgnoreCase))
            return "itc";
        if (Regex.IsMatch(text, @"gstr-?1|outward|liabilit|turnover|short.?pa(id|yment)|tax.*3b", RegexOptions.IgnoreCase))
            return "liability";
        return "other";
    }

    /// <summary>
    /// Uses FinancialYear when it is already in "2023-24" form. Otherwise it takes the first "20yy
    /// - yy" in TaxPeriod. With neither it returns null, and Analyse then checks nothing.
    /// </summary>
    public static string? NoticeFy(Notice n)
    {
        if (Regex.IsMatch(n.FinancialYear.Trim(), @"^\d{4}-\d{2}$"))
            return n.FinancialYear.Trim();
        var m = Regex.Match(n.TaxPeriod, @"(20\d{2})\s*-\s*(\d{2})");
        return m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : null;
    }

    /// <summary>
    /// Checks each issue of the notice against the returns held for its FY and suggests
    /// a position and an amount payable.
    /// </summary>
    public static NoticeAnalysisResult Analyse(Notice n, RiskRadar risks, ReturnsStore returns, PurchaseRecon recon,
        IReadOnlyList<ClientRequest> requests, DateOnly today)
    {
        // Worked out before the FY check, so it is returned even when no FY can be found.
        var strength = Strength(n, requests);
        var fy = NoticeFy(n);
        if (fy == null)
            return new NoticeAnalysisResult(null, false, null, 0, Array.Empty<IssueFinding>(), strength, null);

        var monthly = risks.Monthly(n.Gstin, fy);
        // A month counts only if GSTR-3B gives its ITC or liability. Returns count as synced when
        // any month does.
        var withData = monthly.Where(m => m.Itc3b != null || m.Liab3b != null).ToList();
        bool synced = withData.Count > 0;

        decimal Total(Func<MonthFigures, decimal?> pick) => withData.Sum(m => pick(m) ?? 0);

        // Invoice detail stays null if reconciliation is not ready or its files cannot be read.
        // The analysis goes on without it.
        ReconResult? invoices = null;
        try
        {
            var result = recon.Reconcile(n.Gstin, fy);
            if (result.Ready) invoices = result;
        }
        catch (IOException)
        {
        }

        var findings = new List<IssueFinding>();
        foreach (var issue in n.Issues.OrderBy(i => i.Seq))
        {
            string type = IssueType(issue.Description);
            var finding = new IssueFinding { Seq = issue.Seq, Type = type, Dept = issue.AmountTax };
            if (!synced || type == "other")
            {
                finding.Finding = type == "other"
                    ? "Not checked automatically: this kind of issue needs the CA's review."
                    : "Returns for FY " + fy + " are not synced yet.";
                findings.Add(finding);
                continue;
            }

            string figures;
            if (type == "itc")
            {
                // A lifted comparison is false when either figure is null, so .Value is only
                // reached on months holding both figures.
                finding.Months.AddRange(withData.Where(m => m.Itc3b - m.Itc2b > 0)
                    .Select(m => (m.Period, m.Label, m.Itc3b!.Value - m.Itc2b!.Value)));
                figures = $"ITC claimed in GSTR-3B for FY {fy} is {Money.Short(Total(m => m.Itc3b))}; ITC in GSTR-2B is {Money.Short(Total(m => m.Itc2b))}";
            }
            else
            {
                finding.Months.AddRange(withData.Where(m => m.Liab1 - m.Liab3b > 0)
                    .Select(m => (m.Period, m.Label, m.Liab1!.Value - m.Liab3b!.Value)));
                figures = $"Tax as per GSTR-1 for FY {fy} is {Money.Short(Total(m => m.Liab1))}; tax declared in GSTR-3B is {Money.Short(Total(m => m.Liab3b))}";
            }

            decimal gap = Math.Round(finding.Months.Sum(m => m.Amount));
            finding.ReturnsGap = gap;
            finding.Interest = InterestTill(finding.Months, today);
            decimal dept = finding.Dept;

            // Gaps up to 1,000 are treated as none, giving contest and nothing payable.
            if (gap <= 1000)
            {
                finding.SuggestedPosition = "contest";
                finding.SuggestedPayable = 0;
                finding.Finding = $"{figures}. The returns show no {(type == "itc" ? "excess ITC" : "short payment")}; the {Money.Short(dept)} raised is not supported by the returns.";
            }
            else if (dept > 0 && gap < dept * 0.95m)
            {
                // The position is partly when the returns show under 95% of the demand. A demand
                // of 100,000 with a gap of 90,000 suggests paying 90,000, while a gap of 96,000
                // falls to accept. A demand of 0 also falls to accept.
                finding.SuggestedPosition = "partly";
                finding.SuggestedPayable = gap;
                finding.Finding = $"{figures}. The returns show {Money.Short(gap)} (in {finding.Months.Count} month(s)), not {Money.Short(dept)}: {Money.Short(dept - gap)} is explained by the returns.";
            }
            else
            {
                finding.SuggestedPosition = "accept";
                // Pays the lesser of demand and gap, or the gap when the demand is 0. A demand of
                // 100,000 with a gap of 120,000 gives 100,000.
                finding.SuggestedPayable = Math.Round(Math.Min(dept > 0 ? dept : gap, gap));
                finding.Finding = $"{figures}. The returns show {Money.Short(gap)} in {finding.Months.Count} month(s), in line with the department.";
            }

            if (type == "itc" && invoices is not null)
            {
                var (count, tax) = invoices.Summary["books_only"];
                finding.Finding += count > 0
                    ? $" Invoice by invoice: {count} purchase invoice(s) in the books (tax {Money.Short(tax)}) are not in GSTR-2B"
                      + (invoices.Suppliers.Count > 0
                          ? ", mostly from " + string.Join(" and ", invoices.Suppliers.Take(2).Select(x => x.Party.Length > 0 ? x.Party : x.Gstin)) + "."
                          : ".")
                    : " Invoice by invoice: every purchase invoice in the books is in GSTR-2B.";
            }

            // A contested issue gets no interest note.
            if (finding.Interest > 0 && finding.SuggestedPosition != "contest")
                finding.Finding = finding.Finding + " Interest u/s 50 at 18% if paid today: about " + Money.Short(finding.Interest) + ".";

            findings.Add(finding);
        }

        return new NoticeAnalysisResult(fy, synced, returns.LastFetchedUtc(n.Gstin, fy), withData.Count, findings, strength, invoices);
    }

    /// <summary>The rate the department uses for ITC/liability interest — 18% p.a. Fixed.</summary>
    public const decimal Rate = 0.18m;

    // ─── strength of the rebuttal ────────────────────────────────────────────
    // From the document requests tied to each issue: the share of the disputed money
    // whose documents have been received or accepted.

    /// <summary>
    /// Of the money the notice contests, how much the answered requests cover. Only documents
    /// received or accepted count; what is still open is not proven either way.
    /// </summary>
    public static (int ProvedPct, int OpenPct)? Strength(Notice n, IReadOnlyList<ClientRequest> requests)
    {
        // Cancelled requests, items that are not documents, and items not tied to an issue are
        // left out.
        var docs = requests.Where(r => r.Status != "cancelled")
            .SelectMany(r => r.Items).Where(i => i.Kind == "document" && i.IssueSeq != null).ToList();
        decimal proved = 0, open = 0;
        foreach (var issue in n.Issues)
        {
            var mine = docs.Where(i => i.IssueSeq == issue.Seq).ToList();
            // Issues with no requested documents carry no weight.
            if (mine.Count == 0) continue;
            decimal money = issue.AmountTax + issue.AmountInterest + issue.AmountPenalty;
            // An issue with no amounts weighs 1 so that its documents still count.
            if (money == 0) money = 1;
            int done = mine.Count(i => i.Status is "received" or "accepted");
            // An issue of 100,000 with 3 of 4 documents in gives 75,000 proved and 25,000 open.
            proved += money * done / mine.Count;
            open += money * (mine.Count - done) / mine.Count;
        }
        decimal total = proved + open;
        // Null when no issue has any documents.
        return total == 0 ? null : ((int)Math.Round(100 * proved / total), (int)Math.Round(100 * open / total));
    }

    /// <summary>
    /// What is proposed to be paid on the issues that have a position, and how many such
    /// issues there are.
    /// </summary>
    public static (decimal Amount, int Issues) Likely(Notice n)
    {
        // An issue with a position but no payable adds 0 yet still counts.
        var prop = n.Issues.Where(i => i.Position != null).ToList();
        return (prop.Sum(i => i.Payable ?? 0), prop.Count);
    }
}
