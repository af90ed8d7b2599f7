namespace Evraria.GstGuard.Core.Returns;

/// <summary>One statutory month inside a risk: its figures, gap, and period.</summary>
public sealed class RiskMonth
{
    public decimal A { get; set; }          // the one side's figure
    public decimal B { get; set; }          // the other side's figure, so the record is self-contained
    public decimal Gap { get; set; }
    public DateOnly? Due { get; set; }
    public string Period { get; set; } = "";// "MMyyyy"
    public string Label { get; set; } = ""; // for display: "Sep 2025"
    /// <summary>
    /// Defaults to one month. A quarterly cell covers three, which is the count
    /// MonthFigures.MonthsCovered gives.
    /// </summary>
    public int Months { get; set; } = 1;
    public string Return { get; set; } = "";
}

/// <summary>A displayable, dismissible risk for one GSTIN, folding in its months.</summary>
public sealed class Risk
{
    /// <summary>
    /// This stays empty until assigned, because nothing in this type generates it.
    /// </summary>
    public string Id { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Fy { get; set; } = "";     // financial year containing the months
    /// <summary>
    /// Only these three values get a label from KindLabel. Any other string is displayed raw, so a
    /// new kind needs a matching case there.
    /// </summary>
    public string Kind { get; set; } = "";   // itc_excess | liability_short | not_filed
    public string Severity { get; set; } = "";
    public List<RiskMonth> Months { get; set; } = new();
    /// <summary>
    /// Defaults to open. DecidedAtUtc stays null and DecidedBy stays empty unless something sets
    /// them.
    /// </summary>
    public string Status { get; set; } = "open";
    public string Note { get; set; } = "";
    public DateTime? DecidedAtUtc { get; set; }
    public string DecidedBy { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public decimal Amount { get; set; }      // total INR exposure across all months
    public int Unfiled3bMonths { get; set; } // for not_filed: months lacking a filed GSTR-3B

    /// <summary>Display label for a risk kind — <c>itc_excess</c> /
    /// <c>liability_short</c> / <c>not_filed</c>. Anything else falls
    /// through and displays the raw kind string.</summary>
    public static string KindLabel(string k) => k switch
    {
        "itc_excess" => "3B ITC > 2B ITC",
        "liability_short" => "GSTR-1 tax > 3B tax",
        "not_filed" => "Returns not filed",
        _ => k
    };
}

/// <summary>
/// A punch-list item rendered from a risk: a headline, the
/// reviewer-facing one-liner, step-by-step actions, and the tool's own
/// reasoning so the reviewer can audit the flag.
/// </summary>
public sealed record RiskFix(string Title, string Why, IReadOnlyList<string> Steps, string Basis);
