/*
 * Shows a client's purchase register and builds the client-responses page. ShowRegisterCore loads
 * the active upload for the selected GSTIN and financial year into _register, fills the summary
 * and per-month counts, then hands off to ShowRegisterRows. ShowRegisterRows filters by search
 * text and month, sorts the rows and pages them into the grid. LoadRequests must fill _allRequests
 * before ShowRequests filters and colours it, and before RequestAt looks rows up in it. NewRequest
 * and OpenRequest open dialogs and refresh everything afterwards.
 */
using System.Data;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

internal sealed partial class MainForm : Form
{
    private void ShowRegisterCore()
    {
        // Clearing _register here matters because ShowRegisterRows returns early on null, so a
        // later search or month change cannot redraw the previous client's rows.
        if (_rGstin is null) { _register = null; _regSummary.Text = "Pick a client at top right to see or upload its purchase register."; _regMonths.SetMonths([]); _regGrid.Rows.Clear(); _regPager.SetTotal(0); return; }
        // Null means nothing has been uploaded yet for this GSTIN and year.
        _register = _p.Recon.ActiveUpload(_rGstin, _rFy);
        if (_register is null)
        {
            _regSummary.Text = $"No purchase register for FY {_rFy} yet. Upload the client's register from any accounting software (Excel or CSV): GSTIN, invoice number, invoice date, taxable value, IGST / CGST / SGST. \"Download template\" has the columns.";
            _regMonths.SetMonths([]);
            _regGrid.Rows.Clear(); _regPager.SetTotal(0);
            return;
        }
        var reg = _register;
        var tax = reg.Rows.Sum(x => x.Tax);
        // Suppliers are counted as distinct GSTINs, and the skipped-row note appears only when at
        // least one row was skipped.
        _regSummary.Text = $"{reg.OriginalName} · uploaded {reg.UploadedAtUtc.ToLocalTime():dd MMM yyyy HH:mm} by {reg.UploadedBy}\n"
            + $"{reg.Rows.Count:N0} invoices from {reg.Rows.Select(x => x.Gstin).Distinct().Count()} suppliers · taxable {Money.Short(reg.Rows.Sum(x => x.Taxable))} · "
            + $"tax {Money.Short(tax)}{(reg.Skipped.Count > 0 ? $" · {reg.Skipped.Count} row(s) skipped" : "")}";
        // Counts rows per month of the year, so a row with no date falls in no month.
        _regMonths.SetMonths(Periods.FyMonths(_rFy).Select(p => (p, reg.Rows.Count(x => x.Date is { } d && Periods.Of(d) == p))).ToList());
        // A newly loaded register always starts on the first page.
        ShowRegisterRows(resetPage: true);
    }

