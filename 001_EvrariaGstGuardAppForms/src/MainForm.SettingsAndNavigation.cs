using Evraria.GstGuard.App.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The practice's home. A sidebar names what the practice does — Practice,
/// Returns & ITC, Setup — and cards and tables show the
/// clients beneath it. Everything else (invoice →, export, on-screen forms) is
/// how you act on a client, not a destination of its own.
/// </summary>
internal sealed partial class MainForm : Form
{
    private void LoadSettings()
    {
        var s = _p.OfficeSettings.Load();
        _firmName.Text = s.FirmName;
        _digest.Checked = s.DigestEnabled;
        _smtpHost.Text = s.Smtp.Host;
        // NumericUpDown throws when Value falls outside its Minimum and Maximum, so a stored port
        // of 0 (never set) is shown as 1 rather than failing the whole load.
        _smtpPort.Value = Math.Clamp(s.Smtp.Port, 1, 65535);
        _smtpSsl.Checked = s.Smtp.Ssl;
        _smtpUser.Text = s.Smtp.User;
        _smtpPass.Text = "";   // never show the stored secret; blank means "keep"
        _smtpPass.PlaceholderText = s.Smtp.PasswordSealed.Length > 0 ? "saved (type to change)" : "";
        _smtpFrom.Text = s.Smtp.From;
        _waId.Text = s.WhatsApp.PhoneNumberId;
        _waToken.Text = "";
        _waToken.PlaceholderText = s.WhatsApp.TokenSealed.Length > 0 ? "saved (type to change)" : "";
        _waTemplate.Text = s.WhatsApp.Template;
        _waLang.Text = s.WhatsApp.Language;
        _imapHost.Text = s.Mailbox.Host;
        _imapPort.Value = Math.Clamp(s.Mailbox.Port, 1, 65535);
        _imapSsl.Checked = s.Mailbox.Ssl;
        _imapUser.Text = s.Mailbox.User;
        _imapPass.Text = "";
        _imapPass.PlaceholderText = s.Mailbox.PasswordSealed.Length > 0 ? "saved (type to change)" : "";
        _imapFolder.Text = s.Mailbox.Folder;
        _imapDomains.Text = s.Mailbox.AllowedDomains;
        FillSchedule(s.Escalation);
        // The floor is six years, so a stored figure below six is shown as six, and the next
        // retention save writes six back.
        _keepAudit.Value = Math.Clamp(s.Retention.AuditYears, RetentionSettings.MinAuditYears, 30);
        _keepHistory.Value = Math.Clamp(s.Retention.HistoryMonths, 1, 120);
        _keepMail.Value = Math.Clamp(s.Retention.MailboxLogMonths, 1, 120);
        // Zero is allowed here, unlike the other retention fields.
        _archiveYears.Value = Math.Clamp(s.Retention.ArchiveClosedAfterYears, 0, 30);
        _lastHousekeeping.Text = _p.Housekeeping.Last() is { } hk
            ? "Last run: " + hk.Summary : "Not run yet.";

        _usersGrid.Rows.Clear();
        // Active people first, then by name, so disabled accounts sink to the bottom.
        foreach (var u in _p.Users.All().OrderByDescending(u => u.Active).ThenBy(u => u.Name))
        {
            var r = _usersGrid.Rows.Add(u.Name, u.WindowsAccount, u.Email,
                u.IsPartner ? "Partner" : "Staff",
                u.Active ? (u.WindowsAccount.Equals(PracticeUsers.CurrentAccount, StringComparison.OrdinalIgnoreCase) ? "Active · you" : "Active") : "Disabled");
            // The row's Tag holds the account name, and UserMenu uses it to look the person up
            // again. The row index alone says nothing once the grid is reloaded.
            _usersGrid.Rows[r].Tag = u.WindowsAccount;
            _usersGrid.Rows[r].Cells["state"].Style.ForeColor = u.Active ? Ui.Good : Theme.Muted;
            if (!u.Active) _usersGrid.Rows[r].DefaultCellStyle.ForeColor = Theme.Muted;
        }

        bool partner = _p.IsPartner;
        // Staff see the controls but can't change them; UserMenu also checks the partner flag on
        // its own.
        foreach (var c in _partnerOnly) c.Enabled = partner;
        _partnerNote.Visible = !partner;
    }

