/*
 * Builds the GST portal page and redraws the form's list grids from data cached in fields.
 * RefreshAll reloads clients, notices, each client's last portal check, risks and requests through
 * _p, then calls every Show method to re-render from those fields. The client, notice and portal
 * grids all go through Keep, which rebuilds the rows and tags each one with a string key (a GSTIN
 * or a notice id). Selection survives a refresh this way, and menu and double-click handlers use
 * the tag to look the item back up. The activity log works on its own: LoadAudit reads one month
 * and ShowAudit filters and pages it.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Portal;

namespace Evraria.GstGuard.App.Forms;

internal sealed partial class MainForm : Form
{
    // ---- GST portal ---------------------------------------------------------

    private Panel BuildPortalPage()
    {
        var panel = new Panel { BackColor = Color.White };
        var header = Ui.Header("GST portal", "Everything on a client's \"Notices and Orders\" is brought in: new items for staff to confirm, older than 90 days and approvals straight to Closed. Double-click to check.");

        _portalGrid.Columns.Add("client", "Client");
        _portalGrid.Columns.Add("gstin", "GSTIN");
        _portalGrid.Columns.Add("last", "Last checked");
        _portalGrid.Columns.Add("result", "Result");
        _portalGrid.Columns.Add("login", "Saved login (this PC)");
        _portalGrid.Columns["client"]!.FillWeight = 180;
        _portalGrid.Columns["result"]!.FillWeight = 260;

        Theme.AddKebab(_portalGrid, row =>
        {
            // The row index can be past the end after a refresh, and the tagged GSTIN may no
            // longer match a client; either case returns an empty menu.
            var client = row < _portalGrid.Rows.Count
                ? _p.Clients.Find((string)_portalGrid.Rows[row].Tag!)
                : null;
            var menu = new ContextMenuStrip { Font = Theme.Body };
            if (client is null)
                return menu;
            menu.Items.Add("Check GST portal for notices…", null,
                (_, _) => OpenPortal(client, null, PortalDialog.Mode.CheckNotices));
            menu.Items.Add("Show notices", null,
                (_, _) => { FilterByClient(client.Gstin); Go("notices"); });
            // Only offered when this PC holds a saved login; ShowPortal then redraws the "Saved
            // login" column.
            if (_p.PortalLogins.Get(client.Gstin) is not null)
                menu.Items.Add("Forget saved login on this PC", null,
                    (_, _) => { _p.PortalLogins.Forget(client.Gstin); ShowPortal(); });
            return menu;
        });
        _portalGrid.CellDoubleClick += (_, e) =>
        {
            // Double-clicking the column header gives a row index of -1.
            if (e.RowIndex < 0)
                return;
            var client = _p.Clients.Find((string)_portalGrid.Rows[e.RowIndex].Tag!);
            if (client is not null)
                OpenPortal(client, null, PortalDialog.Mode.CheckNotices);
        };

        panel.Controls.Add(_portalGrid);
        panel.Controls.Add(header);
        return panel;
    }

    private void ShowPortal()
    {
        // Archived clients never appear on the portal page, though ShowClients can show them.
        var active = _clients.Where(c => !c.Archived).ToList();
        Keep(_portalGrid, active, c => c.Gstin, (row, c) =>
        {
            // Null when no check has been recorded for this GSTIN; the row then shows "Never" and
            // an empty result.
            var last = _lastChecks.GetValueOrDefault(c.Gstin);
            row.SetValues(
                c.LegalName,
                c.Gstin,
                last is not null ? last.StartedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm") : "Never",
                last is { } check ? PortalCheck.StatusLabel(check.Status) + " · " + check.Summary : "",
                _p.PortalLogins.Get(c.Gstin) is { } login
                    ? login.Username + (login.Password is not null ? " · password saved" : "")
                    : "No");
            // Failed or expired-session checks show red, partial checks gold, and anything else
            // navy, including clients never checked.
            row.Cells["result"].Style.ForeColor = last?.Status is "failed" or "session_expired"
                ? Theme.Danger : last?.Status == "partial" ? Theme.Gold : Theme.Navy;
        });
    }

    // ---- data refresh -------------------------------------------------------

    private void RefreshAll()
    {
        try
        {
            _p.Clients.Reload();
            _clients = _p.Clients.All;
            _notices = _p.Notices.ListAll();
            // One entry per client, keyed by GSTIN, read by both ShowPortal and ShowClients.
            _lastChecks = _clients.ToDictionary(c => c.Gstin, c => _p.Portal.LastCheck(c.Gstin));
            LoadRisks();
            LoadRequests();
        }
        catch (InvalidDataException ex)
        {
            _refresh.Stop();   // a corrupt file won't heal itself; don't repeat the error
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (IOException)
        {
            // A sync tool or antivirus may hold the file briefly; skip this tick and keep old data.
        }

        // These calls run whether or not loading succeeded, redrawing from whatever the fields
        // hold at this point.
        ShowNotices();
        ShowClients();
        ShowDashboard();
        ShowPortal();
        ShowRequests();
        ShowReturnsPages();
        UpdateStatus();
    }

    private void ShowNotices()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var names = _clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        var q = _noticeSearch.Text.Trim();

        // Filter positions 0, 1, 2, 4 and 5 each apply a condition; position 3 and any other index
        // fall to the last arm and show every notice. Overdue means DaysLeft below zero, e.g. -3;
        // due soon means 0 to 7 days inclusive.
        IEnumerable<Notice> items = _noticeFilter.SelectedIndex switch
        {
            0 => _notices.Where(n => n.IsOpen),
            1 => _notices.Where(n => NoticeStatus.Active.Contains(n.Status)),
            2 => _notices.Where(n => NoticeStatus.Active.Contains(n.Status) && n.DaysLeft(today) is < 0),
            4 => _notices.Where(n => NoticeStatus.Active.Contains(n.Status) && n.DaysLeft(today) is >= 0 and <= 7),
            5 => _notices.Where(n => n.Status is "received" or "parsed"),
            _ => _notices
        };
        // Holds a GSTIN when the list has been narrowed to one client, for example from the portal
        // menu's "Show notices".
        if (_clientFilter is not null)
            items = items.Where(n => n.Gstin == _clientFilter);
        // Case-insensitive match on client legal name, GSTIN, form type or reference number; a
        // notice whose GSTIN has no client matches on the name only through an empty string.
        if (q.Length > 0)
            items = items.Where(n =>
                (names.GetValueOrDefault(n.Gstin) ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || n.Gstin.Contains(q, StringComparison.OrdinalIgnoreCase)
                || n.FormType.Contains(q, StringComparison.OrdinalIgnoreCase)
                || n.ReferenceNo.Contains(q, StringComparison.OrdinalIgnoreCase));

        var list = items.ToList();
        Keep(_noticeGrid, list, n => n.Id, (row, n) =>
        {
            // Only active notices get a day count; for the rest it stays null, so the column is
            // blank.
            var daysLeft = NoticeStatus.Active.Contains(n.Status) ? n.DaysLeft(today) : null;
            row.SetValues(
                n.IssueDate?.ToString("dd-MM-yyyy") ?? "",
                (n.DueDate?.ToString("dd-MM-yyyy") ?? "") + (n.DueDateSource == "computed" ? " *" : ""),
                daysLeft?.ToString() ?? "",
                names.GetValueOrDefault(n.Gstin) ?? n.Gstin,
                n.FormType,
                n.ReferenceNo,
                NoticeStatus.Label(n.Status),
                Theme.Rupees(n.AmountTotal));
            // Comparisons with a null count are false, so inactive notices fall through to navy
            // and no bold. Worked: -2 gives red, 5 gives amber bold, 12 gives navy.
            row.Cells["left"].Style.ForeColor = daysLeft < 0 ? Theme.Danger : daysLeft <= 7 ? ColorTranslator.FromHtml("#9a6a12") : Theme.Navy;
            row.Cells["left"].Style.Font = daysLeft <= 7 ? Theme.Bold : null;

            var (fill, ink) = NoticeColours(n, daysLeft);
            row.DefaultCellStyle.BackColor = fill;
            row.DefaultCellStyle.SelectionBackColor = ControlPaint.Dark(fill, 0.05f);
            row.Cells["status"].Style.ForeColor = ink;
            row.Cells["status"].Style.Font = Theme.Bold;
            // Applied after the colours so closed notices read as muted text over their fill.
            if (!n.IsOpen)
                row.DefaultCellStyle.ForeColor = Theme.Muted;
        });

        var who = _clientFilter is null ? "" : " for " + (names.GetValueOrDefault(_clientFilter) ?? _clientFilter) + " (clear: Esc)";
        _noticeCount.Text = $"{list.Count} of {_notices.Count} notices{who} · newest first";
    }

    private void ShowClients()
    {
        var q = _clientSearch.Text.Trim();
        // Open notice counts per GSTIN; a client with none gets no entry and shows a blank.
        var open = _notices.Where(n => n.IsOpen).GroupBy(n => n.Gstin).ToDictionary(g => g.Key, g => g.Count());
        // Archived clients are listed only when the checkbox is ticked; the search matches legal
        // name, trade name or GSTIN.
        var list = _clients.Where(c => _showArchived.Checked || !c.Archived)
            .Where(c => q.Length == 0
                        || c.LegalName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || c.TradeName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || c.Gstin.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Keep(_clientGrid, list, c => c.Gstin, (row, c) =>
        {
            var last = _lastChecks.GetValueOrDefault(c.Gstin);
            row.SetValues(
                c.Gstin,
                c.LegalName + (c.Archived ? " (archived)" : ""),
                c.TradeName,
                c.StateName ?? "",
                c.ContactName,
                c.Phone,
                open.GetValueOrDefault(c.Gstin) is var n and > 0 ? n.ToString() : "",
                last is not null ? $"{last.StartedAtUtc.ToLocalTime():dd-MM-yyyy HH:mm} · {PortalCheck.StatusLabel(last.Status)}" : "Never");
            row.Cells["portal"].Style.ForeColor = last?.Status is "failed" or "session_expired"
                ? Theme.Danger : last?.Status == "partial" ? Theme.Gold : Theme.Navy;
            row.DefaultCellStyle.ForeColor = c.Archived ? Theme.Muted : Theme.Navy;
        });
        _clientCount.Text = $"{list.Count} of {_clients.Count} clients";
    }

    /// <summary>
    /// Every row's Tag holds the string from key, which is how selection is matched back after the
    /// rows are rebuilt.
    /// </summary>
    private static void Keep<T>(DataGridView grid, List<T> items, Func<T, string> key, Action<DataGridViewRow, T> fill)
    {
        // Preserve the selection and scroll across the refresh.
        var selected = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as string : null;
        // Taken before clearing because Rows.Clear resets it.
        var scroll = grid.FirstDisplayedScrollingRowIndex;
        grid.SuspendLayout();
        grid.Rows.Clear();
        foreach (var item in items)
        {
            var row = grid.Rows[grid.Rows.Add()];
            fill(row, item);
            row.Tag = key(item);
        }
        // Drops the selection the grid makes on its own as rows are added, so only the remembered
        // key ends up selected.
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            if (selected is not null && (string?)row.Tag == selected)
                row.Selected = true;
        // Restored only if still in range: scrolled to row 40 with 30 rows left, the grid stays at
        // its default position.
        if (scroll >= 0 && scroll < grid.Rows.Count)
            grid.FirstDisplayedScrollingRowIndex = scroll;
        grid.ResumeLayout();
    }

    // ---- activity log -------------------------------------------------------

    private void LoadAudit()
    {
        // Only the year and month of the picker value are used; entries are sorted newest first.
        var period = _auditMonth.Value;
        _auditRows = _p.Audit.ReadMonth(period.Year, period.Month)
            .OrderByDescending(e => e.AtUtc).ToList();
        ShowAudit(resetPage: true);
    }

    private void ShowAudit(bool resetPage)
    {
        var q = _auditSearch.Text.Trim();
        // With no query the full month list is used as is.
        var filtered = q.Length == 0
            ? _auditRows
            : _auditRows.Where(e => e.Actor.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Action.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.EntityId.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Details.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Machine.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Set before Skip and Take are read, so the page shown matches the new count; resetPage is
        // true when a new month is loaded.
        _auditPager.SetTotal(filtered.Count, resetPage);
        _auditGrid.SuspendLayout();
        _auditGrid.Rows.Clear();
        foreach (var e in filtered.Skip(_auditPager.Skip).Take(_auditPager.Take))
            _auditGrid.Rows.Add(e.AtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"), e.Actor, e.Machine, e.Action, e.EntityId, e.Details);
        _auditGrid.ResumeLayout();
    }
}
