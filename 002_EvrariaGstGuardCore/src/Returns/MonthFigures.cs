namespace Evraria.GstGuard.Core.Returns;

/// <summary>One <b>month unit</b> (or quarter unit, for quarterly filers) on the reconciliation
/// sheet.</summary>
public sealed record MonthFigures(
    string Period,           // "MMyyyy" (see Periods), for quarterly filers too
    string Label,            // for the heading, e.g. "Jun 2025"
    bool Synced,             // a role status is on file for this period
    bool QrmpGap,            // quarterly filer, and this month does not end a quarter
    string Filer,            // "M" month filer | "Q" quarterly
    (string status, DateOnly? when)? Gstr1,    // null = no GSTR-1 data on file
    (string status, DateOnly? when)? Gstr3b,   // null = as above
    decimal? Liab1,                             // GSTR-1 total tax; null = no data
    decimal? Liab3b,                            // GSTR-3B payable; null = not filed
    decimal? Itc2b,                             // GSTR-2B available ITC for the period; null = no data
    decimal? Itc3b)                             // GSTR-3B ITC claimed; null = not filed
{
    /// <summary>The UI heading: <see cref="Label"/> for month filers; the quarter label built
    /// from <see cref="Period"/> for quarterly filers.</summary>
    public string PeriodLabel => Filer == "Q" ? Periods.QuarterLabel(Period) : Label;
    /// <summary>How many statutory months this cell covers: 1 for month filers; 3 for
    /// quarterly filers.</summary>
    public int MonthsCovered => Filer == "Q" ? 3 : 1;
}