    private void ShowRegisterRows(bool resetPage)
    {
        _regGrid.Rows.Clear();
        if (_register is null) return;
        // An empty trimmed search matches everything, and a null month means all months.
        var q = _regSearch.Text.Trim(); var month = _regMonths.Selected;
        // Once a month is picked, undated rows drop out. The search is a case-insensitive
        // substring match on party, GSTIN or invoice number. Nullable dates sort before real ones.
        var rows = _register.Rows.Where(x => (month is null || (x.Date is { } d && Periods.Of(d) == month))
            && (q.Length == 0 || x.Party.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Gstin.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Number.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
        // Zero amounts show blank, so unused tax columns such as IGST on an intra-state invoice
        // stay empty.
        static string Amt(decimal v) => v == 0 ? "" : v.ToString("#,##,##0.00");
        // The filtered total goes to the pager before Skip and Take are read, so the page window
        // matches the current filter.
        _regPager.SetTotal(rows.Count, resetPage);
        foreach (var x in rows.Skip(_regPager.Skip).Take(_regPager.Take))
            _regGrid.Rows.Add(x.Date?.ToString("dd-MM-yyyy") ?? "", x.Number, x.Gstin, x.Party, Amt(x.Taxable), Amt(x.Igst), Amt(x.Cgst), Amt(x.Sgst), Amt(x.Cess), x.SourceRow);
    }

    private void SaveTemplate()
    {
        using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "purchase-register-template.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Writes the header and one sample row with CRLF line endings. Encoding.UTF8 adds a
        // byte-order mark.
        File.WriteAllText(dlg.FileName, "Supplier GSTIN,Supplier Name,Invoice No,Invoice Date,Taxable Value,IGST,CGST,SGST,Cess\r\n"
            + "27AAPFU0939F1ZV,Sample Supplier Pvt Ltd,INV/2026-27/0001,05-04-2026,10000,0,900,900,0\r\n", System.Text.Encoding.UTF8);
    }

    // ----- notices -----

    private static (Color back, Color fore) NoticeColours(Notice n, int? left) =>
        !n.IsOpen ? (Color.White, Theme.Muted)
        : left < 0 ? (ColorTranslator.FromHtml("#fdf0ef"), Theme.Danger)
        : left <= 7 ? (ColorTranslator.FromHtml("#fff7e8"), ColorTranslator.FromHtml("#9a6a12"))
        : n.Status is "received" or "parsed" ? (ColorTranslator.FromHtml("#eef4fc"), Theme.Blue)
        : n.Status == "filed" ? (ColorTranslator.FromHtml("#eef8f2"), Ui.Good)
        : (Color.White, Theme.Navy);

    // ----- client responses -----

    private Panel BuildRequestsPage()
    {
        var host = new Panel { BackColor = Color.White };

        // ShowRequests maps index 0 to 4 onto these labels in this order, so reorder both
        // together.
        _requestFilter.Items.AddRange(["Open requests", "Waiting on the client", "Documents to review", "Tasks for staff", "All"]);
        // The handler is attached after the default is set, so this does not trigger a
        // ShowRequests call.
        _requestFilter.SelectedIndex = 0;
        _requestFilter.SelectedIndexChanged += (_, _) => ShowRequests();
        var bar = Toolbar();
        bar.Controls.Add(_requestFilter);
        var inbox = Theme.Secondary("✉  Inbox");
        inbox.Click += (_, _) => Go("mailbox");
        Shell.Tips.SetToolTip(inbox, "Everything emailed to the responses inbox, and what GST Guard did with it");
        // both pinned to the top-right of the toolbar
        var barHost = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
        bar.Dock = DockStyle.Right;                            // bar owns (and sizes) the right side
        bar.Padding = new Padding(8, 8, inbox.Width + 22, 6);  // room for the inbox button at its right
        barHost.Controls.Add(bar); barHost.Controls.Add(inbox);
        // Re-centres the button on every layout. For example, with a 52-pixel-high bar and a
        // 32-pixel button, y is 10, and x sits 14 pixels in from the right edge.
        barHost.Layout += (_, _) => inbox.Location = new Point(barHost.ClientSize.Width - inbox.Width - 14,
            (barHost.ClientSize.Height - inbox.Height) / 2);
        inbox.BringToFront();

        _requestGrid.Columns.Add("client", "Client");
        _requestGrid.Columns.Add("notice", "Notice");
        _requestGrid.Columns.Add("due", "Reply due");
        _requestGrid.Columns.Add("docs", "Documents in");
        _requestGrid.Columns.Add("inbox", "Emailed in");
        _requestGrid.Columns.Add("next", "Next follow-up");
        _requestGrid.Columns.Add("tasks", "To do");
        _requestGrid.Columns["client"].FillWeight = 180f; _requestGrid.Columns["next"].FillWeight = 160f;
        Theme.AddKebab(_requestGrid, row =>
        { var menu = new ContextMenuStrip { Font = Theme.Body }; var request = RequestAt(row); if (request is null) return menu;
          menu.Items.Add("Open…", null, (_, _) => OpenRequest(request));
          // If the notice no longer exists, this item does nothing.
          menu.Items.Add("Open the notice…", null, (_, _) => { var notice = _p.Notices.Get(request.Gstin, request.NoticeId); if (notice is not null) OpenNotice(notice); });
          return menu; });
        _requestGrid.CellDoubleClick += (_, e) => { var r = RequestAt(e.RowIndex); if (r is not null) OpenRequest(r); };
        // WinForms docks the last-added control first, so the header takes the top, the toolbar
        // sits under it and the grid gets the remaining space.
        host.Controls.Add(_requestGrid);
        host.Controls.Add(barHost);
        host.Controls.Add(Ui.Header("Client responses", "Documents and approvals asked of clients, what has come back, and every reminder sent. Clients email documents to the responses inbox; they are filed here."));
        return host;
    }
    /// <summary>
    /// Reads the row's Tag as a request Id. Out-of-range indexes, such as -1 for a header
    /// double-click, return null.
    /// </summary>
    private Core.Requests.ClientRequest? RequestAt(int row) => row >= 0 && row < _requestGrid.Rows.Count ? _allRequests.FirstOrDefault(r => r.Id == (string)_requestGrid.Rows[row].Tag!) : null;

    /// <summary>
    /// Only reloads the data; the grid is not redrawn until ShowRequests runs.
    /// </summary>
    private void LoadRequests()
    {
        // requests across every active GSTIN
        _allRequests = _p.Requests.All(_clients.Where(c => !c.Archived).Select(c => c.Gstin)).ToList();
    }
    private void ShowRequests()
    {
        // Each GSTIN and notice Id must be unique, because ToDictionary throws on a duplicate key.
        var names = _clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        var notices = _notices.ToDictionary(n => n.Id);
        // "Waiting on the client" means open with documents still pending. Document review covers
        // everything except cancelled requests, and staff tasks only open ones.
        IEnumerable<Core.Requests.ClientRequest> filtered = _requestFilter.SelectedIndex switch
        {
            0 => _allRequests.Where(r => r.Status == "open"),
            1 => _allRequests.Where(r => r.Status == "open" && r.Pending > 0),
            2 => _allRequests.Where(r => r.Status != "cancelled" && NeedsReading(r)),
            3 => _allRequests.Where(r => r.Status == "open" && NeedsAction(r)),
            _ => _allRequests,
        };
        // The earliest reply due date comes first.
        var rows = filtered.OrderBy(r => r.DueDate).ToList();
        var today = DateOnly.FromDateTime(DateTime.Today);
        Keep(_requestGrid, rows, r => r.Id, (row, r) =>
        {
            var n = notices.GetValueOrDefault(r.NoticeId);
            // The next follow-up is the earliest scheduled reminder. When none is scheduled, an
            // open request shows "none planned" and any other request shows its status.
            var next = r.Reminders.Where(x => x.Status == "scheduled").OrderBy(x => x.ScheduledForUtc).FirstOrDefault();
            var todo = r.Reminders.Count(x => x.Status is "manual" or "failed");   // things waiting on staff
            var toReview = r.Inbox.Count(f => !f.Reviewed);                        // mail in the inbox not yet opened
            row.SetValues(
                names.GetValueOrDefault(r.Gstin) ?? r.Gstin,
                n is null ? "" : $"{n.FormType} {n.ReferenceNo}",
                r.DueDate.ToString("dd-MM-yyyy"),
                $"{r.Total - r.Pending} of {r.Total}",
                toReview > 0 ? $"{toReview} to review" : "",
                next is not null ? $"{Evraria.GstGuard.Core.Office.EscalationStep.ChannelLabel(next.Channel)} · {next.ScheduledForUtc.ToLocalTime():dd MMM HH:mm}" : (r.Status == "open" ? "none planned" : r.Status),
                todo > 0 ? $"{todo} task(s)" : "");
            // For example, a request due in 3 days gets 3 and turns amber, while one due yesterday
            // gets -1 and turns red. Requests that are not open stay white.
            var left = r.DueDate.DayNumber - today.DayNumber;
            row.DefaultCellStyle.BackColor = r.Status != "open" ? Color.White : left < 0 ? ColorTranslator.FromHtml("#fdf0ef") : left <= 7 ? ColorTranslator.FromHtml("#fff7e8") : Color.White;
            // The documents column is green once nothing is pending and red otherwise.
            row.Cells["docs"].Style.ForeColor = r.Pending == 0 ? Ui.Good : Theme.Danger;
            row.Cells["inbox"].Style.ForeColor = Theme.Blue;     // something new has arrived — review it
            row.Cells["tasks"].Style.ForeColor = Theme.Danger; row.Cells["tasks"].Style.Font = Theme.Bold;
            if (r.Status != "open") row.DefaultCellStyle.ForeColor = Theme.Muted;
        });
        // The badge counts every open request whatever the current filter, and is blank when there
        // are none.
        _nav["requests"].Badge = _allRequests.Count(r => r.Status == "open") is { } o and > 0 ? o.ToString() : "";
    }
    private void NewRequest(Notice n)
    {
        // An unknown client returns silently.
        var c = _p.Clients.Find(n.Gstin); if (c is null) return;
        // A request needs the notice's due date, so the dialog is not opened without one.
        if (n.DueDate is null) { MessageBox.Show(this, "Set the notice's reply due date first (open the notice).", Text); return; }
        using var dlg = new NewRequestDialog(_p, n, c);
        // Refreshes only when the dialog is confirmed.
        if (dlg.ShowDialog(this) == DialogResult.OK) RefreshAll();
    }
    private void OpenRequest(Core.Requests.ClientRequest r)
    {
        // Refreshes however the dialog was closed, since changes may have been saved inside it.
        using var dlg = new RequestDialog(_p, r.Gstin, r.NoticeId, r.Id); dlg.ShowDialog(this); RefreshAll();
    }
}
