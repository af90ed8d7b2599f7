/*
 * Turns a GSTR-2B JSON download into InvoiceRows for one return period. The "docdata" object is
 * looked up under "data" or at the root. Each supplier's documents under the invoice keys and the
 * note keys go through the local Add, which signs the amounts and picks among field spellings.
 * Removing superseded originals needs the complete list, so it runs last.
 */
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// One purchase document, built both from GSTR-2B JSON and from a register sheet. Type is "INV",
/// "CN" or "DN", and SourceRow stays 0 for rows built from JSON.
/// </summary>
public sealed class InvoiceRow
{
    public int     SourceRow { get; set; }
    public string  Period    { get; set; } = "";
    public string  Gstin     { get; set; } = "";
    public string  Party     { get; set; } = "";
    public string  Type      { get; set; } = "INV";
    public string  Number    { get; set; } = "";
    public string? Amends    { get; set; }
    public DateOnly? Date    { get; set; }

    public decimal Taxable   { get; set; }
    public decimal Igst      { get; set; }
    public decimal Cgst      { get; set; }
    public decimal Sgst      { get; set; }
    public decimal Cess      { get; set; }
    /// <summary>
    /// Math.Round defaults to rounding half to even, so 0.125 gives 0.12. For a credit note every
    /// head is negative, and so is Tax.
    /// </summary>
    public decimal Tax       => Math.Round(Igst + Cgst + Sgst + Cess, 2);

    public string ItcAvailable { get; set; } = "";
}

public static class Gstr2b
{
    public static List<InvoiceRow> Parse(JsonNode json, string period)
    {
        // If json is null, or neither level holds "docdata", every lookup below gives null and an
        // empty list comes back.
        var data = json?["data"] ?? json;
        var doc = data?["docdata"];
        var list = new List<InvoiceRow>();

        // Any note whose "typ" is not "C", including one with no "typ" at all, becomes a debit
        // note and keeps positive amounts.
        void Add(JsonNode sup, JsonNode d, bool note)
        {
            // A credit note carries its amounts as positives, like everything else; the minus
            // is taken here.
            var sign = note && (d["typ"]?.ToString() ?? "").Equals("C", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            // Number takes the first present key of four spellings. Amends stays null on
            // originals, which the final filter relies on. Missing or unreadable amounts become 0.
            list.Add(new InvoiceRow
            {
                Period  = period,
                Gstin   = (sup["ctin"]?.ToString() ?? "").ToUpperInvariant(),
                Party   = sup["trdnm"]?.ToString() ?? "",
                Type    = note ? (sign < 0 ? "CN" : "DN") : "INV",
                Number  = d["inum"]?.ToString() ?? d["ntnum"]?.ToString() ?? d["nt_num"]?.ToString() ?? d["docnum"]?.ToString() ?? "",
                Amends  = d["oinum"]?.ToString() ?? d["ontnum"]?.ToString(),
                Date    = Periods.Dmy(d["dt"]?.ToString()),
                Taxable = sign * Num(d["txval"]),
                Igst    = sign * Num(d["igst"]),
                Cgst    = sign * Num(d["cgst"]),
                Sgst    = sign * Num(d["sgst"]),
                Cess    = sign * Num(d["cess"]),
                ItcAvailable = d["itcavl"]?.ToString() ?? "",
            });
        }

        foreach (var t in new[] { "b2b", "b2ba" })
            if (doc?[t] is JsonArray a)
                foreach (var sup in a.OfType<JsonNode>())
                    if (sup["inv"] is JsonArray inv)
                        foreach (var d in inv.OfType<JsonNode>())
                            Add(sup, d, note: false);

        // Credit and debit notes are reported under a different key from invoices, and
        // amendments of earlier filings under "b2ba" and "cdnra".
        foreach (var t in new[] { "cdnr", "cdnra" })
            if (doc?[t] is JsonArray a)
                foreach (var sup in a.OfType<JsonNode>())
                    if (sup["nt"] is JsonArray nt)
                        foreach (var d in nt.OfType<JsonNode>())
                            Add(sup, d, note: true);

        // An amended row names the document it replaces. The superseded original is
        // dropped so that only the amended figures remain for that GSTIN and number.
        var amended = list
            .Where(x => x.Amends != null)
            .Select(x => x.Gstin + "|" + x.Amends)
            .ToHashSet();
        // Example: an original "A1" and an amended row with Amends "A1" from the same GSTIN both
        // give "GSTIN|A1", so the original goes and the amended row stays. Keys compare as exact
        // strings, not through InvoiceKey.
        return list.Where(x => x.Amends != null || !amended.Contains(x.Gstin + "|" + x.Number)).ToList();
    }

    /// <summary>
    /// Uses the invariant culture, so "1,234.50" reads as 1234.50. A missing or unparseable node
    /// gives 0.
    /// </summary>
    private static decimal Num(JsonNode? n) =>
        n != null && decimal.TryParse(n.ToString(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
