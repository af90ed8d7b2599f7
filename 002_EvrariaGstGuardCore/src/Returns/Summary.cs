using System.Globalization;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// Indian-grouped rupee amounts for the digest and the monthly graph, e.g.
/// "₹1,24,800" and "₹10.35 L". The one shared formatter so the email and
/// the app always print the same number the same way.
/// </summary>
public static class Money
{
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// The "," in the pattern switches on grouping, and en-IN groups 3 digits then 2s. For example,
    /// 124800 gives "₹1,24,800". There are no decimal places, so paise are rounded away.
    /// </summary>
    public static string Inr(decimal v) => "₹" + v.ToString("#,##,##,##0", India);

    /// <summary>
    /// 1_00_00_000 is one crore and 1_00_000 is one lakh, so 10,35,000 gives "₹10.35 L". Values
    /// below a lakh, including negatives, fall back to Inr.
    /// </summary>
    public static string Short(decimal v) =>
        v >= 1_00_00_000m ? $"₹{v / 1_00_00_000m:0.00} Cr" :
        v >= 1_00_000m ? $"₹{v / 1_00_000m:0.00} L" :
        Inr(v);
}

/// <summary>
/// One month of the GSTIN as GST sees it, assembled from the local snapshot
/// store: statuses and due dates, the tax declared in GSTR-3B, the liability
/// the portal computed for that month from GSTR-1 (pre-populate, osup_3_1a),
/// and the ITC actually claimed in GSTR-3B. Pure data, no detection logic.
/// </summary>
public sealed class MonthSummary
{
    /// <summary>Display month start, derived from the period.</summary>
    public DateOnly Month => new(Periods.Year(Period), Periods.Month(Period), 1);

    public bool Synced { get; set; }
    /// <summary>Quarterly filer, asked about a month that is not a quarter-end month.</summary>
    public bool QrmpGap { get; set; }

    public bool Gstr1Listed { get; set; }
    public bool Gstr1Filed { get; set; }
    public DateOnly? Gstr1Due { get; set; }
    public DateOnly? Gstr1FiledOn { get; set; }

    public bool Gstr3bListed { get; set; }
    public bool Gstr3bFiled { get; set; }
    public DateOnly? Gstr3bDue { get; set; }

    public bool Has3B { get; set; }
    public decimal OutwardTaxable { get; set; }
    public decimal LiabilityIgst { get; set; }
    public decimal LiabilityCgstSgst { get; set; }
    public decimal LiabilityCess { get; set; }
    /// <summary>
    /// CGST and SGST are held as one combined figure.
    /// </summary>
    public decimal Liability => LiabilityIgst + LiabilityCgstSgst + LiabilityCess;
    public decimal Itc3B { get; set; }
    public decimal PaidFromItc { get; set; }
    public decimal PaidInCash { get; set; }
    /// <summary>Portal pre-populate (osup_3_1a): tax it computed from GSTR-1.</summary>
    public decimal? Liability1 { get; set; }

    public bool Has2B { get; set; }
    public int Docs2B { get; set; }
    public int Suppliers2B { get; set; }
    public decimal Itc2B { get; set; }
    public decimal ItcBalanceEst { get; set; }
    /// <summary>
    /// This is positive when GSTR-2B offers more than was claimed and negative when the claim is
    /// above GSTR-2B.
    /// </summary>
    public decimal ItcGap => Itc2B - Itc3B;

    public string Period { get; init; } = "";
    /// <summary>GSTR-3B ITC by head (igst, cgst, sgst, cess).</summary>
    public decimal[] Itc3BHeads { get; } = new decimal[4];
    /// <summary>GSTR-2B ITC by head (igst, cgst, sgst, cess).</summary>
    public decimal[] Itc2BHeads { get; } = new decimal[4];

    /// <summary>
    /// True once either return was filed or data for GSTR-2B or GSTR-3B is present.
    /// </summary>
    public bool Active => Gstr1Filed || Gstr3bFiled || Has2B || Has3B;
}
