/*
 * Builds the main window's right-click menus for the notice and client grids, its keyboard
 * shortcuts, the data-folder switch and the dashboard page. Grid rows map back to records through
 * the string in each row's Tag: a notice id in the notice grid and a GSTIN in the client grid.
 * Most actions open a dialog (NoticeDialog, ClientDialog, PortalDialog) and then call RefreshAll
 * so grids and dashboard reread from _p. BuildDashboard creates the dashboard controls and their
 * layout once. ShowDashboard fills them from _notices, _clients, _allRequests, _openRisks and
 * _lastChecks, and OpenTarget turns a lane link's "kind:a/b" string into the matching window.
 */
using Evraria.GstGuard.App.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;
using System.Diagnostics;
using System.Drawing;

namespace Evraria.GstGuard.App.Forms;

sealed partial class MainForm : Form
{
#pragma warning disable CA1416

    // ---- menus and row actions -----------------------------------------------------------
    ContextMenuStrip NoticeMenu(int row)
    {
        // NoticeAt gives null for a row outside the grid or an id missing from _notices. The menu
        // is then returned empty rather than null, so callers always get a menu to show.
        var n = NoticeAt(row);
        var m = new ContextMenuStrip { Font = Theme.Body };
        if (n is null) return m;
        m.Items.Add("Open…", null, (_, _) => EditNotice(row));
        m.Items.Add("Edit details…", null, (_, _) => { if (NoticeDialog.Edit(this, _p, n)) RefreshAll(); });
        var status = new ToolStripMenuItem("Change status");
        // Adds one submenu item per status pair, with a check mark on the notice's current status.
        // Picking that same status again does nothing, because ChangeStatus returns early.
        foreach (var (code, label) in NoticeStatus.All)
            status.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) => ChangeStatus(n, code)) { Checked = code == n.Status });
        m.Items.Add(status);
        m.Items.Add("Open documents folder", null, (_, _) => OpenFolder(_p.Paths.NoticeFilesDir(n.Gstin, n.Id)));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Request documents from the client…", null, (_, _) => NewRequest(n));
        m.Items.Add("Reply draft…", null, (_, _) => OpenDraft(n.Gstin, n.Id));
        // Adds one item per request for this notice that isn't cancelled. The counts come from
        // Total minus Pending: a request with Total 5 and Pending 2 shows "(3/5 in)".
        foreach (var r in _p.Requests.ForNotice(n.Gstin, n.Id).Where(r => r.Status != "cancelled"))
            m.Items.Add($"Client request of {r.CreatedAtUtc.ToLocalTime():dd MMM} ({r.Total - r.Pending}/{r.Total} in)…", null, (_, _) => OpenRequest(r));
        // Re-downloading is offered only when the notice has a portal reference and its GSTIN
        // still resolves to a client profile.
        if (n.PortalRef.Length > 0)
        {
            var client = _p.Clients.Find(n.Gstin);
            if (client is not null)
                m.Items.Add("Download again from the portal…", null, (_, _) => OpenPortal(client, n, PortalDialog.Mode.CheckNotices));
        }
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Show this client's notices only", null, (_, _) => FilterByClient(n.Gstin));
        return m;
    }

    ContextMenuStrip ClientMenu(int row)
    {
        // A row outside the grid, or a GSTIN no longer in the client store, gives a null client
        // and an empty menu.
        var c = row >= 0 && row < _clientGrid.Rows.Count ? _p.Clients.Find((string)_clientGrid.Rows[row].Tag!) : null;
        var m = new ContextMenuStrip { Font = Theme.Body };
        if (c is null) return m;
        m.Items.Add("Edit…", null, (_, _) => EditClient(row));
        m.Items.Add("Add notice…", null, (_, _) => { if (NoticeDialog.AddNew(this, _p, c.Gstin)) RefreshAll(); });
        m.Items.Add("Show notices", null, (_, _) => { FilterByClient(c.Gstin); Go("notices"); });
        // Archived clients get neither portal item. Editing, adding notices, showing returns and
        // restoring stay available.
        if (!c.Archived) m.Items.Add("Check GST portal for notices…", null, (_, _) => OpenPortal(c, null));
        if (!c.Archived) m.Items.Add("Sync returns from the GST portal…", null,
            (_, _) => OpenPortal(c, null, PortalDialog.Mode.SyncReturns));
        m.Items.Add("Returns month by month…", null, (_, _) => { Go("returns"); PickClient(c.Gstin); });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(c.Archived ? "Restore" : "Archive", null, (_, _) => ToggleArchive(c));
        return m;
    }

    Notice? NoticeAt(int row)
    {
        // The lookup goes against the in-memory _notices list, so it reflects the last refresh
        // rather than the store.
        if (row < 0 || row >= _noticeGrid.Rows.Count) return null;
        var id = (string)_noticeGrid.Rows[row].Tag!;
        return _notices.FirstOrDefault(n => n.Id == id);
    }

    void EditNotice(int row) { if (NoticeAt(row) is { } n) OpenNotice(n); }

    // Every entry point into a notice goes through the notice's own window - edit details,
    // draft and documents all at once.
    void OpenNotice(Notice n)
    {
        NoticeDialog.Edit(this, _p, n);
        RefreshAll();
    }

    void ChangeStatus(Notice n, string status)
    {
        if (status == n.Status) return;
        // Choosing "filed" saves nothing here. If the notice is not in the grid, for example
        // because a filter hides it, the choice silently does nothing.
        if (status == "filed")
        {
            // "Filed" is a date, not a flag - open the workspace and let the date prompt appear.
            var row = _noticeGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Tag! == n.Id)?.Index ?? -1;
            if (row >= 0) EditNotice(row);
            return;
        }
        // Re-read before writing so a concurrent edit of the notes isn't overwritten.
        var fresh = _p.Notices.Get(n.Gstin, n.Id);
        // The notice is loaded again from the store. If it has since been deleted, the status
        // change is dropped without a message.
        if (fresh is null) return;
        var from = fresh.Status;
        fresh.Status = status;
        // On a failed save the user sees the store's message and nothing is audited. The audit
        // entry is written only after a successful save, with the old status taken from the fresh
        // copy.
        var res = _p.Notices.Save(fresh, _p.Actor);
        if (!res.Ok) { MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        _p.Audit.Write(_p.Actor, "notice.status", "notice", n.Id, from + " → " + status);
        RefreshAll();
    }

    void OpenPortal(ClientProfile c, Notice? refetch, PortalDialog.Mode mode = PortalDialog.Mode.CheckNotices)
    {
        // RefreshAll runs however the portal dialog is closed, unlike EditClient, which refreshes
        // only on OK.
        using var d = new PortalDialog(_p, c, refetch, mode); d.ShowDialog(this); RefreshAll();
    }

    void EditClient(int row)
    {
        // The row index is used unchecked here. Callers pass rows that the context menu already
        // validated.
        var c = _p.Clients.Find((string)_clientGrid.Rows[row].Tag!);
        if (c is null) return;
        using var d = new ClientDialog(_p, c);
        if (d.ShowDialog(this) == DialogResult.OK) RefreshAll();
    }

    void ToggleArchive(ClientProfile c)
    {
        // Only archiving asks for confirmation; restoring happens straight away. Cancelling the
        // prompt leaves the client unchanged and writes no audit entry.
        if (!c.Archived && MessageBox.Show(this,
                "Archive " + c.LegalName + "? Its notices stay on the data folder, and it can be restored later. Archiving doesn't free its licence slot.",
                Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        var res = _p.Clients.SetArchived(c.Gstin, !c.Archived, _p.Actor);
        // On failure the store's message is shown, and no audit entry or refresh follows.
        if (!res.Ok) { MessageBox.Show(this, res.Message, Text); return; }
        _p.Audit.Write(_p.Actor, c.Archived ? "client.restore" : "client.archive", "client", c.Gstin, c.LegalName);
        RefreshAll();
    }

    void FilterByClient(string? gstin) { _clientFilter = gstin; ShowNotices(); }

    // ---- shortcuts -----------------------------------------------------------------------
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape clears the client filter only on the notices page and only while a filter is set.
        // In every other case the key passes on to the base handling.
        if (keyData == Keys.Escape && _clientFilter is not null && _current == "notices") { FilterByClient(null); return true; }
        if (keyData == Keys.F5) { RefreshAll(); return true; }
        if (keyData == Keys.F1) { HelpForm.Open(this, HelpForm.TopicForPage(_current)); return true; }
        // Ctrl+N pre-selects the client currently filtered on, if any; otherwise it passes null.
        if (keyData == (Keys.Control | Keys.N)) { if (NoticeDialog.AddNew(this, _p, _clientFilter)) RefreshAll(); return true; }
        // Ctrl+K opens ClientDialog with no profile, which is the same dialog EditClient uses for
        // an existing one.
        if (keyData == (Keys.Control | Keys.K)) { using var d = new ClientDialog(_p, null); if (d.ShowDialog(this) == DialogResult.OK) RefreshAll(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- data folder ---------------------------------------------------------------------
    void ChangeDataFolder()
    {
        using var d = new DataFolderDialog(_p.Settings, firstRun: false);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // New clients, notices and audit go to the new folder from here, so a restart picks
        // up the migrated data instead of a stale in-memory copy of the old one.
        MessageBox.Show(this, "GST Guard will restart to use the new data folder.", Text);
        // The message box blocks until it is dismissed, so the restart happens only after the user
        // has read it.
        Application.Restart();
    }

    void OpenFolder(string path)
    {
        // The folder is created first so Explorer opens an existing folder, even for a notice that
        // has no documents yet. The path is quoted so spaces survive as one argument.
        try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't open " + path + ": " + ex.Message, Text); }
    }

    /// <summary>
    /// BeginInvoke needs a window handle. Without one, or after disposal, the action is dropped
    /// instead of raising an exception.
    /// </summary>
    void BeginInvokeSafe(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }

    // ---- dashboard -----------------------------------------------------------------------
    Panel BuildDashboard()
    {
        var page = new Panel { AutoScroll = true, BackColor = Theme.Paper };
        var hello = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Paper };
        hello.Controls.AddRange([_greeting, _greetingSub]);
        var add = Theme.Secondary("Add notice"); add.Click += (_, _) => { if (NoticeDialog.AddNew(this, _p, null)) RefreshAll(); };
        var check = Theme.Primary("Check GST portal"); check.Click += (_, _) => Go("portal");
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Paper };
        actions.Controls.AddRange([add, check]);
        _banner.Click += (_, _) => Go("portal");
        Shell.Tips.SetToolTip(_banner, "Open the GST portal page");

        // The KPI strip wraps to three across on narrow windows, which keeps every card
        // fully readable without a horizontal scrollbar.
        _kpis = [
            new KpiCard("Risks flagged", Color.FromArgb(0xC0, 0x7A, 0x12), "Open Risk Radar", () => Go("risks")),
            new KpiCard("Needing action", Theme.Danger, "Open the notices that need a next step", () => OpenNotices(1)),
            new KpiCard("To review", Theme.Blue, "Open the review queue", () => Go("review")),
            new KpiCard("Waiting on clients", Theme.Navy, "Open client responses", () => Go("requests")),
            new KpiCard("Open notices", Theme.Navy, "Open all open notices", () => OpenNotices(0)),
            new KpiCard("Demand proposed", Theme.Navy),
        ];
        // Shows six cards across from a width of 1060 and three below it. Every card row is 108
        // pixels tall.
        var kpiRow = new ResponsiveRow(w => w >= 1060 ? 6 : 3, (_, _) => 108);
        kpiRow.Controls.AddRange(_kpis);

        // Three even lanes at once on a desktop width, a stack on a narrow one - and tall
        // enough to show whatever they hold.
        var lanes = new ResponsiveRow(w => w >= 900 ? 3 : 1, (c, w) => ((Lane)c).DesiredHeight(w));
        lanes.Controls.AddRange([_laneRisks, _laneFollow, _laneSugg]);

        page.Controls.AddRange([hello, actions, _banner, kpiRow, lanes]);
        // Layout is done by hand on every Layout event. The first y adds AutoScrollPosition.Y,
        // which is negative after scrolling down, so children move with the scroll. A 1000-pixel
        // client width gives w = 960, which puts the KPIs three across and the lanes in three
        // columns.
        page.Layout += (_, _) => {
            int w = page.ClientSize.Width - 40;
            int y = 6 + page.AutoScrollPosition.Y;
            hello.Location = new Point(20, y);
            actions.Location = new Point(20 + w - actions.Width, y + 6);
            // Advances past whichever is taller, the two greeting labels plus 8 or the action
            // buttons, then adds a 14-pixel gap.
            y += Math.Max(_greeting.Height + _greetingSub.Height + 8, actions.Height) + 14;
            _banner.Visible = _bannerOn;
            // The banner takes 40 pixels plus a 14-pixel gap, 54 in all. When it is hidden, the
            // KPI row moves up into that space.
            if (_bannerOn) { _banner.SetBounds(20, y, w, 40); y += 54; }
            kpiRow.SetBounds(20, y, w, kpiRow.HeightFor(w)); y += kpiRow.Height + 14;
            // Subtracting AutoScrollPosition.Y below undoes the scroll offset, so
            // AutoScrollMinSize gets the full content height whatever the current scroll.
            lanes.SetBounds(20, y, w, lanes.HeightFor(w));
            // Tell the scroll area how tall the page really is.
            page.AutoScrollMinSize = new Size(0, y - page.AutoScrollPosition.Y + lanes.Height + 20);
        };
        return page;
    }

    /// <summary>
    /// Clears the client filter and the search text so the chosen filter index applies to every
    /// client. The KPI cards pass 0 for all open notices and 1 for those needing action.
    /// </summary>
    void OpenNotices(int filter) { _clientFilter = null; _noticeSearch.Text = ""; _noticeFilter.SelectedIndex = filter; Go("notices"); }

    void ShowDashboard()
    {
        // _kpis stays empty until BuildDashboard has run, so calls made before that are ignored.
        if (_kpis.Length == 0) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A client counts as stale unless its last check came back "ok" or "partial" within
        // the last 7 days - a failed or wrong-login check said nothing about the portal.
        int portalStale = _clients.Where(c => !c.Archived).Count(c =>
        { var last = _lastChecks.GetValueOrDefault(c.Gstin); return last is null || last.Status is not ("ok" or "partial") || last.StartedAtUtc < DateTime.UtcNow.AddDays(-7); });
        var allOpen = _allRequests.Where(r => r.Status == "open").ToList();
        // open counts distinct GSTINs with pending documents, and docs sums Pending across every
        // open request. Two open requests from one client with 2 and 3 pending give open 1 and
        // docs 5.
        var waiting = (open: allOpen.Where(r => r.Pending > 0).Select(r => r.Gstin).Distinct().Count(),
                   docs: allOpen.Sum(r => r.Pending));

        var rows = DashboardData.Build(_notices, _clients, _openRisks,
            n => allOpen.Where(r => r.NoticeId == n.Id).ToList() is { Count: > 0 } q
                ? new RequestCounts(q.Sum(r => r.Total), q.Sum(r => r.Pending), q.Sum(r => r.Received)) : null,
            DraftSuggestions().Concat(RequestSuggestions()).ToList(), waiting, portalStale, today);
        // The review page is filled from the same suggestion list as the dashboard lane, so both
        // show the same items.
        ShowReview(rows.Suggestions);
        int h = DateTime.Now.Hour;
        // Hours 0–11 say morning, 12–16 afternoon and 17 onward evening.
        _greeting.Text = (h < 12 ? "Good morning" : h < 17 ? "Good afternoon" : "Good evening") + ", " + FirstName(_p.Actor);
        int activeClients = _clients.Count(c => !c.Archived);
        _greetingSub.Text = $"{DateTime.Today:dddd, d MMM yyyy} · Everything that needs your attention across {activeClients} client GSTIN{(activeClients == 1 ? "" : "s")}";
        // The Layout handler reads _bannerOn, so the banner shows or hides on the next layout
        // pass.
        _bannerOn = rows.Kpis.PortalStale > 0;
        _banner.Text = $"{rows.Kpis.PortalStale} client{(rows.Kpis.PortalStale == 1 ? "" : "s")} not checked on the GST portal in the last 7 days. " +
            "New notices there are not in GST Guard until you check.   Check the GST portal →";

        var k = rows.Kpis;
        _kpis[0].Set(k.Risks.ToString(), k.RiskAmount > 0 ? Money.Short(k.RiskAmount) + " could become notices" : "from synced returns");
        _kpis[1].Set(k.NeedingAction.ToString(), $"{k.DueSoon} due in ≤ 7 days");
        _kpis[2].Set(k.Suggestions.ToString(), "prepared for you");
        _kpis[3].Set(k.WaitingClients.ToString(), $"{k.WaitingDocs} documents pending");
        _kpis[4].Set(k.OpenCount.ToString(), "across all clients");
        _kpis[5].Set(k.Demand == 0 ? "₹0" : Money.Short(k.Demand), "across open notices");

        // Each lane shows its empty-state text when its list is empty, and every row's link goes
        // through OpenTarget with a caption from CaptionFor.
        _laneRisks.Show(rows.Risks, "No open risks. Sync clients' returns on the GST portal page to check them.", 8, OpenTarget, CaptionFor);
        _laneFollow.Show(rows.FollowUps, "Nothing is waiting.", 12, OpenTarget, CaptionFor);
        _laneSugg.Show(rows.Suggestions, "Nothing to review.", 12, OpenTarget, CaptionFor);
        // Forces a layout pass so the new banner visibility and lane heights take effect without
        // waiting for a resize.
        _pages["dash"].PerformLayout();
        _laneRisks.Parent?.Parent?.PerformLayout();
    }

    // A user name like "first.last" would otherwise greet the whole string with the dot still
    // in it. Split on the separators and take the first part.
    static string FirstName(string actor)
        => actor.Length == 0 ? "" : char.ToUpperInvariant(actor[0]) + actor[1..].Split('.', '_', ' ')[0];

    // Each lane row ends in a link - say what following it opens.
    static string CaptionFor(DashItem i) => i.Action switch
    {
        "See fix" => "See the suggested fix",
        "Assign" => "Open the notice and assign it",
        "Request" => "Open the notice to request documents",
        "Review" => "Open and review",
        _ => "Open the notice",
    };

    void OpenTarget(string target)
    {
        // Targets look like "notice:GSTIN/id", with two parts after the colon for notice, risk and
        // draft and three for request, where only the third part is matched against request ids.
        // An unknown kind, a wrong part count or a record that can't be found makes the link do
        // nothing.
        var colon = target.IndexOf(':');
        var kind = target[..colon];
        var parts = target[(colon + 1)..].Split('/');
        if (kind == "notice" && parts.Length == 2 && _p.Notices.Get(parts[0], parts[1]) is { } n) { OpenNotice(n); return; }
        if (kind == "risk" && parts.Length == 2) { OpenRisk(parts[0], parts[1]); return; }
        if (kind == "draft" && parts.Length == 2) { OpenDraft(parts[0], parts[1]); return; }
        if (kind == "request" && parts.Length == 3 && _allRequests.FirstOrDefault(r => r.Id == parts[2]) is { } r) OpenRequest(r);
    }
}
