/*
 * Builds and refreshes the page that compares a client's uploaded purchase register with its
 * GSTR-2B invoices. BuildReconPage lays out a toolbar holding the bucket filter, a summary row
 * with an export button, and the results grid; picking a bucket refills the grid through
 * FillReconLines, and the button runs ExportRecon. ShowRecon asks _p.Recon.Reconcile for the
 * chosen client and financial year, keeps the result in _recon, writes the summary text and fills
 * the grid, then resizes the summary row and shows the toolbar only when the result is ready.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evraria.GstGuard.App.Forms;

// Purchases vs GSTR-2B: the client's purchase register matched invoice by invoice with GSTR-2B.
internal sealed partial class MainForm
{
    Panel BuildReconPage()
    {
        var host = new Panel { BackColor = Color.White };

        // Only refills the grid from the current _recon; it does not call Reconcile again.
        _reconBucket.Picked += _ => FillReconLines();
        var export = Theme.Secondary("Export CSV");
        export.Click += (_, _) => ExportRecon();

        var bar = Toolbar();
        bar.Controls.Add(_reconBucket);
        // Kept in a field so ShowRecon can hide the filter while no ready result exists.
        _reconBar = bar;

        _reconGrid.Columns.Add("result", "Result");
        _reconGrid.Columns.Add("gstin", "Supplier GSTIN");
        _reconGrid.Columns.Add("party", "Supplier");
        _reconGrid.Columns.Add("bno", "Invoice (books)");
        _reconGrid.Columns.Add("btax", "Tax (books)");
        _reconGrid.Columns.Add("pno", "Invoice (GSTR-2B)");
        _reconGrid.Columns.Add("period", "2B period");
        _reconGrid.Columns.Add("ptax", "Tax (2B)");
        _reconGrid.Columns.Add("diff", "Difference");
        foreach (var c in new[] { "btax", "ptax", "diff" })
            _reconGrid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _reconGrid.Columns["party"].FillWeight = 160;

        // the row's height follows the summary text (see ShowRecon); the label wraps in the width
        // left of the export button.
        _reconSummaryRow = new() { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Paper, Padding = new(10, 4, 10, 4) };
        var summary = _reconSummaryRow;
        summary.Controls.Add(_reconSummary);
        summary.Controls.Add(export);
        // Runs on every layout pass: the button sits 12px from the right edge, centred vertically,
        // and the label may be as wide as the space left of the button less 24px (never under
        // 200), with height 0 so it wraps freely.
        summary.Layout += (_, _) =>
        {
            export.Location = new(summary.ClientSize.Width - export.Width - 12, (summary.ClientSize.Height - export.Height) / 2);
            _reconSummary.Location = new(10, 6);
            _reconSummary.MaximumSize = new(Math.Max(200, export.Left - 24), 0);
        };

        // Docking starts from the last-added control, so the band is on top, then the toolbar,
        // then the summary row.
        host.Controls.Add(_reconGrid);
        host.Controls.Add(summary);
        host.Controls.Add(bar);
        host.Controls.Add(Band("Returns & ITC · Purchases vs GSTR-2B"));
        return host;
    }

    void ShowRecon()
    {
        // The finally block runs even after an early return or an exception, so the toolbar and
        // row height always follow whatever text is now shown.
        try { ShowReconCore(); }
        finally
        {
            _reconBar?.Visible = _recon?.Ready == true;
            // The height is the wrapped text height plus 18, never under 44; text is measured at
            // the row width less 180, at least 300. A 34px-tall text gives a 52px row.
            if (_reconSummaryRow is not null)
                _reconSummaryRow.Height = Math.Max(44, TextRenderer.MeasureText(_reconSummary.Text, _reconSummary.Font,
                    new(Math.Max(300, _reconSummaryRow.Width - 180), 0), TextFormatFlags.WordBreak).Height + 18);
        }
    }

    void ShowReconCore()
    {
        if (_rGstin is null)
        {
            // Clearing _recon makes the finally block hide the filter toolbar.
            _recon = null;
            _reconSummary.Text = "Pick a client at top right. Their purchase register (Excel or CSV) is matched invoice by invoice with GSTR-2B.";
            _reconGrid.Rows.Clear();
            return;
        }
        var fy = _rFy;
        _recon = _p.Recon.Reconcile(_rGstin, fy);
        if (!_recon.Ready)
        {
            _reconBucket.SetOptions([], "all");
            // Both halves can appear together: the register line when an upload exists, then the
            // sync hint when no GSTR-2B periods are present.
            _reconSummary.Text = (_recon.Upload is null
                ? $"No purchase register for FY {fy} yet: upload it on the Purchase register page. "
                : $"Register {_recon.Upload.OriginalName}: {_recon.Upload.Rows.Count} invoices. ")
                + (_recon.Periods.Count == 0
                    ? $"No GSTR-2B invoices for FY {fy} yet: use Sync returns at top right."
                    : "");
            _reconGrid.Rows.Clear();
            return;
        }
        var summary = _recon.Summary;
        // The "all" option counts every line and sums tax over all summary buckets; the other four
        // follow in a fixed order.
        var opts = new List<FilterOption> { new("all", BucketLook["all"].Title, BucketLook["all"].Hint, BucketLook["all"].Color, _recon.Lines.Count, summary.Values.Sum(v => v.Tax)) };
        foreach (var k in new[] { "books_only", "mismatch", "portal_only", "matched" })
            opts.Add(new(k, BucketLook[k].Title, BucketLook[k].Hint, BucketLook[k].Color, summary[k].Count, summary[k].Tax));
        // Keeps the user's earlier bucket across refreshes; with nothing chosen yet it opens on
        // books_only.
        _reconBucket.SetOptions(opts, _reconBucket.SelectedKey.Length > 0 ? _reconBucket.SelectedKey : "books_only");
        _reconSummary.Text =
            $"{_recon.Upload!.OriginalName}: {_recon.Upload.Rows.Count:N0} invoices vs GSTR-2B: {_recon.PortalCount:N0} documents in {_recon.Periods.Count} month(s).\n"
            + (_recon.Suppliers.Count > 0
                ? "Suppliers to chase: " + string.Join(", ", _recon.Suppliers.Take(4).Select(x => $"{(x.Party.Length > 0 ? x.Party : x.Gstin)} ({x.Count}, {Core.Returns.Money.Short(x.Tax)})"))
                : "Every invoice in the books is in GSTR-2B.");
        // Runs after SetOptions so the grid is filtered by the bucket just selected.
        FillReconLines();
    }
}
