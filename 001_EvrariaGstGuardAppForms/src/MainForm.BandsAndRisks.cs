/*
 * Builds the Returns & ITC bands, the Risk Radar page and the dashboard items that come from open
 * client requests. Every ReturnsBand made by Band shares the form's selected GSTIN and financial
 * year (_rGstin, _rFy). A change in any band writes them back and calls ShowReturnsPages, which
 * redraws all bands through UpdateBands, then the risk grid, then whichever returns page is
 * current. ShowRisks reads the lists that LoadRisks fills. A risk decision goes to the risk store,
 * is written to the audit log and then refreshes the whole form.
 */
using System.Collections;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Requests;

namespace Evraria.GstGuard.App.Forms;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Lazily yields dashboard items for each open request: one per reminder that is manual or
    /// failed, and one review item when new documents exist. GSTINs and notice ids must be unique,
    /// because ToDictionary throws on a duplicate key.
    /// </summary>
    private IEnumerable<DashItem> RequestSuggestions()
    {
        Dictionary<string, string> names = _clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        Dictionary<string, Core.Notices.Notice> notices = _notices.ToDictionary(n => n.Id);
        foreach (ClientRequest r in _allRequests.Where(r => r.Status == "open"))
        {
            // Falls back to "notice" when the request's notice is unknown or has no form type.
            string form = notices.GetValueOrDefault(r.NoticeId)?.FormType ?? "notice";
            // A failed reminder always reads "Resend" in red. Otherwise the channel picks the
            // title, and a tone of 3 or more marks it amber as a firmer reminder; lower tones are
            // blue.
            foreach (var e in r.Reminders.Where(x => x.Status is "manual" or "failed"))
                yield return new DashItem(
                    (e.Status == "failed" ? "Resend" : e.Channel == "call_task" ? "Call the client"
                     : e.Channel == "partner_alert" ? "Partner alert" : "Send by hand")
                        + " · " + names.GetValueOrDefault(r.Gstin),
                    e.Status == "failed" ? ("Sending failed: " + e.Result)
                        : $"{Core.Office.EscalationStep.ChannelLabel(e.Channel)} for {form}: {r.Pending} of {r.Total} documents pending",
                    "lo", e.Status == "failed" ? "r" : e.Tone >= 3 ? "a" : "b",
                    e.Status == "failed" ? "Failed" : e.Tone >= 3 ? "Firmer reminder" : "Client chase", "Open", $"request:{r.Gstin}/{r.NoticeId}/{r.Id}");
            // Counts unreviewed inbox files plus the Received count. For example, 2 unreviewed
            // files and 1 received give 3.
            int fresh = r.Inbox.Count(f => !f.Reviewed) + r.Received;
            if (fresh > 0)
                yield return new DashItem(
                    "Review client documents · " + names.GetValueOrDefault(r.Gstin),
                    $"{fresh} document(s) for {form}: accept, or ask again",
                    "lo", "g", "Documents in", "Review", $"request:{r.Gstin}/{r.NoticeId}/{r.Id}");
        }
    }

    /// <summary>
    /// Every band is registered in _bands so that UpdateBands can redraw it together with the
    /// others.
    /// </summary>
    private ReturnsBand Band(string caption)
    {
        ReturnsBand band = new(caption);
        band.Changed += (_, _) =>
        {
            _rGstin = band.SelectedGstin;
            // A null year from the band keeps the previous year rather than clearing it.
            _rFy = band.SelectedFy ?? _rFy;
            ShowReturnsPages();
        };
        band.Sync.Click += (_, _) =>
        {
            // Sync does nothing until a client is selected and still found in the client store.
            if (_rGstin is not null && _p.Clients.Find(_rGstin) is { } c)
                OpenPortal(c, null, PortalDialog.Mode.SyncReturns);
        };
        _bands.Add(band);
        return band;
    }

    private void UpdateBands()
    {
        var clients = _clients.Where(c => !c.Archived).Select(c => (c.Gstin, c.LegalName)).ToList();
        // Drops a selection that points to an archived or unknown client, so the view falls back
        // to all clients.
        if (_rGstin is not null && clients.All(c => c.Gstin != _rGstin)) _rGstin = null;
        string[] wellKnown = [Periods.CurrentFy(DateOnly.FromDateTime(DateTime.Today)), Periods.PreviousFy(DateOnly.FromDateTime(DateTime.Today))];
        // Offers the current and previous FY plus any stored years of the selected client,
        // de-duplicated and sorted newest first as strings. The list is never empty, so years[0]
        // exists.
        List<string> years = [.. wellKnown.Concat(_rGstin is null ? Array.Empty<string>() : _p.Returns.Years(_rGstin)).Distinct().OrderByDescending(y => y)];
        // A year not in the list, such as one that only another client had, snaps to the newest
        // year.
        if (!years.Contains(_rFy)) _rFy = years[0];
        string? filer = null;
        string client, synced;
        if (_rGstin is null)
        {
            client = $"All clients · {clients.Count}";
            // Counts clients with at least one recorded sync.
            int anySynced = clients.Count(c => _p.Returns.Syncs(c.Gstin).Any());
            synced = $"{anySynced} of {clients.Count} synced";
        }
        else
        {
            // First cannot miss here, because the check above cleared any GSTIN that is not in
            // clients.
            client = clients.First(c => c.Gstin == _rGstin).LegalName;
            // Any filer code other than Q or M shows an empty string, not null.
            filer = _p.Returns.Filer(_rGstin) switch { "Q" => "Quarterly (QRMP) filer", "M" => "Monthly filer", _ => "" };
            var last = _p.Returns.Syncs(_rGstin).FirstOrDefault();
            // Only "ok" and "partial" syncs show a plain time; any other status adds "(failed)".
            synced = last is null ? "● Not synced yet"
                : $"● Synced {last.StartedAtUtc.ToLocalTime():dd MMM HH:mm}{(last.Status is "ok" or "partial" ? "" : " (failed)")}";
        }
        foreach (ReturnsBand band in _bands)
            band.Show(clients, _rGstin, years, _rFy, client, filer, synced, _rGstin is not null);
    }

    private void ShowReturnsPages()
    {
        UpdateBands();
        ShowRisks();
        // The returns page is also redrawn whenever no client is selected, even when it is not the
        // current page.
        if (_current == "returns" || _rGstin is null) ShowReturns();
        if (_current == "recon") ShowRecon();
        if (_current == "register") ShowRegister();
    }

    // --------------------------- RISK RADAR -------------------------------

    private Panel BuildRisksPage()
    {
        Panel page = new() { BackColor = Color.White };

        FlowLayoutPanel top = Toolbar();
        top.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(4, 6, 0, 4),
            Text = "Mismatches the department's analytics usually turn into notices, found in the synced returns. "
                 + "Filter with ▾ on the column headings.",
        });

        // These column names are the keys used by HeaderFilter and by the cell lookups in
        // ShowRisks.
        _riskGrid.Columns.Add("client", "Client");
        _riskGrid.Columns.Add("risk", "Risk");
        _riskGrid.Columns.Add("fy", "FY");
        _riskGrid.Columns.Add("amount", "Amount");
        _riskGrid.Columns.Add("sev", "Severity");
        _riskGrid.Columns.Add("status", "Status");
        _riskGrid.Columns["client"].FillWeight = 180;
        _riskGrid.Columns["risk"].FillWeight = 150;
        _riskGrid.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _riskGrid.SelectionChanged += (_, _) => ShowRiskDetail();
        // Amount is the only column that cannot be filtered. The page opens showing open risks
        // only.
        _riskFilter = new HeaderFilter(_riskGrid, "client", "risk", "fy", "sev", "status");
        _riskFilter.Set("status", ["Open"]);
        _riskFilter.Changed += (_, _) => ShowRiskDetail();

        FlowLayoutPanel detail = new()
        {
            Dock = DockStyle.Right,
            Width = 470,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20, 16, 16, 16),
            BackColor = Theme.Paper,
        };
        detail.Controls.AddRange([_riskTitle, _riskBody, _riskActions]);
        _riskBody.Margin = new Padding(3, 10, 3, 14);

        // WinForms docks controls from the last added to the first. The band therefore takes the
        // top edge first, the toolbar sits under it, and the detail panel takes the right side
        // before the grid.
        page.Controls.Add(_riskGrid);
        page.Controls.Add(detail);
        page.Controls.Add(top);
        page.Controls.Add(Band("Returns & ITC · Risk Radar"));
        return page;
    }

    private void LoadRisks()
    {
        // Archived clients contribute no risks; _openRisks is the open subset.
        _allRisks = _clients.Where(c => !c.Archived).SelectMany(c => _p.Risks.List(c.Gstin)).ToList();
        _openRisks = _allRisks.Where(r => r.Status == "open").ToList();
    }

    private void ShowRisks()
    {
        Dictionary<string, string> names = _clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        // Sorts high before medium, deadline and low; an unknown severity ranks 4 and goes last.
        // Ties put the larger amount first.
        Dictionary<string, int> sevRank = new() { ["high"] = 0, ["medium"] = 1, ["deadline"] = 2, ["low"] = 3 };
        var list = _allRisks
            .Where(r => _rGstin is null || r.Gstin == _rGstin)
            .OrderBy(r => sevRank.GetValueOrDefault(r.Severity, 4))
            .ThenByDescending(r => r.Amount)
            .ToList();
        // Rows are keyed "gstin/id", the same string SelectedRisk and OpenRisk compare with a
        // row's Tag.
        Keep(_riskGrid, list, r => r.Gstin + "/" + r.Id, (row, r) =>
        {
            // An amount of zero or less shows a dash. Severity must be non-empty, since its first
            // letter is upper-cased ("medium" becomes "Medium").
            row.SetValues(
                names.GetValueOrDefault(r.Gstin) ?? r.Gstin,
                Risk.KindLabel(r.Kind),
                r.Fy,
                r.Amount > 0 ? Money.Short(r.Amount) : "—",
                char.ToUpperInvariant(r.Severity[0]) + r.Severity[1..],
                StatusText(r.Status));
            row.Cells["sev"].Style.ForeColor = r.Severity == "high" ? Theme.Danger
                : r.Severity == "medium" ? ColorTranslator.FromHtml("#c07a12") : Theme.Blue;
            row.Cells["sev"].Style.Font = Theme.Bold;
            // Only open high and medium risks get a tinted row; decided rows stay white.
            row.DefaultCellStyle.BackColor = r.Status != "open" ? Color.White
                : r.Severity == "high" ? ColorTranslator.FromHtml("#fdf0ef")
                : r.Severity == "medium" ? ColorTranslator.FromHtml("#fff7e8") : Color.White;
        });
        // The null check covers the case where the filter has not been built yet.
        _riskFilter?.Apply();
        ShowRiskDetail();
    }

    private static string StatusText(string s) => s switch
    {
        "open" => "Open", "accepted" => "Accepted", "dismissed" => "Dismissed", "resolved" => "Resolved", _ => s,
    };

    private Risk? SelectedRisk()
    {
        // A selected row hidden by the filter counts as no selection.
        if (_riskGrid.SelectedRows.Count == 0 || !_riskGrid.SelectedRows[0].Visible) return null;
        return _allRisks.FirstOrDefault(r => r.Gstin + "/" + r.Id == (string)_riskGrid.SelectedRows[0].Tag!);
    }

    private void ShowRiskDetail()
    {
        _riskActions.Controls.Clear();
        if (SelectedRisk() is not { } r)
        {
            // Also true for an empty grid, because All over no rows is true.
            bool none = _riskGrid.Rows.Cast<DataGridViewRow>().All(x => !x.Visible);
            _riskTitle.Text = none ? "No risks here" : "Select a risk";
            // There are three cases: risks exist but all are filtered out, no risks exist at all,
            // or rows are visible but none is selected.
            _riskBody.Text = none && _allRisks.Count > 0
                ? "None match the filters (▾ on the column headings)."
                : none
                    ? "Risks appear once the client's returns are synced from the GST portal (Sync returns, top right)."
                    : "Its suggested fix and the legal basis appear here.";
            return;
        }

        RiskFix fix = RiskRadar.Suggestion(r);
        string client = _clients.FirstOrDefault(c => c.Gstin == r.Gstin)?.LegalName ?? r.Gstin;
        _riskTitle.Text = fix.Title;
        // Unfiled-return risks list each return with its due date; other kinds list the two
        // compared amounts and their difference.
        string months = string.Join("\n", r.Months.Select(m => r.Kind == "not_filed"
            ? $"   • {m.Label}: {m.Return} due {m.Due:dd-MM-yyyy}"
            : $"   • {m.Label}: {Money.Inr(m.A)} vs {Money.Inr(m.B)} (difference {Money.Inr(m.Gap)})"));
        // A decided risk adds who decided it, and the note in quotes when there is one.
        _riskBody.Text = $"{client} · FY {r.Fy}\n\n{fix.Why}\n\nWhat to do\n{string.Join("\n", fix.Steps.Select((s, i) => $"   {i + 1}. {s}"))}\n\n"
                         + $"Legal basis\n   {fix.Basis}\n\nPeriods\n{months}"
                         + (r.Status == "open" ? "" : $"\n\n{StatusText(r.Status)} by {r.DecidedBy}{(r.Note.Length > 0 ? ": \"" + r.Note + "\"" : "")}");
        // Open risks offer accept and dismiss, and accepted or dismissed ones offer reopen.
        // Resolved risks get no buttons.
        if (r.Status == "open")
        {
            Button accept = Theme.Primary("Accept: we'll fix it");
            accept.Click += (_, _) => DecideRisk(r, "accept", "");
            Button dismiss = Theme.Secondary("Dismiss…");
            dismiss.Click += (_, _) =>
            {
                // Cancelling the prompt leaves the risk untouched; dismissal needs the returned
                // note.
                if (Prompt.Ask(this, "Dismiss this risk", "Why is this not a risk? The reason is kept in the record.", true) is { } note)
                    DecideRisk(r, "dismiss", note);
            };
            _riskActions.Controls.AddRange([accept, dismiss]);
        }
        else if (r.Status is "accepted" or "dismissed")
        {
            Button reopen = Theme.Secondary("Reopen");
            reopen.Click += (_, _) => DecideRisk(r, "reopen", "");
            _riskActions.Controls.Add(reopen);
        }
    }

    private void DecideRisk(Risk r, string action, string note)
    {
        // A non-null error message stops the action before anything is audited or refreshed.
        string? err = _p.Risks.Decide(r.Gstin, r.Id, action, note, _p.Actor);
        if (err is not null) { MessageBox.Show(this, err, Text); return; }
        _p.Audit.Write(_p.Actor, "risk." + action, "client", r.Gstin, $"{r.Kind} FY {r.Fy}" + (note.Length > 0 ? " · " + note : ""));
        RefreshAll();
    }

    /// <summary>Opens the risk page on the given risk with its filter widened and its row selected.</summary>
    private void OpenRisk(string gstin, string id)
    {
        // Shows every status so the row is visible even if the risk was already decided. Setting
        // _rGstin narrows the bands and grid to that client.
        _riskFilter?.Set("status", ["Open", "Accepted", "Dismissed", "Resolved"]);
        _rGstin = gstin;
        Go("risks");
        ShowReturnsPages();
        // Runs after the grid is rebuilt. If no row matches, the selection stays as it was and the
        // detail panel shows its prompt text.
        foreach (DataGridViewRow row in _riskGrid.Rows)
            if ((string)row.Tag! == gstin + "/" + id)
            {
                _riskGrid.ClearSelection();
                row.Selected = true;
                _riskGrid.CurrentCell = row.Cells[0];
            }
        ShowRiskDetail();
    }
}
