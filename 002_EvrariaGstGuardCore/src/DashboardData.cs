using Evraria.GstGuard.Core.Notices;
namespace Evraria.GstGuard.Core;

/// <summary>
/// The dashboard model: the three dashboard queues from live data.
/// Pure and testable; the workbench formats it for display.
/// </summary>
public static class DashboardData
{
    /// <summary>
    /// A reply filed this long ago with no outcome recorded gets a reminder, so
    /// the file does not sit at "Filed" for ever.
    /// </summary>
    public const int FiledNoOutcomeDays = 15;

    /// <summary>
    /// How long an issued order stays in the working queues before it is only
    /// history: the appeal window is the period that matters.
    /// </summary>
    public const int OrderVisibleDays = 90;

    private static string Fmt(DateOnly d) => d.ToString("dd MMM yyyy");

    /// <summary>
    /// Ranks the severity codes for sorting, lowest first. Every code Classify returns needs a key
    /// here, because Build indexes this map directly and an unknown code would throw.
    /// </summary>
    private static readonly Dictionary<string, int> SevOrder =
        new() { ["hi"] = 0, ["md"] = 1, ["lo"] = 2, ["dn"] = 3 };

    /// <summary>
    /// Judge one notice against today's date; null when it needs no action.
    /// </summary>
    public static (string Sev, string Cls, string Title, string Detail, string Act)? Classify(
        Notice n, RequestCounts? req, DateOnly today)
    {
        // Builds the due-date phrase used in the details. For example, -1 gives "overdue by 1 day"
        // and 3 gives "due ... (3 days)". It is empty when no days left are known.
        var left = n.DaysLeft(today);
        var when = left is null
            ? ""
            : left < 0 ? $"overdue by {-left} day{(-left == 1 ? "" : "s")}"
            : left == 0 ? "due today"
            : $"due {Fmt(n.DueDate!.Value)} ({left} day{(left == 1 ? "" : "s")})";

        // An issued order stays on the workbench while the appeal window runs,
        // then drops off the working queues.
        if (n.Status == "order_issued")
        {
            // How long since the recorded order date; with none recorded the
            // order stays.
            var orderAge = n.OutcomeOn is { } orderedOn
                ? today.DayNumber - orderedOn.DayNumber : 0;
            // The order stays visible through day 90 and drops off from day 91.
            if (orderAge > OrderVisibleDays)
                return null;
            return ("hi", "y", "Order issued",
                $"Order issued{(n.OutcomeOn is { } o ? " on " + Fmt(o) : "")}; " +
                "the appeal window is running",
                "Open");
        }

        // A filed reply with no outcome recorded drops off the active queues; a
        // reminder keeps it from sitting at "Filed" unanswered for ever.
        if (n.Status == "filed")
        {
            // With no filing date recorded the age is 0, so no reminder is ever raised for it.
            var filedAge = n.ReplyFiledOn is { } f
                ? today.DayNumber - f.DayNumber : 0;
            // The reminder starts on day 15. A reply filed 15 days ago shows; one filed 14 days
            // ago does not.
            if (filedAge < FiledNoOutcomeDays) return null;
            return ("dn", "g", "Await closure",
                $"Reply filed {(n.ReplyFiledOn is { } rf ? Fmt(rf) : "")}" +
                (n.ReplyArn.Length > 0 ? " (ARN " + n.ReplyArn + ")" : "") +
                $" · no outcome after {filedAge} days", "Open");
        }

        // The issued-order and filed checks above run before this one, so they apply whether or
        // not those statuses count as active.
        if (!NoticeStatus.Active.Contains(n.Status)) return null;
        if (n.Status == "received")
            return ("hi", "r", "Enter details",
                "Notice received but not read yet: read it with AI or enter " +
                "the form, due date and amounts", "Open");
        // Parsed notices go to the "new" queue in Build, not to the deadlines.
        if (n.Status == "parsed") return null; // confirm is raised per file below
        if (n.DueDate is null)
            return ("hi", "r", "No due date", "No reply due date recorded: set it from the notice",
                "Open");
        // Overdue is checked before the owner, so an overdue notice with no owner shows as
        // Overdue.
        if (left < 0)
            return ("hi", "r", "Overdue", "Reply " + when + " and not filed", "Open");
        // Within 7 days, including due today, this is high; later dates are medium.
        if (string.IsNullOrWhiteSpace(n.Owner)) // nobody assigned: flag it
            return (left <= 7 ? "hi" : "md", "a", "Not started",
                "Reply " + when + " · no one assigned", "Assign");

        if (n.Status == "awaiting_docs")
        {
            // Null counts mean no request has been made yet.
            if (req is null || req.Total <= 0)
                return (left <= 7 ? "hi" : "md", "a", "Request documents",
                    "Reply " + when + " · documents not yet requested from the client",
                    "Request");
            // For example, Total 5 with Pending 2 reads "client has sent 3 of 5 documents".
            if (req.Pending > 0)
                return (left <= 7 ? "hi" : "md", "r", "Docs pending",
                    $"Reply {when} · client has sent {req.Total - req.Pending} of {req.Total} documents",
                    "Open");
            return ("md", "b", "Docs complete",
                $"Reply {when} · all documents in: start preparing the reply", "Open");
        }
        // A reply still being prepared with more than 7 days left raises nothing.
        if (n.Status == "preparing" && left <= 7)
            return ("hi", "a", "Finish reply",
                "Reply " + when + ": finish, file and record the ARN", "Open");
        return null;
    }

