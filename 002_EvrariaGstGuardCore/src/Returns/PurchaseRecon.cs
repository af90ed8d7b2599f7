using System.Text;
using System.Text.Json;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// A supplier's purchase register reconciled against what they filed — the
/// ITC workflow's heart. The books are the firm's own register (they may be
/// wrong); the GSTR-2B feed is the statutory record from the portal (good to
/// ±1, but suppliers do file late). The difference between them is the ITC at
/// risk, and that difference is what the CA is paid to chase.
///
/// One rule, decided once so the firm can think about it: a book invoice with
/// no GSTR-2B counterpart is never claimed automatically, whatever its tax. It
/// is shown as books-only rather than dropped. A tolerance would otherwise let
/// the firm's own error become ITC the department cannot find.
/// </summary>
public sealed class PurchaseRecon
{
    private readonly DataPaths _paths;
    private readonly ReturnsStore _returns;
    private readonly ILogger _log;

    public PurchaseRecon(DataPaths paths, ReturnsStore returns, ILogger log)
    {
        _paths = paths; _returns = returns; _log = log;
    }

    private string Dir(string gstin, string fy) =>
        Path.Combine(_paths.ClientDir(gstin), "books", DataPaths.SafeSegment(fy));

    /// <summary>Take a purchase-register file in: keep the original, parse it, and
    /// store the rows reconciliation reads. InvalidDataException carries a message
    /// fit for the screen.</summary>
    public RegisterUpload Upload(string gstin, string fy, string sourcePath, string actor)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext != ".csv" && ext != ".xlsx" && ext != ".xls")
            throw new InvalidDataException("Choose an Excel (.xlsx / .xls) or CSV file.");

        var (rows, skipped) = RegisterReader.Read(sourcePath);
        if (rows.Count == 0)
            throw new InvalidDataException("No invoices found under the header row.");

        var dir = Dir(gstin, fy);
        Directory.CreateDirectory(dir);
        // The UTC-second prefix keeps each upload's copy apart. The same file name uploaded twice
        // within one second replaces the earlier copy.
        var stored = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{DataPaths.SafeSegment(Path.GetFileName(sourcePath))}";
        File.Copy(sourcePath, Path.Combine(dir, stored), overwrite: true);

        var upload = new RegisterUpload
        {
            Fy = fy,
            OriginalName = Path.GetFileName(sourcePath),
            StoredName = stored,
            UploadedAtUtc = DateTime.UtcNow,
            UploadedBy = actor,
            Rows = rows,
            // Dropped rows are worth a look, but a register is allowed a grand
            // total line; only the first few are kept to show why.
            Skipped = skipped.Take(200).ToList(),
        };
        // This replaces the active register outright. Earlier copies stay on disk, but only this
        // one's rows are reconciled.
        AtomicFile.WriteJson(Path.Combine(dir, "purchase.json"), upload);
        return upload;
    }

    /// <summary>The register reconciliation runs against right now, or null.</summary>
    /// <remarks>Damaged means none on record, not an exception.</remarks>
    public RegisterUpload? ActiveUpload(string gstin, string fy)
    {
        try
        {
            return AtomicFile.ReadJson<RegisterUpload>(Path.Combine(Dir(gstin, fy), "purchase.json"));
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Only a JSON parse failure is turned into "none". Other exceptions reach the caller.
            _log.Warning(ex, "recon: damaged register for {Gstin} {Fy}", gstin, fy);
            return null;
        }
    }

    public static readonly IReadOnlyDictionary<string, string> Buckets = new Dictionary<string, string>
    {
        ["books_only"] = "In books, not in GSTR-2B",
        ["mismatch"] = "Tax differs",
        ["portal_only"] = "In GSTR-2B, not in books",
        ["matched"] = "Matched",
    };

    /// <summary>Match the register against what was filed, one invoice a GSTR-2B
    /// row. Pure over the two lists it is handed.</summary>
    /// <remarks>The money-safety rule lives here: a book row with no GSTR-2B
    /// counterpart stays books-only. Nothing unmatched is ever claimed, whatever
    /// its size.</remarks>
    public static List<ReconLine> Match(IReadOnlyList<InvoiceRow> books, IReadOnlyList<InvoiceRow> docs)
    {
        // Each 2B record carries its three invoice-number keys, computed once.
        var keyed = docs.Select((d, i) => (d, i, k1: InvoiceKey.Primary(d.Number), k2: InvoiceKey.Secondary(d.Number), k3: InvoiceKey.Tail(d.Number))).ToList();
        // Candidates come only from the same supplier GSTIN, so an invoice number that also
        // appears under another supplier never matches.
        var byGstin = keyed
            .GroupBy(x => x.d.Gstin)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Indexes into docs. Each GSTR-2B row is consumed by at most one book row, so a duplicated
        // book invoice matches once and its twin falls to a looser key or to books-only.
        var used = new HashSet<int>();
        var lines = new List<ReconLine>();

        foreach (var b in books)
        {
            var bt = b.Tax;
            var candidates = byGstin.TryGetValue(b.Gstin, out var sameGstin)
                ? sameGstin.Where(x => !used.Contains(x.i)).ToList()
                : new List<(InvoiceRow d, int i, string k1, string k2, string k3)>();
            var bk1 = InvoiceKey.Primary(b.Number);
            var bk2 = InvoiceKey.Secondary(b.Number);
            var bk3 = InvoiceKey.Tail(b.Number);

            (InvoiceRow d, int i, string k1, string k2, string k3) hit;
            var how = "number";
            // Keys run strict to loose, and the first candidate in docs order wins. Reconcile
            // hands docs over in period order, so the earlier month's row takes a tie.
            hit = candidates.FirstOrDefault(x => x.k1 == bk1);
            if (hit.d is null) { hit = candidates.FirstOrDefault(x => x.k2 == bk2); how = "number without FY"; }
            // Only the last digits are compared here, so the amount guards it. An empty tail is
            // never tried.
            if (hit.d is null && bk3.Length > 0)
            {
                // Book tax 1800 against 2B tax 1809 passes here (gap 9). It then lands as a
                // mismatch with a difference of -9, because only ±1 counts as matched.
                hit = candidates.FirstOrDefault(x => x.k3 == bk3 && Math.Abs(x.d.Tax - bt) <= 10);
                how = "last digits and amount";
            }

            if (hit.d is null)
            {
                lines.Add(new ReconLine("books_only", b, null, bt, "", false));
                continue;
            }
            used.Add(hit.i);
            // Positive means the books claim more than the portal shows. 1800 in books against
            // 1750 filed gives 50, a mismatch; 1800.40 against 1800 gives 0.40, matched.
            var diff = Math.Round(bt - hit.d.Tax, 2);
            // Flagged only when the book date is known and the 2B period has six characters. It is
            // set when the book date's period differs from the period the bill was filed under.
            var late = b.Date is { } bd && hit.d.Period.Length == 6
                       && Periods.Of(bd) != hit.d.Period;
            lines.Add(new ReconLine(Math.Abs(diff) <= 1 ? "matched" : "mismatch", b, hit.d, diff, how, late));
        }
        // Unconsumed 2B rows keep their docs order. Their difference is the negated portal tax,
        // the opposite sign of a books-only line.
        lines.AddRange(docs.Where((_, i) => !used.Contains(i))
            .Select(d => new ReconLine("portal_only", null, d, -d.Tax, "", false)));
        return lines;
    }

    /// <summary>One read-only step: the books and what was filed, and what each
    /// invoice shows it as. The GST portal is not touched.</summary>
    /// <remarks>
    /// A bill is matched by its supplier's GSTIN and number, not by which month's
    /// 2B it turned up in — a bill re-listed months late is still one bill and
    /// reconciles once.
    ///
    /// Nothing unmatched is ever claimed. A bill with no GSTR-2B counterpart is a
    /// bill the portal does not show — the supplier filed late, or the books are
    /// wrong — and claiming it now would claim ITC the department cannot see.
    /// </remarks>
    public ReconResult Reconcile(string gstin, string fy)
    {
        var upload = ActiveUpload(gstin, fy);
        var stored = _returns.Load(gstin, fy);
        var visited = stored
            .Where(kv => kv.Value.ContainsKey("gstr2b"))
            .Select(kv => kv.Key)
            .OrderBy(Periods.SortKey)
            .ToList();

        // Months are taken in SortKey order, which is the order Match breaks ties by.
        var docs = visited.SelectMany(p => Gstr2b.Parse(stored[p]["gstr2b"]!, p)).ToList();
        var zero = new Dictionary<string, (int, decimal)>();
        // With no register or no 2B month, nothing is matched and the flag is false. The 2B row
        // count is still reported.
        if (upload is null || visited.Count == 0)
            return new ReconResult(upload, visited, false, Array.Empty<ReconLine>(), zero,
                Array.Empty<ReconSupplier>(), docs.Count);

        var lines = Match(upload.Rows, docs);
        // Every bucket key is present, with a count of zero when empty, so callers can index any
        // of the four.
        var byBucket = Buckets.Keys.ToDictionary(
            b => b,
            b =>
            {
                var ls = lines.Where(l => l.Bucket == b).ToList();
                // Every total is a magnitude: portal-only credit, the difference
                // where the tax disagrees, the book tax otherwise. A signed sum
                // would net against itself.
                return (ls.Count, Math.Round(ls.Sum(l =>
                    Math.Abs(b == "portal_only" ? l.PortalTax : b == "mismatch" ? l.Diff : l.BookTax))));
            });
        // Suppliers ranked by books-only tax, largest first. The party name is taken from the
        // first such row.
        var owing = lines.Where(l => l.Bucket == "books_only")
            .GroupBy(l => l.Book!.Gstin)
            .Select(g => new ReconSupplier(g.Key, g.First().Book!.Party, g.Count(), g.Sum(l => l.BookTax)))
            .OrderByDescending(s => s.Tax)
            .ToList();
        return new ReconResult(upload, visited, true, lines, byBucket, owing, docs.Count);
    }

    /// <summary>The worklist as a spreadsheet: one row, every column needed to act on it.</summary>
    public static string Csv(IEnumerable<ReconLine> lines)
    {
        // The header follows the BOM, so the BOM sits before the first column name.
        var sb = new StringBuilder("\uFEFF"); // BOM: Excel otherwise reads UTF-8 as Windows-1252
        sb.Append("Result,Supplier GSTIN,Supplier,Invoice no (books),Date (books),Tax (books),Invoice no (GSTR-2B),Date (GSTR-2B),GSTR-2B period,Tax (GSTR-2B),Difference,ITC available (2B)\r\n");
        foreach (var l in lines)
        {
            var row = new object?[]
            {
                Buckets[l.Bucket], (l.Book ?? l.Doc)!.Gstin, l.Book?.Party is { Length: > 0 } p ? p : l.Doc?.Party,
                l.Book?.Number, l.Book?.Date?.ToString("yyyy-MM-dd"), l.Book is null ? null : l.BookTax,
                l.Doc?.Number, l.Doc?.Date?.ToString("yyyy-MM-dd"), l.Doc?.Period,
                l.Doc is null ? null : l.PortalTax, l.Diff, l.Doc?.ItcAvailable,
            };
            sb.Append(string.Join(",", row.Select(v => Csv(v))) + "\r\n");
        }
        return sb.ToString();
    }

    internal static string Csv(object? v)
    {
        // Decimals use the invariant culture, so a comma decimal separator can never split a
        // column.
        var s = v switch { null => "", decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture), _ => v.ToString() ?? "" };
        // A value is quoted only when it holds a quote, comma or line feed, and inner quotes are
        // doubled.
        return s.IndexOfAny(new[] { '"', ',', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
