/*
 * Builds and fills three pages of the main form: the inbox of client and staff mail, the Office
 * setup tabs, and the purchase register page. Each Build method creates its controls once and
 * wires events that re-render from fields shared with the rest of the form. LoadMailbox reads
 * mailbox entries into _mailRows, and ShowMailbox filters and pages that list in memory whenever
 * the filter or pager changes. UpdateOffice writes into labels that BuildOfficeTab stored under
 * string keys in _officeLabels, so the two must agree on those keys. ShowRegister renders the
 * register and then always resizes the summary header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

internal sealed partial class MainForm : Form
{
    private Panel BuildMailboxPage()
    {
        var page = new Panel { BackColor = Color.White };

        // The item order matters because ShowMailbox maps indexes 1, 2 and 3 to result codes, so
        // reordering these items changes what each choice shows.
        _mailFilter.Items.AddRange(["All", "Client documents (filed with requests)", "Notices forwarded by staff", "Refused or not added"]);
        _mailFilter.SelectedIndex = 0;
        // A new filter goes back to the first page, because the old page may lie past the end of
        // the shorter list, while paging keeps the current page.
        _mailFilter.SelectedIndexChanged += (_, _) => ShowMailbox(resetPage: true);
        _mailPager.PageChanged += (_, _) => ShowMailbox(resetPage: false);

        var check = Theme.Primary("Check for responses now");
        check.Click += async (_, _) =>
        {
            // The button stays disabled while the poll runs so a second click can't start another
            // poll, and the finally block re-enables it even when the poll fails.
            check.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // PollAsync returns the number of new messages, and the grid is reloaded before
                // the message box so the user already sees the new rows when the count appears.
                var fresh = await _p.Mailbox.PollAsync();
                LoadMailbox();
                RefreshAll();
                MessageBox.Show(this, fresh == 0 ? "No new mail." : $"{fresh} new message(s) read.", Text);
            }
            catch (Exception ex)
            {
                // Every exception is turned into a warning box, so nothing escapes the async event
                // handler.
                MessageBox.Show(this, "Couldn't read the mailbox: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                check.Enabled = true;
                UseWaitCursor = false;
            }
        };

        var back = Theme.Secondary("‹  Client responses");
        back.Click += (_, _) => Go("requests");

        var bar = Toolbar();
        bar.Controls.AddRange([back, check, _mailFilter, _mailState]);

        _mailGrid.Columns.Add("when", "Received");
        _mailGrid.Columns.Add("from", "From");
        _mailGrid.Columns.Add("subject", "Subject");
        _mailGrid.Columns.Add("result", "What GST Guard did");
        _mailGrid.Columns["subject"].FillWeight = 180;
        _mailGrid.Columns["result"].FillWeight = 220;

        page.Controls.Add(_mailGrid);
        page.Controls.Add(_mailPager);
        page.Controls.Add(bar);
        page.Controls.Add(Ui.Header("Inbox", "Documents clients email in answer to requests (filed against their request), and notices staff forward. Read every 5 minutes; set it up on Office setup → Responses inbox."));
        return page;
    }

    private void LoadMailbox()
    {
        // Only the 5000 entries returned by Recent are kept, and all filtering and paging below
        // work on this list alone, so entries beyond it never reach the grid.
        _mailRows = _p.Mailbox.Recent(5000);
        var settings = _p.OfficeSettings.Load();
        _mailState.Text = settings.Mailbox.Configured ? "Reading " + settings.Mailbox.User : "Not set up yet: Office setup → Responses inbox";
        // Passing false keeps the user on the page they were viewing after a reload.
        ShowMailbox(resetPage: false);
    }

    private void ShowMailbox(bool resetPage)
    {
        // Index 3 groups four result codes as refused, and any other result code shows only under
        // All; for example "notices_created" appears under index 2 and under All.
        var rows = _mailRows.Where(e => _mailFilter.SelectedIndex switch
        {
            1 => e.Result == "client_documents",
            2 => e.Result == "notices_created",
            3 => e.Result is "sender_not_allowed" or "no_attachment" or "no_client" or "failed",
            _ => true
        }).ToList();

        // The pager gets the filtered count before its Skip and Take are read, so the page window
        // matches the rows that passed the filter.
        _mailPager.SetTotal(rows.Count, resetPage);
        _mailGrid.Rows.Clear();
        foreach (var e in rows.Skip(_mailPager.Skip).Take(_mailPager.Take))
        {
            // Rows.Add returns the new row's index, which the styling below uses, and the UTC time
            // is shown in local time.
            var r = _mailGrid.Rows.Add(e.AtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"), e.From, e.Subject, MailResult(e));
            // Client documents get a green tint and notices a blue one, while a refused sender or
            // a failure gets red; "no_attachment" and "no_client" fall to the default white and
            // muted style even though the filter groups them with refusals.
            var (back, fore) = e.Result switch
            {
                "client_documents" => (ColorTranslator.FromHtml("#eef8f2"), Ui.Good),
                "notices_created" => (ColorTranslator.FromHtml("#eef4fc"), Theme.Blue),
                "sender_not_allowed" or "failed" => (ColorTranslator.FromHtml("#fdf0ef"), Theme.Danger),
                _ => (Color.White, Theme.Muted)
            };
            _mailGrid.Rows[r].DefaultCellStyle.BackColor = back;
            _mailGrid.Rows[r].Cells["result"].Style.ForeColor = fore;
            _mailGrid.Rows[r].Cells["result"].Style.Font = Theme.Bold;
        }
    }

    private Panel BuildOfficeTab()
    {
        // Settings sections sit as tab pages (Data folder, This computer, Licence,
        // and the further settings tabs). Each tab scrolls on its own.
        TabPage Tab(string text, Control card)
        {
            // AutoScroll lets a card taller than the tab scroll inside its own tab, and the card
            // sits 16 pixels in from the top left.
            var tab = new TabPage(text) { BackColor = Theme.Paper, Padding = new Padding(16), AutoScroll = true };
            card.Location = new Point(16, 16);
            tab.Controls.Add(card);
            return tab;
        }

        var page = new Panel { BackColor = Theme.Paper, Padding = new Padding(20, 0, 20, 16) };
        var header = Ui.Header("Office setup", "Where this office's GST Guard data lives, this computer, and the licence.");

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.Bold, Padding = new Point(16, 6) };

        var change = Theme.Secondary("Change data folder…");
        change.Click += (_, _) => ChangeDataFolder();
        var vault = Theme.Secondary("Open data folder");
        vault.Click += (_, _) => OpenFolder(_p.Paths.Root);
        // Ui.Card returns the outer section, which goes on a tab, and the inner container that the
        // rows are added to; each Ui.Row result is kept under a key that UpdateOffice looks up by
        // the same string.
        var (dataSection, data) = Ui.Card("Data folder", "Clients, notices and their documents, returns, portal checks and the audit trail. Every PC in the office, and every Windows user on this computer (for example on a VM), works on the same data folder.", 820, change, vault);
        _officeLabels["folder"] = Ui.Row(data, "Location", 820);
        _officeLabels["mode"] = Ui.Row(data, "Used by", 820);
        _officeLabels["reach"] = Ui.Row(data, "Status", 820);

        var logs = Theme.Secondary("Open log folder");
        logs.Click += (_, _) => OpenFolder(_p.Paths.LogDirectory);
        var updates = Theme.Primary("Check for updates");
        // A manual check passes quiet false, so the outcome is also shown in a message box.
        updates.Click += async (_, _) => await CheckForUpdatesAsync(quiet: false);
        var (machineSection, machine) = Ui.Card("This computer", "Settings, logs, the licence and saved GST portal logins stay with each Windows user on each computer (passwords encrypted for that user) and never go on the data folder.", 820, updates, logs);
        _officeLabels["version"] = Ui.Row(machine, "GST Guard version", 820);
        _officeLabels["updates"] = Ui.Row(machine, "Updates", 820);
        _officeLabels["pc"] = Ui.Row(machine, "Computer", 820);
        _officeLabels["user"] = Ui.Row(machine, "Windows user", 820);
        _officeLabels["jobs"] = Ui.Row(machine, "Background jobs", 820);
        _officeLabels["logins"] = Ui.Row(machine, "Portal logins saved", 820);

        var (licenceSection, lic) = Ui.Card("Licence", "GST Guard is licensed by client companies (GSTINs): each client takes a slot. Archiving a client doesn't free its slot. Plans, renewals and more slots are arranged with Evraria.", 820);
        _officeLabels["customer"] = Ui.Row(lic, "Licensed to", 820);
        _officeLabels["plan"] = Ui.Row(lic, "Plan", 820);
        _officeLabels["ends"] = Ui.Row(lic, "Valid until", 820);
        // The slots row is built by hand rather than with Ui.Row so that the count, the meter and
        // the note on unlicensed clients stack vertically under one caption.
        lic.Controls.Add(new Label { Text = "Client slots", ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(3, 5, 8, 5) });
        var slotsRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        // This label is stored in the same dictionary so that UpdateOffice fills it like the rows
        // made by Ui.Row.
        _officeLabels["slots"] = new Label { AutoSize = true, ForeColor = Theme.Navy, Margin = new Padding(3, 5, 3, 2) };
        slotsRow.Controls.AddRange([_officeLabels["slots"], _slotsMeter, _unlicensed]);
        lic.Controls.Add(slotsRow);
        _officeLabels["seats"] = Ui.Row(lic, "People at once", 820);
        _officeLabels["ocr"] = Ui.Row(lic, "Notices read with AI", 820);

        tabs.TabPages.Add(Tab("Data folder", dataSection));
        tabs.TabPages.Add(Tab("This computer", machineSection));
        tabs.TabPages.Add(Tab("Licence", licenceSection));
        // AddSettingsTabs receives the same Tab helper, so its pages get the same padding,
        // scrolling and card position.
        AddSettingsTabs(tabs, Tab);

        page.Controls.Add(tabs);
        var noteStrip = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Theme.Paper };
        noteStrip.Controls.Add(_partnerNote);
        _partnerNote.Location = new Point(4, 2);
        page.Controls.Add(noteStrip);
        page.Controls.Add(header);
        return page;
    }

    private void UpdateOffice()
    {
        // UpdateOffice can run before BuildOfficeTab has filled _officeLabels. Without this return, the
        // lookups below would throw KeyNotFoundException.
        if (_officeLabels.Count == 0) return;
        // A local data folder always counts as reachable, while a shared one counts only when
        // Directory.Exists can see its shared folder.
        var reachable = !_p.Paths.IsShared || Directory.Exists(_p.Paths.SharedFolder);
        _officeLabels["folder"].Text = _p.Paths.Root;
        _officeLabels["mode"].Text = _p.Paths.IsShared ? "Every PC in the office (shared network folder)" : "Every Windows user on this computer";
        _officeLabels["reach"].Text = reachable ? "● Connected" : "● Can't be reached: check the office network";
        _officeLabels["reach"].ForeColor = reachable ? Ui.Good : Theme.Danger;

        _officeLabels["version"].Text = Updates.Current;
        // The default text is set only when the label is empty, so text already there, such as an
        // earlier check result, survives each refresh.
        if (_officeLabels["updates"].Text.Length == 0) _officeLabels["updates"].Text = "Not checked yet";

        _officeLabels["pc"].Text = _p.Identity.MachineName;
        _officeLabels["user"].Text = _p.Identity.UserName;
        // Three cases are shown: jobs run on this machine, they run on another named machine that
        // this one takes over from, or no runner is known yet.
        _officeLabels["jobs"].Text = _p.Jobs.IsRunner ? "Run here (reminders, mailbox, portal checks)" : _p.Jobs.OtherRunner is { } other ? $"Run on {other.MachineName} ({other.UserName}); taken over here if that stops" : "Not started yet";
        // Each client's GSTIN is looked up in the saved portal logins; for example, 3 hits among
        // 10 clients shows "3 of 10 clients".
        var logins = _clients.Count(c => _p.PortalLogins.Get(c.Gstin) != null);
        _officeLabels["logins"].Text = logins == 0 ? "None" : $"{logins} of {_clients.Count} clients";

        var lic = _p.Licence;
        // Without a licence every licence row shows a dash, the meter is hidden, and the method
        // returns before any licence field is read.
        if (lic == null)
        {
            _officeLabels["customer"].Text = "No licence: development run";
            _officeLabels["customer"].ForeColor = Theme.Gold;
            foreach (var key in (string[])["plan", "ends", "slots", "seats", "ocr"])
                _officeLabels[key].Text = "—";
            _slotsMeter.Visible = false;
            return;
        }
        // Slot usage is known only when Slots is a ServerClientSlots, and otherwise used stays
        // null and the count shows "?".
        var server = _p.Slots as ServerClientSlots;
        var today = DateOnly.FromDateTime(DateTime.Today);
        _officeLabels["customer"].Text = lic.CustomerName;
        _officeLabels["plan"].Text = lic.Plan;
        // days is null when there is no end date, and a null compares false below, so the text
        // stays Navy; an end date 10 days ahead gives "10 days left" in red, since 10 < 30, and a
        // past date gives a negative count that shows "ended".
        var days = lic.EndsOn?.DayNumber - today.DayNumber;
        _officeLabels["ends"].Text = lic.EndsOn == null ? "—" : $"{lic.EndsOn:dd-MM-yyyy} · {(days < 0 ? "ended" : $"{days} days left")}";
        _officeLabels["ends"].ForeColor = days < 30 ? Theme.Danger : Theme.Navy;
        var used = server?.Used;
        // A MaxClients of zero or less means no limit; for example, 7 used of 10 shows "7 of 10
        // used", and the meter ratio becomes 0.7.
        _officeLabels["slots"].Text = lic.MaxClients <= 0
            ? (used == null ? "No limit" : $"{used} used · no limit")
            : (used == null ? $"? of {lic.MaxClients} used" : $"{used} of {lic.MaxClients} used");
        _slotsMeter.Visible = used != null && lic.MaxClients > 0;
        // The zero check keeps the division from running with a zero MaxClients.
        _slotsMeter.Ratio = used == null || lic.MaxClients == 0 ? 0 : (double)used.Value / lic.MaxClients;
        // The ?? 0 covers a null server or a null list, and a visible note implies server is
        // non-null for the join below.
        _unlicensed.Visible = (server?.Unlicensed?.Count ?? 0) > 0;
        if (_unlicensed.Visible)
            _unlicensed.Text = "Not covered by the plan: " + string.Join(", ", server.Unlicensed) + ". A larger plan is needed for these clients.";
        _officeLabels["seats"].Text = $"Up to {lic.MaxSeats}";
        _officeLabels["ocr"].Text = $"{lic.MonthlyOcrPages} pages a month";
    }

    private async Task CheckForUpdatesAsync(bool quiet)
    {
        // A second call made while a check is still running returns at once, and the flag is
        // cleared in finally even when the check throws.
        if (_checkingUpdates) return;
        _checkingUpdates = true;
        SetUpdateLine("Checking…", Theme.Muted);
        try
        {
            var updates = new Evraria.GstGuard.Core.Licensing.Updates(_p.Settings.LicenceServerUrl);
            var latest = await updates.LatestAsync();
            // When the server's version is not newer than the running one, the method reports up
            // to date and returns without a dialog.
            if (!Evraria.GstGuard.Core.Licensing.Updates.IsNewer(latest.Version, Evraria.GstGuard.Core.Licensing.Updates.Current))
            {
                SetUpdateLine($"Up to date (checked {DateTime.Now:dd MMM HH:mm})", Ui.Good);
                if (!quiet) MessageBox.Show(this, $"You have the latest version of GST Guard ({Evraria.GstGuard.Core.Licensing.Updates.Current}).", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetUpdateLine($"Version {latest.Version} is available", Theme.Gold);
            // A quiet check offers the same non-mandatory version only once; if two background
            // checks both find the same version, only the first opens the dialog, while a manual
            // check always does.
            if (quiet && _updateOffered == latest.Version && !latest.Mandatory) return;
            _updateOffered = latest.Version;
            using var dialog = new UpdateDialog(updates, latest);
            dialog.ShowDialog(this);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            SetUpdateLine("Couldn't check: the licence server can't be reached", Theme.Danger);
            if (!quiet) MessageBox.Show(this, "Couldn't check for updates.\n\n" + ex.Message, "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _checkingUpdates = false;
        }
    }

    private Panel BuildRegisterPage()
    {
        var page = new Panel { BackColor = Color.White };

        var upload = Theme.Primary("Upload purchase register…");
        upload.Click += (_, _) => UploadRegister();
        var template = Theme.Secondary("Download template");
        template.Click += (_, _) => SaveTemplate();
        var skipped = Theme.Secondary("Rows skipped…");
        skipped.Click += (_, _) =>
        {
            // The pattern matches only a loaded register that has skipped rows, and just the first
            // 60 are listed so the box stays readable.
            if (_register is { Skipped.Count: > 0 } reg)
                MessageBox.Show(this, string.Join(Environment.NewLine, reg.Skipped.Take(60)), "Rows skipped in the register");
            else
                MessageBox.Show(this, "No rows were skipped.", Text);
        };

        // A new search or a new month choice goes back to the first page, and paging keeps the
        // current one.
        _regSearch.TextChanged += (_, _) => ShowRegisterRows(resetPage: true);
        _regPager.PageChanged += (_, _) => ShowRegisterRows(resetPage: false);
        _regMonths.Picked += () => ShowRegisterRows(resetPage: true);

        var bar = Toolbar();
        bar.Controls.AddRange([upload, template, skipped, _regSearch]);

        _regGrid.Columns.Add("date", "Invoice date");
        _regGrid.Columns.Add("no", "Invoice no");
        _regGrid.Columns.Add("gstin", "Supplier GSTIN");
        _regGrid.Columns.Add("party", "Supplier");
        _regGrid.Columns.Add("taxable", "Taxable value");
        _regGrid.Columns.Add("igst", "IGST");
        _regGrid.Columns.Add("cgst", "CGST");
        _regGrid.Columns.Add("sgst", "SGST");
        _regGrid.Columns.Add("cess", "Cess");
        _regGrid.Columns.Add("row", "Sheet row");
        _regGrid.Columns["party"].FillWeight = 180;
        // Amount columns and the sheet-row column are right-aligned so the digits line up.
        foreach (var c in (string[])["taxable", "igst", "cgst", "sgst", "cess", "row"])
            _regGrid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // The month strip starts hidden, and FitRegisterHeader shows it once a register has been
        // loaded.
        _regStrip = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Theme.Paper, Padding = new Padding(12, 4, 12, 8), Visible = false };
        _regMonths.Dock = DockStyle.Fill;
        _regStrip.Controls.Add(_regMonths);

        page.Controls.Add(_regGrid);
        page.Controls.Add(_regPager);
        page.Controls.Add(_regStrip);
        page.Controls.Add(_regSummary);
        page.Controls.Add(bar);
        page.Controls.Add(Band("Returns & ITC · Purchase register"));
        return page;
    }

    private void FitRegisterHeader()
    {
        // The summary text is measured with word wrap at the summary's width minus 24, and never
        // narrower than 300; for example, a width of 200 measures at 300, and the height then adds
        // 14 pixels of padding.
        var wanted = TextRenderer.MeasureText(_regSummary.Text, _regSummary.Font, new Size(Math.Max(300, _regSummary.Width - 24), 0), TextFormatFlags.WordBreak).Height;
        _regSummary.Height = wanted + 14;
        // The null check lets this run before BuildRegisterPage has created the strip.
        if (_regStrip != null) _regStrip.Visible = _register != null;
    }

    private void ShowRegister()
    {
        // The finally block resizes the header even when rendering throws, and the exception still
        // reaches the caller.
        try
        {
            ShowRegisterCore();
        }
        finally
        {
            FitRegisterHeader();
        }
    }
}
