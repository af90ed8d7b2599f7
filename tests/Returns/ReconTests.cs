/*
 * Checks purchase reconciliation from start to finish. Month files from tests/Data/returns are
 * saved into a practice's ReturnsStore. A purchase register is uploaded, and Reconcile sorts its
 * invoices against the stored GSTR-2B months into four buckets. Other tests read an Excel register
 * inside a separate AppDomain and check the file, header and empty-sheet refusals of Upload.
 * RiskRadarTests reuses the constants and StoreSyncedMonths.
 */
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Returns;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Returns;

public sealed class ReconTests
{
    /// <summary>
    /// RiskRadarTests imports these through a static using. The fixed Today keeps due-date results
    /// independent of the clock.
    /// </summary>
    internal const string Client = "27AAACR5055K1Z7";
    internal const string Fy = "2026-27";
    internal static readonly DateOnly Today = new(2026, 12, 15);
    private static readonly string Data = Path.Combine(Support.Root, "tests", "Data");

    /// <summary>Saves every month file under tests/Data/returns the way ReturnsSync saves what it read.</summary>
    internal static void StoreSyncedMonths(ReturnsStore store, string only = "")
    {
        // The only argument narrows the file pattern: ".gstr2b" matches just those files, and the
        // empty default matches every .json file.
        foreach (var f in Directory.GetFiles(Path.Combine(Data, "returns"), "*" + only + ".json"))
        {
            // File names are read by position: the first six characters are the period and
            // everything from index 7 is the kind. For example, 042026.gstr2b saves period 042026
            // and kind gstr2b. A name shorter than seven characters throws.
            var name = Path.GetFileNameWithoutExtension(f);
            store.Save(Client, Fy, name[..6], name[7..], JsonNode.Parse(File.ReadAllText(f))!);
        }
    }

    [Fact]
    public void A_register_reconciled_against_synced_2b_months()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var recon = p.Recon;
        StoreSyncedMonths(p.Returns, ".gstr2b");

        var upload = recon.Upload(Client, Fy, Path.Combine(Data, "register.csv"), "asha");
        Assert.Equal(3, upload.Rows.Count);
        Assert.Equal(
            ["Row 7: GSTIN 27AAACR5055K1Z8 is not valid", "Row 8: no GSTIN (unregistered supplier)", "Row 9: no invoice number"],
            upload.Skipped);

        var result = recon.Reconcile(Client, Fy);
        Assert.True(result.Ready);
        Assert.Equal(["042026", "052026"], result.Periods);
        // Each summary entry is a (count, amount) pair.
        Assert.Equal((1, 1800m), result.Summary["matched"]);
        Assert.Equal((1, 1000m), result.Summary["mismatch"]);
        Assert.Equal((1, 3600m), result.Summary["books_only"]);
        Assert.Equal((1, 1800m), result.Summary["portal_only"]);
        // INV/2026-27/0001 in the books is INV-0001 in 2B; TP-77 of April was filed in May's 2B.
        Assert.Equal("number without FY", result.Lines.Single(l => l.Bucket == "matched").How);
        Assert.True(result.Lines.Single(l => l.Bucket == "mismatch").LaterPeriod);
        Assert.Equal("24AAACC1206D1ZM", Assert.Single(result.Suppliers).Gstin);

        // Lines are split on CRLF with empty entries dropped, giving five lines, one more than the
        // four reconciled lines. The portal-only label is quoted because it contains a comma.
        var csv = PurchaseRecon.Csv(result.Lines).Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, csv.Length);
        Assert.StartsWith("\"In GSTR-2B, not in books\",33AABCS1429B1Z1,South Rail,", csv[4]);
    }

    [Fact]
    public void An_xlsx_register_is_read_from_the_header_row_under_its_title()
    {
        // Reading Excel registers the code-page encodings for the whole AppDomain, after which Mono's
        // HttpListener (the licensing tests' server) takes no more requests: the read gets its own.
        var domain = AppDomain.CreateDomain("xlsx", null, AppDomain.CurrentDomain.SetupInformation);
        // Unload sits in finally so the extra domain is removed even when an assertion fails.
        try
        {
            // Values cross the domain boundary only through SetData and GetData: the path goes in,
            // and the joined result comes back under "read".
            domain.SetData("path", Path.Combine(Data, "register.xlsx"));
            domain.DoCallBack(ReadXlsx);
            Assert.Equal("TP-78 3 2026-04-13 1000 180 | Row 4: GSTIN 29AABCT1332L1Z9 is not valid", domain.GetData("read"));
        }
        finally { AppDomain.Unload(domain); }
    }

    /// <summary>
    /// The method is static and parameterless so DoCallBack can run it in the other domain. Its
    /// result goes back as a single string.
    /// </summary>
    private static void ReadXlsx()
    {
        var (rows, skipped) = RegisterReader.Read((string)AppDomain.CurrentDomain.GetData("path"));
        AppDomain.CurrentDomain.SetData("read", string.Join(" | ", rows.Select(r =>
            $"{r.Number} {r.SourceRow} {r.Date:yyyy-MM-dd} {r.Taxable} {r.Tax}").Concat(skipped)));
    }

    [Fact]
    public void Upload_finds_the_columns_by_title_and_refuses_another_file_type_a_sheet_with_no_header_and_one_with_no_invoices()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var recon = p.Recon;
        var dir = Support.TempDir();
        string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

        Assert.StartsWith("Choose an Excel", Assert.Throws<InvalidDataException>(
            () => recon.Upload(Client, Fy, Write("register.txt", "x"), "asha")).Message);
        Assert.StartsWith("Could not find the header row", Assert.Throws<InvalidDataException>(
            () => recon.Upload(Client, Fy, Write("a.csv", "Name,Amount\nA,1\n"), "asha")).Message);
        Assert.Equal("No invoices found under the header row.", Assert.Throws<InvalidDataException>(
            () => recon.Upload(Client, Fy, Write("b.csv", "GSTIN,Invoice No,Taxable\n,,\n"), "asha")).Message);
        // None of the three refused uploads became the active upload.
        Assert.Null(recon.ActiveUpload(Client, Fy));

        // A supplier's invoice number column is the number, whatever the party column is called.
        var row = recon.Upload(Client, Fy, Write("c.csv", "GSTIN,Supplier Invoice No,Trade Name,Taxable\n27AAPFU0939F1ZV,SI-9,Acme,100\n"), "asha").Rows.Single();
        Assert.Equal(("SI-9", "Acme"), (row.Number, row.Party));
    }
}
