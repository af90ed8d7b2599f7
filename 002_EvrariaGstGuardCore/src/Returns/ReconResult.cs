
namespace Evraria.GstGuard.Core.Returns;

/// <summary>A priced discrepancy, carrying both rows and the tax-amount Diff.</summary>
public sealed record ReconLine(string Bucket, InvoiceRow? Book, InvoiceRow? Doc, decimal Diff,
                                string How = "", bool LaterPeriod = false)
{
    /// <summary>Book and portal tax; a row missing on that side contributes zero.</summary>
    public decimal BookTax => Book?.Tax ?? 0m;
    /// <summary>
    /// Example: a register invoice with tax 180 that is absent from the portal gives BookTax 180
    /// and PortalTax 0.
    /// </summary>
    public decimal PortalTax => Doc?.Tax ?? 0m;
}

/// <summary>
/// Totals for one supplier within a reconciliation: how many lines it has and their tax.
/// </summary>
public sealed record ReconSupplier(string Gstin, string Party, int Count, decimal Tax);

/// <summary>
/// The outcome of auto-reconciling one taxpayer's register against the portal — the
/// periods it covers, the matched lines, and the discrepancy buckets.
/// </summary>
public sealed record ReconResult(RegisterUpload Upload, IReadOnlyList<string> Periods, bool Ready,
    IReadOnlyList<ReconLine> Lines,
    IReadOnlyDictionary<string, (int Count, decimal Tax)> Summary,
    IReadOnlyList<ReconSupplier> Suppliers, int PortalCount);