    private static string MailResult(MailboxEntry e) => e.Result switch
    {
        "client_documents"   => "Filed with the client's request · " + e.Detail,
        "notices_created"    => "Added as notice(s) · " + e.Detail,
        "sender_not_allowed" => "Refused: sender not known",
        "no_attachment"      => "No PDF or photo attached",
        "no_client"          => "Not added: " + e.Detail,
        _ => e.Result
    };

    private void FillSchedule(IReadOnlyList<EscalationStep> steps)
    {
        _schedule.Rows.Clear();
        // Rows come from the default steps, not the stored ones. A default step with no stored
        // match shows unchecked with its default offset, and a stored step with no default gets no
        // row.
        foreach (var d in EscalationStep.Default())
        {
            var mine = steps.FirstOrDefault(x => x.Step == d.Step);
            var row = _schedule.Rows.Add(mine is not null, EscalationStep.ChannelLabel(d.Channel),
                (mine ?? d).Offset.ToString(),
                d.Tone >= 3 ? "Firm (states the consequence)" : d.Tone == 2 ? "Reminder" : "Polite");
            // The default step rides on the row, so on save only the day offset comes from the
            // grid. Step, channel and tone always come from the default.
            _schedule.Rows[row].Tag = d;
        }
    }

    /// <summary>
    /// Make a tab's filter bar and the grid below it span the page. An earlier page
    /// sized the filter panel as a fixed 1020px, so every list ended part-way across
    /// the window — even when that is all it matters; these screens run taller and
    /// nobody scrolls sideways. Fixed widths stay as the minimum for narrow windows.
    /// The card is squared off too, so the redesigned area behind it doesn't peek
    /// out round its top-left corner.
    /// </summary>
    private static void FullWidth(TabPage tab, Panel card, Control grid)
    {
        tab.Resize += (_, _) =>
        {
            // The card fills the tab but never gets narrower than its minimum. Example: a 1300px
            // tab and a 12px margin on each side give 1276; any tab under 1044 keeps a 1020
            // minimum.
            int w = Math.Max(card.MinimumSize.Width, tab.ClientSize.Width - card.Margin.Horizontal);
            // Assigning only on a real change avoids a pointless relayout on every resize.
            if (card.Width != w) card.Width = w;
        };
        tab.VisibleChanged += (_, _) => FitOnFirstShow(tab, card, grid);
    }