    public static Dashboard Build(
        IReadOnlyList<Notice> notices,
        IReadOnlyList<Clients.ClientProfile> clients,
        IReadOnlyList<Returns.Risk> openRisks,
        Func<Notice, RequestCounts?> requests,
        IEnumerable<DashItem> moreSuggestions,
        (int Sent, int Overdue) waiting,
        int portalStale,
        DateOnly today)
    {
        // ToDictionary throws if two client profiles share a GSTIN.
        var names = clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        var open = notices.Where(n => n.Status != "closed").ToList();

        // Sort by severity first, then the soonest deadline; a notice with no
        // known days left sorts last within its severity.
        var dated = new List<(DashItem Item, int? Left, int Sev)>();
        var notActedOn = 0;
        decimal demand = 0;
        foreach (var n in open)
        {
            // Adds the amounts of every notice that counts as open, whether or not it produced a
            // dashboard item.
            if (n.IsOpen) demand += n.AmountTotal;
            var verdict = Classify(n, requests(n), today);
            if (verdict is null) continue;
            var (sev, cls, title, detail, act) = verdict.Value;
            var left = n.DaysLeft(today);
            // Counts only notices that produced an item, are still active and are due within 7
            // days or overdue. No known days left never counts.
            if (left is <= 7 && NoticeStatus.Active.Contains(n.Status)) notActedOn++;
            dated.Add((new DashItem(
                (names.GetValueOrDefault(n.Gstin) ?? n.Gstin) + " · " + n.FormType +
                (n.FinancialYear.Length > 0 ? " · FY " + n.FinancialYear : ""),
                detail, sev, cls, title, act,
                Target: $"notice:{n.Gstin}/{n.Id}",
                ExtraTags: n.Owner.Length > 0 ? [n.Owner] : null), left, SevOrder[sev]));
        }
        // The 9999 default puts undated items last within their severity. OrderBy is stable, so
        // exact ties keep the notice order.
        var deadlines = dated
            .OrderBy(f => f.Sev).ThenBy(f => f.Left ?? 9999)
            .Select(f => f.Item)
            .ToList();

        // Notices read but not yet confirmed, soonest due date first.
        var newOnes = new List<DashItem>();
        // Notices with no due date sort last.
        foreach (var n in open.Where(n => n.Status == "parsed")
                    .OrderBy(n => n.DueDate ?? DateOnly.MaxValue))
            newOnes.Add(new DashItem("Confirm the notice · " + (names.GetValueOrDefault(n.Gstin) ?? n.Gstin),
                $"{n.FormType}{(n.ReferenceNo.Length > 0 ? " · " + n.ReferenceNo : "")} · " +
                $"{n.Issues.Count} issue(s){(n.Source == "portal" ? " · from the GST portal" : "")}",
                "lo", "b", n.Source == "portal" ? "From the portal" : "Read by AI",
                "Review", $"notice:{n.Gstin}/{n.Id}"));
        // Extra suggestions are added after the notices and are not re-sorted.
        newOnes.AddRange(moreSuggestions);

        // Risk radar: highest severity first, then the largest amount.
        var sevRank = new Dictionary<string, int>
        {
            ["high"] = 0, ["medium"] = 1, ["deadline"] = 2, ["low"] = 3,
        };
        DashItem RiskItem(Returns.Risk r)
        {
            // An unrecognised severity shows as Low with no style class.
            var (sev, cls, label) = r.Severity switch
            {
                "high" => ("hi", "r", "High"),
                "medium" => ("md", "a", "Medium"),
                "deadline" => ("lo", "b", "Deadline"),
                _ => ("lo", "", "Low"),
            };
            // Any kind other than the two mismatches reads as returns not filed.
            var what = r.Kind switch
            {
                "itc_excess" => "ITC claimed in GSTR-3B is more than GSTR-2B",
                "liability_short" => "Tax in GSTR-1 is more than paid in GSTR-3B",
                _ => "Returns not filed",
            };
            var meta = what + (r.Amount > 0 ? " by " + Returns.Money.Short(r.Amount) : "") +
                " · FY " + r.Fy;
            return new DashItem(names.GetValueOrDefault(r.Gstin) ?? r.Gstin, meta, sev, cls, label,
                "See fix", Target: $"risk:{r.Gstin}/{r.Id}",
                ExtraTags: [Returns.RiskRadar.PeriodCount(r.Months)]);
        }

        // An unrecognised severity ranks 4, after low. Within a rank, the larger amount comes
        // first.
        var risks = openRisks.OrderBy(r => sevRank.GetValueOrDefault(r.Severity, 4))
            .ThenByDescending(r => r.Amount)
            .Select(RiskItem)
            .ToList();

        // The exposure total sums every open risk passed in. The Open count leaves out issued
        // orders as well as closed notices.
        return new Dashboard(
            Risks: risks,
            FollowUps: deadlines,
            Suggestions: newOnes,
            Kpis: new DashKpis(
                Risks: risks.Count,
                RiskAmount: openRisks.Sum(r => r.Amount),
                NeedingAction: deadlines.Count,
                DueSoon: notActedOn,
                Suggestions: newOnes.Count,
                WaitingClients: waiting.Sent,
                WaitingDocs: waiting.Overdue,
                Demand: demand,
                OpenCount: open.Count(n => n.Status != "closed" && n.Status != "order_issued"),
                PortalStale: portalStale));
    }
}
