/*
 * Builds and refreshes the Returns & ITC page, which shows either an overview grid of all clients
 * or a four-tab cockpit for one client, chosen by whether _rGstin is set. BuildReturnsPage creates
 * columns, menus and layout handlers once; PickClient sets the client and calls ShowReturnsPages,
 * while ShowReturns toggles the two views and fills the visible one. The overview reads each
 * client's sync records and the risk lists. The cockpit builds a YearSummary for _rFy and feeds it
 * to the summary cards, the insight pills, the glance chart and the per-head ITC grid, then lists
 * the sync history.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evraria.GstGuard.App.Forms;

// The Returns & ITC area: a filing overview of every client, and a year cockpit per client
// (summary, the filing year at a glance, ITC 2B vs 3B, sync history).
internal sealed partial class MainForm
{
    Panel BuildReturnsPage()
    {
        var host = new Panel { BackColor = Theme.Paper };

        _returnsGrid.Columns.Add("client", "Client");
        _returnsGrid.Columns.Add("gstin", "GSTIN");
        _returnsGrid.Columns.Add("filer", "Files");
        _returnsGrid.Columns.Add("last", "Last synced");
        _returnsGrid.Columns.Add("result", "Result");
        _returnsGrid.Columns.Add("unfiled", "Returns not filed");
        _returnsGrid.Columns.Add("risks", "Open risks");
        _returnsGrid.Columns["client"].FillWeight = 180;
        _returnsGrid.Columns["result"].FillWeight = 180;
        Theme.AddKebab(_returnsGrid, row =>
        {
            // Each row's Tag holds the client GSTIN; an out-of-range row or an unknown client
            // yields an empty menu.
            var c = row < _returnsGrid.Rows.Count ? _p.Clients.Find((string)_returnsGrid.Rows[row].Tag!) : null;
            var menu = new ContextMenuStrip { Font = Theme.Body };
            if (c is null) return menu;
            menu.Items.Add("Open the client's returns", null, (_, _) => PickClient(c.Gstin));
            menu.Items.Add("Sync returns from the GST portal…", null, (_, _) => OpenPortal(c, null, PortalDialog.Mode.SyncReturns));
            // Picks the client before navigating so the reconciliation page opens on that client.
            menu.Items.Add("Purchases vs GSTR-2B", null, (_, _) => { PickClient(c.Gstin); Go("recon"); });
            return menu;
        });
        // RowIndex -1 is the header row, so header double-clicks are ignored.
        _returnsGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickClient((string)_returnsGrid.Rows[e.RowIndex].Tag!); };

        _overview.Controls.Add(_returnsGrid);
        _overview.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 30, ForeColor = Theme.Muted,
            Padding = new Padding(10, 8, 0, 0), BackColor = Color.White,
            Text = "Every client's filing status. Double-click a client (or pick one at top right) for its returns cockpit.",
        });

        // ---- the cockpit: summary / the year at a glance / ITC 2B vs 3B / sync history ----
        TabPage Tab(string text, Control body)
        {
            // Wraps each body in a padded, scrolling tab; the body becomes Controls[0], which the
            // loop at the end of this method sets to fill the tab.
            var p = new TabPage(text) { BackColor = Theme.Paper, Padding = new Padding(16), AutoScroll = true };
            p.Controls.Add(body);
            return p;
        }

        var summary = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper };
        _summaryRow.Controls.AddRange(_summaryCards);
        // The order here matters: the layout handler below reads Controls[1] as the "worth a look"
        // label.
        summary.Controls.AddRange([_summaryRow,
            new Label { Text = "WORTH A LOOK", AutoSize = true, ForeColor = Theme.Muted, Font = new("Segoe UI Semibold", 8f), BackColor = Theme.Paper },
            _pills]);
        // Stacks the parts by hand: the card row gets the height it needs at this width, the label
        // goes 16px below it, and the pills go 8px below the label and wrap at the panel width.
        summary.Layout += (_, _) =>
        {
            var w = summary.ClientSize.Width;
            _summaryRow.SetBounds(0, 0, w, _summaryRow.HeightFor(w));
            var worth = (Label)summary.Controls[1];
            worth.Location = new(2, _summaryRow.Bottom + 16);
            _pills.MaximumSize = new(w, 0);
            _pills.Location = new(0, worth.Bottom + 8);
        };
        _cockpit.TabPages.Add(Tab("Summary", summary));

        var glanceHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper, AutoScroll = true };
        glanceHost.Controls.Add(_glance);
        // The chart is at least 900px wide and 430px high; the scrolling host lets narrower
        // windows scroll to the rest.
        glanceHost.Layout += (_, _) => _glance.SetBounds(0, 0, Math.Max(900, glanceHost.ClientSize.Width), 430);
        _cockpit.TabPages.Add(Tab("Filing year at a glance", glanceHost));

        _itcGrid.Columns.Add("month", "Month");
        _itcGrid.Columns.Add("head", "Head");
        _itcGrid.Columns.Add("b2", "GSTR-2B");
        _itcGrid.Columns.Add("b3", "3B filed");
        _itcGrid.Columns.Add("diff", "Difference");
        foreach (var c in new[] { "b2", "b3", "diff" })
            _itcGrid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        var itcBox = new Panel { Dock = DockStyle.Fill };
        itcBox.Controls.Add(_itcGrid);
        itcBox.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 30, ForeColor = Theme.Muted, BackColor = Theme.Paper,
            Text = "2B = net ITC available in GSTR-2B (after credit notes); 3B filed = net ITC claimed in GSTR-3B 4(C). Red: they differ.",
        });
        _cockpit.TabPages.Add(Tab("ITC: 2B vs 3B", itcBox));

        _syncGrid.Columns.Add("when", "When");
        _syncGrid.Columns.Add("fy", "FY");
        _syncGrid.Columns.Add("who", "By");
        _syncGrid.Columns.Add("status", "Result");
        _syncGrid.Columns.Add("notes", "Notes");
        _syncGrid.Columns["notes"].FillWeight = 320;
        _syncGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // Only rows whose Tag is a sync record with notes open the notes box.
            var s = _syncGrid.Rows[e.RowIndex].Tag as Core.Returns.ReturnsSyncRecord;
            if (s is not null && s.Notes.Count > 0)
                MessageBox.Show(this, string.Join("\n", s.Notes), "Sync notes");
        };
        _cockpit.TabPages.Add(Tab("History", _syncGrid));

        // Run after every tab is added, so each body fills its tab.
        foreach (TabPage page in _cockpit.TabPages) page.Controls[0].Dock = DockStyle.Fill;
        host.Controls.Add(_cockpit);
        // Both views are added here; ShowReturns keeps exactly one of them visible under the band.
        host.Controls.Add(_overview);
        host.Controls.Add(Band("Returns & ITC · Portal cockpit"));
        return host;
    }

    void PickClient(string gstin)
    {
        _rGstin = gstin;
        ShowReturnsPages();
    }

    void ShowReturns()
    {
        _overview.Visible = _rGstin is null;
        _cockpit.Visible = _rGstin is not null;
        if (_rGstin is null) ShowReturnsOverview();
        else ShowCockpit(_rGstin);
    }

    void ShowReturnsOverview()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The unfiled-risk lookup uses the current financial year from today's date, not the year
        // picked in _rFy.
        var fy = Core.Returns.Periods.CurrentFy(today);
        var clients = _clients.Where(c => !c.Archived).ToList();
        Keep(_returnsGrid, clients, c => c.Gstin, (row, c) =>
        {
            // The first record returned by Syncs is what the grid shows as the last sync.
            var last = _p.Returns.Syncs(c.Gstin).FirstOrDefault();
            // Only the first unresolved not_filed risk for this year is used; its month count
            // fills the "Returns not filed" column.
            var unfiled = _allRisks.FirstOrDefault(r => r.Gstin == c.Gstin && r.Kind == "not_filed" && r.Status != "resolved" && r.Fy == fy);
            var open = _openRisks.Count(r => r.Gstin == c.Gstin);
            // Maps ok to "synced" and partial to "synced, see notes"; any other status shows the
            // record's error text.
            string? Cell(Core.Returns.ReturnsSyncRecord s) => s is null ? null
                : s.Status == "ok" ? "synced" : s.Status == "partial" ? "synced, see notes" : s.Error;
            row.SetValues(c.LegalName, c.Gstin,
                _p.Returns.Filer(c.Gstin) == "Q" ? "Quarterly (QRMP)" : _p.Returns.Filer(c.Gstin) == "M" ? "Monthly" : "—",
                last is null ? "Never" : last.StartedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"),
                last is null ? "" : $"FY {last.Fy}: {Cell(last)}",
                unfiled is null ? (last is null ? "" : "None") : $"{unfiled.Months.Count} (FY {fy})",
                open > 0 ? open.ToString() : "");
            row.Cells["unfiled"].Style.ForeColor = unfiled is null ? Ui.Good : Theme.Danger;
            row.Cells["unfiled"].Style.Font = Theme.Bold;
            // An unfiled risk tints the row red even for a client never synced; otherwise
            // never-synced clients are tinted blue.
            row.DefaultCellStyle.BackColor = unfiled is not null ? Color.FromArgb(0xfd, 0xf0, 0xef) : last is null ? Color.FromArgb(0xee, 0xf4, 0xfc) : Color.White;
        });
    }

    void ShowCockpit(string gstin)
    {
        var year = Core.Returns.YearSummary.Build(_p.Returns, gstin, _rFy, DateOnly.FromDateTime(DateTime.Today));
        var with3b = year.Months.Where(m => m.Has3B).ToList();
        // Names the first and last months in list order that have a 3B, e.g. "Apr–Sep, from 3B
        // table 3.1".
        string Span() => with3b.Count == 0 ? "no GSTR-3B yet"
            : with3b[0].Month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture) + "–"
              + with3b[^1].Month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture) + ", from 3B table 3.1";
        var cash = year.Months.Where(m => m.PaidInCash > 0).Select(m => m.Month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)).ToList();
        _summaryCards[0].Set(Core.Returns.Money.Short(year.OutwardTaxable), Span());
        _summaryCards[1].Set(Core.Returns.Money.Short(year.Liability), $"IGST {Core.Returns.Money.Short(year.LiabilityIgst)} · CGST+SGST {Core.Returns.Money.Short(year.LiabilityCgstSgst)}");
        _summaryCards[2].Set(Core.Returns.Money.Short(year.Itc2B), $"{year.Docs2B} documents from {year.Suppliers2B} suppliers");
        // Shows the share of liability met from ITC as a whole percentage: 75,000 of 1,00,000
        // gives 0.75. A zero liability shows a dash instead of dividing by zero.
        _summaryCards[3].Set(Core.Returns.Money.Short(year.PaidFromItc), year.Liability > 0 ? $"{year.PaidFromItc / year.Liability:P0} of liability" : "—");
        _summaryCards[4].Set(Core.Returns.Money.Short(year.PaidInCash), cash.Count == 0 ? "no cash paid" : string.Join(", ", cash));

        // ---- what is worth a look ----
        _pills.SuspendLayout();
        // Clear alone only detaches the old pills, so they are disposed first; the ToList snapshot
        // is needed because disposing removes each one from the collection being walked.
        foreach (Control c in _pills.Controls.OfType<Control>().ToList()) c.Dispose();
        _pills.Controls.Clear();
        // The "not synced" note comes first; "nothing stands out" appears only when data exists
        // and there are no insights.
        if (!year.AnyData) _pills.Controls.Add(new Pill($"FY {_rFy} not synced yet: use Sync returns at top right", "info"));
        foreach (var i in year.Insights) _pills.Controls.Add(new Pill(i.Text, i.Tone));
        if (year.AnyData && year.Insights.Count == 0)
            _pills.Controls.Add(new Pill("Nothing stands out: returns filed and ITC in line with GSTR-2B", "good"));
        _pills.ResumeLayout();

        _glance.Year = year;

        _itcGrid.Rows.Clear();
        // Only months with GSTR-2B or 3B data get rows: four per month, one per entry of Heads.
        foreach (var m in year.Months.Where(m => m.Has2B || m.Has3B))
            for (var i = 0; i < 4; i++)
            {
                var diff = m.Itc2BHeads[i] - m.Itc3BHeads[i];
                var row = _itcGrid.Rows.Add($"{m.Month:MMM yyyy}", Core.Returns.YearSummary.Heads[i],
                    m.Itc2BHeads[i].ToString("#,##,##0.00"), m.Itc3BHeads[i].ToString("#,##,##0.00"), diff.ToString("#,##,##0.00"));
                // 10,000.40 in 2B against 10,000 in 3B gives 0.40 and stays plain; a gap of -1.00
                // is flagged, since the absolute value is checked.
                if (Math.Abs(diff) >= 1) // rupee rounding is not a mismatch
                {
                    _itcGrid.Rows[row].Cells["diff"].Style.BackColor = Color.FromArgb(0xfd, 0xe7, 0xe7);
                    _itcGrid.Rows[row].Cells["diff"].Style.ForeColor = Theme.Danger;
                }
            }

        _syncGrid.Rows.Clear();
        foreach (var s in _p.Returns.Syncs(gstin))
        {
            // Any error text wins the notes column; otherwise it prompts to read the notes, or
            // falls back to the count of replies fetched.
            var row = _syncGrid.Rows.Add(s.StartedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"), s.Fy, s.StartedBy + " on " + s.Machine,
                s.Status == "ok" ? "Synced" : s.Status == "partial" ? "Synced, with notes" : s.Status == "session_expired" ? "Portal signed out" : "Failed",
                s.Error.Length > 0 ? s.Error : s.Notes.Count > 0 ? $"{s.Notes.Count} note(s): double-click to read" : $"{s.Fetched} replies read");
            // The record is stored on the row so the double-click handler can show its notes.
            _syncGrid.Rows[row].Tag = s;
        }
        // Lays out the visible tab again so the cards and pills are placed for the new content.
        _cockpit.SelectedTab?.PerformLayout();
    }
}