    /// <summary>
    /// The first time the tab shows (only then is its size real): the card is squared off, the grid
    /// is held at the card's width with its fixed width as the least, and the card is fitted to the tab.
    /// </summary>
    private static void FitOnFirstShow(TabPage tab, Panel card, Control grid)
    {
        if (!tab.Visible || grid.MinimumSize.Width > 0) return;
        card.Region = null;
        int least = grid.Width;
        void Fit(object? sender, EventArgs e)
        {
            var size = new Size(Math.Max(least, card.ClientSize.Width - card.Padding.Horizontal - grid.Margin.Horizontal), 0);
            grid.MaximumSize = size;
            grid.MinimumSize = size;
            // The table holding the grid does not grow for a control spanning its columns on its own.
            grid.Parent!.MinimumSize = new Size(size.Width + grid.Margin.Horizontal, 0);
        }
        card.Resize += Fit;
        card.Width = Math.Max(card.MinimumSize.Width, tab.ClientSize.Width - card.Margin.Horizontal);
        Fit(card, EventArgs.Empty);
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    /// <summary>
    /// Keep records for as long as this practice wants — the law is six years;
    /// this only sets how far back the data folder reaches.
    /// </summary>
    private void SaveRetention() => SaveSettings(s =>
    {
        s.Retention.AuditYears = (int)_keepAudit.Value;
        s.Retention.HistoryMonths = (int)_keepHistory.Value;
        s.Retention.MailboxLogMonths = (int)_keepMail.Value;
        s.Retention.ArchiveClosedAfterYears = (int)_archiveYears.Value;
    }, "retention");

    /// <summary>
    /// Run housekeeping now. Deleting user data is not something to do quietly,
    /// so it asks first and says how much went.
    /// </summary>
    private void RunHousekeeping()
    {
        if (MessageBox.Show(this,
                "Tidy the data folder now by these settings?",
                Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        UseWaitCursor = true;
        try
        {
            var r = _p.Housekeeping.Run(DateTime.Now, _p.Actor, _p.Identity.MachineName);
            _p.Audit.Write(_p.Actor, "housekeeping.run", "practice", "data folder", r.Summary);
            // Any problems are listed after a blank line, below the summary.
            MessageBox.Show(this, r.Summary + (r.Problems.Count > 0 ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, r.Problems) : ""), Text);
        }
        finally { UseWaitCursor = false; }

        // Reload so the "Last run" line and the pages reflect what was removed.
        LoadSettings();
        RefreshAll();
    }

    /// <summary>Load the stored file, change the relevant part, save it back — secrets survive.</summary>
    private bool SaveSettings(Action<PracticeSettings> change, string what)
    {
        // Start from the stored file, not the form, so sections this save doesn't touch and the
        // sealed secrets carry over. Save returns an error message, or null on success.
        var s = _p.OfficeSettings.Load();
        change(s);
        var err = _p.OfficeSettings.Save(s, _p.Actor);
        if (err is not null)
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Audited only after a successful save. The entry names the section, never the values.
        _p.Audit.Write(_p.Actor, "settings." + what, "practice", "settings", "");
        // Reloading blanks the password boxes again and refreshes their "saved" hints.
        LoadSettings();
        UpdateStatus();
        return true;
    }

    private void SavePractice() => SaveSettings(s =>
    {
        s.FirmName = _firmName.Text.Trim();
        s.DigestEnabled = _digest.Checked;
    }, "practice");

    private void SaveEmail()
    {
        // A blank From is accepted. A filled one only has to contain an '@'.
        if (_smtpFrom.Text.Trim().Length > 0 && !_smtpFrom.Text.Contains('@'))
        { MessageBox.Show(this, "\"From\" needs an email address.", Text); return; }
        SaveSettings(s =>
        {
            s.Smtp.Host = _smtpHost.Text.Trim();
            s.Smtp.Port = (int)_smtpPort.Value;
            s.Smtp.Ssl = _smtpSsl.Checked;
            s.Smtp.User = _smtpUser.Text.Trim();
            // The password is sealed untrimmed, since spaces may belong to it; a blank box leaves
            // the stored one as it was.
            if (_smtpPass.Text.Length > 0) s.Smtp.PasswordSealed = _p.OfficeSettings.Seal(_smtpPass.Text);
            s.Smtp.From = _smtpFrom.Text.Trim();
        }, "email");
    }

    private void SaveWhatsApp() => SaveSettings(s =>
    {
        s.WhatsApp.PhoneNumberId = _waId.Text.Trim();
        if (_waToken.Text.Length > 0) s.WhatsApp.TokenSealed = _p.OfficeSettings.Seal(_waToken.Text.Trim());
        s.WhatsApp.Template = _waTemplate.Text.Trim();
        // A blank language falls back to "en".
        s.WhatsApp.Language = _waLang.Text.Trim().Length > 0 ? _waLang.Text.Trim() : "en";
    }, "whatsapp");

    private void SaveMailbox() => SaveSettings(s =>
    {
        s.Mailbox.Host = _imapHost.Text.Trim();
        s.Mailbox.Port = (int)_imapPort.Value;
        s.Mailbox.Ssl = _imapSsl.Checked;
        s.Mailbox.User = _imapUser.Text.Trim();
        if (_imapPass.Text.Length > 0) s.Mailbox.PasswordSealed = _p.OfficeSettings.Seal(_imapPass.Text);
        // A blank folder falls back to "INBOX".
        s.Mailbox.Folder = _imapFolder.Text.Trim().Length > 0 ? _imapFolder.Text.Trim() : "INBOX";
        s.Mailbox.AllowedDomains = _imapDomains.Text.Trim();
    }, "mailbox");

    private void SaveSchedule()
    {
        // Commits the cell still being edited; without this the last typed value would not be
        // read.
        _schedule.EndEdit();
        var steps = new List<EscalationStep>();
        foreach (DataGridViewRow r in _schedule.Rows)
        {
            // Also skips a null cell, so only ticked rows become steps.
            if (r.Cells["on"].Value is not true) continue;
            if (r.Tag is not EscalationStep d) continue;
            // One bad row cancels the whole save, and nothing is stored.
            if (!int.TryParse(r.Cells["days"].Value?.ToString(), out var days) || days is < 0 or > 60)
            { MessageBox.Show(this, $"\"{r.Cells["what"].Value}\": days must be a number from 0 to 60.", Text); return; }
            steps.Add(new EscalationStep { Step = d.Step, Channel = d.Channel, Tone = d.Tone, Offset = days });
        }
        if (SaveSettings(s => s.Escalation = steps, "schedule"))
            MessageBox.Show(this, "Saved. New requests use this schedule; requests already sent keep theirs.", Text);
    }

    /// <summary>Right-click a person: edit, change their role, or turn them off.</summary>
    private ContextMenuStrip UserMenu(int row)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        // An empty menu, not null, so the caller can always show what it gets back.
        if (!_p.IsPartner || row < 0 || row >= _usersGrid.Rows.Count) return menu;
        if (_usersGrid.Rows[row].Tag is not string account) return menu;
        var u = _p.Users.Find(account);
        if (u is null) return menu;

        menu.Items.Add("Edit…", null, (_, _) => EditUser(u.WindowsAccount));
        menu.Items.Add(u.Active ? "Disable" : "Enable", null, (_, _) =>
        {
            // The audit entry is written only after the save succeeds.
            u.Active = !u.Active;
            var err = _p.Users.Save(u, _p.Actor);
            if (err is not null) { MessageBox.Show(this, err, Text); return; }
            _p.Audit.Write(_p.Actor, u.Active ? "user.enable" : "user.disable", "user", u.WindowsAccount, u.Name);
            LoadSettings();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Remove…", null, (_, _) =>
        {
            if (MessageBox.Show(this,
                    $"Remove {u.Name} from GST Guard? Their name stays on everything they did. " +
                    "If they open GST Guard again they are added back as staff; disable them instead to keep them out.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var err = _p.Users.Delete(u.WindowsAccount, _p.Actor);
            if (err is not null) { MessageBox.Show(this, err, Text); return; }
            _p.Audit.Write(_p.Actor, "user.remove", "user", u.WindowsAccount, u.Name);
            LoadSettings();
        });
        return menu;
    }

    private void EditUser(string account)
    {
        var u = _p.Users.Find(account);
        if (u is null) return;
        using var dlg = new UserDialog(_p, u);
        if (dlg.ShowDialog(this) == DialogResult.OK) { LoadSettings(); UpdateStatus(); }
    }

    private async Task TestEmailAsync()
    {
        // The test mail goes to the current user's own address.
        var me = _p.Users.Find(PracticeUsers.CurrentAccount);
        if (me is null || string.IsNullOrEmpty(me.Email))
        { MessageBox.Show(this, "Add your email address on the Users tab first.", Text); return; }
        await Busy(async () =>
        {
            var s = _p.OfficeSettings.Load();
            // Settings are reloaded from the store, so only saved values are tested, not unsaved
            // edits on the form.
            if (!s.Smtp.Configured) return "Save the email settings first.";
            return await new Messenger(s, _p.OfficeSettings).SendEmailAsync(me.Email, "GST Guard test email",
                "This is a test from GST Guard. Client reminders will be sent from " + s.Smtp.From + ".");
        });
    }

    private async Task TestWhatsAppAsync()
    {
        var number = Prompt.Ask(this, "Test WhatsApp", "Send a test message to which mobile number?", true);
        // Null means the prompt was cancelled.
        if (number is null) return;
        await Busy(async () =>
        {
            var s = _p.OfficeSettings.Load();
            if (!s.WhatsApp.Configured) return "Save the WhatsApp settings first.";
            return await new Messenger(s, _p.OfficeSettings).SendWhatsAppAsync(number,
                "Test from GST Guard for " + s.FirmName + ".");
        });
    }

    /// <summary>Log in now and report how many documents are waiting.</summary>
    private async Task TestMailboxAsync() => await Busy(async () =>
    {
        var s = _p.OfficeSettings.Load();
        if (!s.Mailbox.Configured) return "Save the mailbox settings first.";
        return await MailboxJob.TestAsync(s.Mailbox, _p.OfficeSettings.Unseal(s.Mailbox.PasswordSealed));
    });

    /// <summary>Run a network action off the UI thread, with the busy cursor and a readable result.</summary>
    private async Task Busy(Func<Task<string>> work)
    {
        UseWaitCursor = true;
        // The await resumes on the UI thread, so the message box is shown from there. Any
        // exception becomes a warning, not a crash.
        try { MessageBox.Show(this, await work(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception ex) { MessageBox.Show(this, "It didn't work: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; }
    }

    // ------------------------------------------------------------------
    // Navigation (one direction, one content area)
    // ------------------------------------------------------------------

    /// <summary>What to show first: the Dashboard.</summary>
    private static string StartPage() => "dash";

    /// <summary>The sheet of paper every page sits on — rounded, in the deep blue frame.</summary>
    private Control Framed()
    {
        var outer = new Panel { Dock = DockStyle.Fill, BackColor = Shell.Side, Padding = new Padding(0, 10, 10, 10) };
        var sheet = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper, Padding = new Padding(1) };
        // Skipped at zero size (for example while minimized). The region clips the sheet to 14px
        // rounded corners.
        sheet.Resize += (_, _) => { if (sheet.Width > 0 && sheet.Height > 0) sheet.Region = new Region(Shell.Round(new Rectangle(0, 0, sheet.Width, sheet.Height), 14)); };
        sheet.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(System.Drawing.ColorTranslator.FromHtml("#2a4470"), 2);
            // One pixel short on each side keeps the 2px border inside the clipped region.
            using var edge = Shell.Round(new Rectangle(0, 0, sheet.Width - 1, sheet.Height - 1), 14);
            e.Graphics.DrawPath(pen, edge);
        };
        sheet.Controls.Add(_content);      // the current page, and its crumb
        outer.Controls.Add(sheet);
        return outer;
    }

    /// <summary>Register a page under a nav key; it is shown when chosen.</summary>
    private void AddPage(string key, Control page, params string[] crumb)
    {
        // A key missing from NavMenu yields a tuple of nulls, hence the fallbacks below.
        var item = NavMenu.Where(m => m.Key == key).Select(m => (Section: m.Group, Text: m.Label)).FirstOrDefault();
        string section = item.Section, title = item.Text;
        // Pages start hidden; Go shows one at a time.
        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper, Visible = false };
        page.Dock = DockStyle.Fill;
        wrap.Controls.Add(page);
        // Each page says where it is: Practice › Dashboard, not just the page's own name.
        wrap.Controls.Add(crumb.Length > 0 ? Shell.Crumb(crumb) : Shell.Crumb(section ?? "", title ?? key));
        _pages[key] = wrap;
        _content.Controls.Add(wrap);
    }

    /// <summary>Show one page, hide the rest; mark the nav item.</summary>
    private void Go(string key)
    {
        // Help opens the help centre at the current page's topic, as F1 does.
        if (key == "help") { HelpForm.Open(this, HelpForm.TopicForPage(_current)); return; }
        // An unknown key is ignored and the current page stays.
        if (!_pages.TryGetValue(key, out var page)) return;
        // Hiding and showing every page costs one layout pass instead of one per page.
        _content.SuspendLayout();
        foreach (var (k, p) in _pages) p.Visible = k == key;
        _content.ResumeLayout();
        _current = key;
        string navKey = key == "mailbox" ? "requests" : key;   // the mailbox log sits under Requests
        foreach (var (k, n) in _nav) n.Selected = k == navKey;
        // These pages reload their data on every visit, not just the first.
        if (key == "audit") LoadAudit();
        if (key == "dash") ShowDashboard();
        if (key == "office") LoadSettings();
        if (key == "mailbox") LoadMailbox();
        if (key == "returns") ShowReturns();
        if (key == "recon") ShowRecon();
        if (key == "register") ShowRegister();
    }

    private static Panel Soon(string title, string what, string trackerItem)
    {
        var (page, stack) = Ui.Page(title, what);
        var card = Ui.Card("Coming to the Windows edition",
            $"This screen is in the SaaS edition and is being ported (tracker {trackerItem}).", 820).Card;
        stack.Controls.Add(card);
        return page;
    }
}
