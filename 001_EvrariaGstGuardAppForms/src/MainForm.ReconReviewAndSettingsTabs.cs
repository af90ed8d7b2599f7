/*
 * Builds and fills the purchase-reconciliation, review-queue and settings parts of the main
 * window. Reconciliation lines come from the loaded `_recon` result, which a register upload
 * replaces before `ShowRegister` and `ShowRecon` redraw it. The review queue takes `DashItem`
 * suggestions, shows them with a kind derived from each item's target prefix, and opens that
 * target on double-click. The settings tabs are cards of captioned fields whose editable controls,
 * save buttons and action buttons are all collected in `_partnerOnly`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Office;

namespace Evraria.GstGuard.App.Forms;

// Returns reconciliation, Review queue, draft review and the settings tabs.
internal sealed partial class MainForm
{
    private void FillReconLines()
    {
        // Clearing comes first, so a result that is missing or not `Ready` leaves the grid empty
        // rather than showing stale rows.
        _reconGrid.Rows.Clear();
        var recon = _recon;
        if (recon is not { Ready: true }) return;
        // A bucket key of "" or "all" turns into a null filter, which lets every line through.
        var want = _reconBucket.SelectedKey is "" or "all" ? null : _reconBucket.SelectedKey;
        // Lines sort by their bucket's position here, so problem lines come first: books_only,
        // then mismatch, portal_only and matched; a bucket not in the list gets index -1 and sorts
        // ahead of all of them. The grid shows at most 5000 lines.
        var order = new[] { "books_only", "mismatch", "portal_only", "matched" };
        foreach (var line in recon.Lines.Where(l => want is null || l.Bucket == want)
                     .OrderBy(l => Array.IndexOf(order, l.Bucket)).Take(5000))
        {
            // The GSTIN comes from the book entry, or from the portal document when there is no
            // book entry. Tax and period cells stay blank for whichever side is absent, while the
            // difference is always shown.
            var i = _reconGrid.Rows.Add(PurchaseRecon.Buckets[line.Bucket], (line.Book ?? line.Doc!).Gstin,
                line.Book?.Party ?? line.Doc?.Party ?? "", line.Book?.Number ?? "",
                line.Book is null ? "" : Money.Inr(line.BookTax),
                line.Doc?.Number ?? "", line.Doc is null ? "" : Periods.Label(line.Doc.Period),
                line.Doc is null ? "" : Money.Inr(line.PortalTax), Money.Inr(line.Diff));
            (Color back, Color fore) = line.Bucket switch
            {
                "books_only" => (ColorTranslator.FromHtml("#fdf0ef"), Theme.Danger),
                "mismatch" => (ColorTranslator.FromHtml("#fff7e8"), ColorTranslator.FromHtml("#9a6a12")),
                "portal_only" => (ColorTranslator.FromHtml("#eef4fc"), Theme.Blue),
                _ => (Color.White, Ui.Good),
            };
            // Only the "result" cell gets the bucket's text colour and bold font; the other cells
            // keep the grid's default text style.
            _reconGrid.Rows[i].DefaultCellStyle.BackColor = back;
            _reconGrid.Rows[i].Cells["result"].Style.ForeColor = fore;
            _reconGrid.Rows[i].Cells["result"].Style.Font = Theme.Bold;
        }
    }

    // ------------------------------------------------------------- upload -

    private void UploadRegister()
    {
        // An upload needs a selected client, because the register is stored against that client's
        // GSTIN and financial year.
        if (_rGstin is null)
        {
            MessageBox.Show(this, "Pick the client at top right first.", Text);
            return;
        }
        // The GSTIN and year are copied here, so the dialog title, the upload and the audit entry
        // all use the same client and year.
        var gstin = _rGstin;
        var fy = _rFy;
        using var pick = new OpenFileDialog
        {
            Filter = "Purchase register (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv",
            Title = $"Purchase register for FY {fy}",
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The upload is read and stored first; the audit entry is written only when it
            // succeeds, and it records the file's original name and the counts of invoices read
            // and rows skipped.
            var upload = _p.Recon.Upload(gstin, fy, pick.FileName, _p.Actor);
            _p.Audit.Write(_p.Actor, "recon.upload", "client", gstin,
                $"FY {fy}: {upload.OriginalName}, {upload.Rows.Count} invoices, {upload.Skipped.Count} rows skipped");
            // Skipped rows are only reported, not treated as failure; at most the first 15 reasons
            // are listed. For example, 3 skipped rows out of 120 show "117 invoices read. 3 row(s)
            // skipped:" followed by the three reasons.
            if (upload.Skipped.Count > 0)
            {
                MessageBox.Show(this, $"{upload.Rows.Count} invoices read. {upload.Skipped.Count} row(s) skipped:\n\n" +
                    string.Join("\n", upload.Skipped.Take(15)), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // The register view and the reconciliation are redrawn from the new upload.
            ShowRegister();
            ShowRecon();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ExcelDataReader.Exceptions.HeaderException)
        {
            // Only bad data, I/O and spreadsheet-header errors become a warning box; any other
            // exception passes out of this method.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExportRecon()
    {
        var recon = _recon;
        // Exporting needs the same `Ready` result that the grid shows.
        if (recon is not { Ready: true }) { MessageBox.Show(this, "Nothing to export yet.", Text); return; }
        // The suggested file name carries the selected GSTIN and year.
        using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"purchases-vs-2b-{_rGstin}-{_rFy}.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // This writes all reconciliation lines, not only the filtered or capped rows in the grid.
        // The text already starts with its byte-order mark, so the encoding writes none of its own.
        File.WriteAllText(dlg.FileName, PurchaseRecon.Csv(recon.Lines), new System.Text.UTF8Encoding(false));
    }

    // ------------------------------------------------------------- review -

    private Panel BuildReviewPage()
    {
        var page = new Panel { BackColor = Color.White };
        _reviewGrid.Columns.Add("kind", "What");
        _reviewGrid.Columns.Add("title", "Item");
        _reviewGrid.Columns.Add("meta", "Details");
        _reviewGrid.Columns.Add("state", "State");
        // Title and details get more width than the kind and state columns, which keep the default
        // fill weight.
        _reviewGrid.Columns["title"].FillWeight = 200;
        _reviewGrid.Columns["meta"].FillWeight = 260;
        // The header filter works on the kind and state columns, and `ShowReview` reapplies it
        // after each refill.
        _reviewFilter = new HeaderFilter(_reviewGrid, "kind", "state");
        // The clicked row's Tag holds the item's target. The target is opened only if it still
        // matches an item in `_reviewItems`, and clicks on the header row (index below 0) are
        // ignored.
        _reviewGrid.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0) { var it = _reviewItems.FirstOrDefault(x => x.Target == (string)_reviewGrid.Rows[e.RowIndex].Tag!); if (it is not null) OpenTarget(it.Target); } };
        page.Controls.Add(_reviewGrid);
        page.Controls.Add(Ui.Header("Review queue", "Reply drafts to review and approve, notices to confirm, documents clients sent and follow-ups to do by hand. Double-click to open; filter with ▾."));
        return page;
    }

    /// <summary>
    /// This is a lazy iterator, so the name lookup and the draft queries run only when a caller
    /// enumerates it.
    /// </summary>
    private IEnumerable<DashItem> DraftSuggestions()
    {
        // `ToDictionary` throws on a duplicate key, so each client GSTIN must appear only once in
        // `_clients`.
        var names = _clients.ToDictionary(c => c.Gstin, c => c.LegalName);
        // Only notices still being worked on are considered (awaiting_docs, preparing or parsed),
        // and for each one only its latest draft.
        foreach (var n in _notices.Where(n => n.Status is "awaiting_docs" or "preparing" or "parsed"))
        {
            var d = _p.Drafts.Latest(n.Gstin, n.Id);
            // A draft is suggested only while it is still open: draft, in_review or
            // changes_requested.
            if (d is not null && d.Status is "draft" or "in_review" or "changes_requested")
            {
                // The draft counts as "checks clear" only when both the figures check and the
                // coverage check pass.
                var clear = d.Checks.FiguresOk && d.Checks.CoverageOk;
                // The GSTIN looks up the client's name, which is left blank if the client is
                // unknown. The tag code is "a" for in_review, "r" for changes_requested and "b"
                // for draft, and the target has the form "draft:{gstin}/{noticeId}".
                yield return new DashItem(
                    $"Draft {d.ReplyForm} reply · {names.GetValueOrDefault(n.Gstin)}",
                    $"{d.Sections.Count(s => s.Issue is not null)} issue(s) · version {d.Version}" +
                    (clear ? " · checks clear" : " · checklist needs attention"),
                    "lo", d.Status == "in_review" ? "a" : d.Status == "changes_requested" ? "r" : "b",
                    ReplyDraft.StatusLabel(d.Status), "Review", $"draft:{n.Gstin}/{n.Id}");
            }
        }
    }

    private void ShowReview(IReadOnlyList<DashItem> suggestions)
    {
        _reviewItems = suggestions.ToList();
        // The kind comes from the target's text before the first ':'. For example, "request:..."
        // with the label "Documents in" becomes "Client documents", the same prefix with any other
        // label becomes "Follow-up", and an unknown prefix becomes "Other".
        Func<DashItem, string> kindOf = i => i.Target.Split(':')[0] switch
        {
            "draft" => "Reply draft",
            "request" when i.Label != "Documents in" => "Follow-up",
            "request" => "Client documents",
            "notice" => "Confirm a notice",
            _ => "Other",
        };
        // Rows are matched by target plus title, and each row's state text takes its colour from
        // the item's tag.
        Keep(_reviewGrid, _reviewItems, i => i.Target + i.Title, (row, i) =>
        {
            row.SetValues(kindOf(i), i.Title, i.Meta, i.Label);
            row.Tag = i.Target;
            row.Cells["state"].Style.ForeColor = Shell.TagColors(i.Tag).Fore;
            row.Cells["state"].Style.Font = Theme.Bold;
        });
        // After refilling, each row's Tag is set to its own item's target: the rows stand in
        // _reviewItems order.
        for (var k = 0; k < _reviewGrid.Rows.Count; k++)
            _reviewGrid.Rows[k].Tag = _reviewItems[k].Target;
        // The filter is reapplied after the refill, because the rows were just rebuilt; the `?.`
        // skips this if the filter does not exist yet.
        _reviewFilter?.Apply();
        // The nav badge counts every item, including rows the filter hides, and stays blank when
        // there are none.
        _nav["review"].Badge = _reviewItems.Count > 0 ? _reviewItems.Count.ToString() : "";
    }

    private void OpenDraft(string gstin, string noticeId)
    {
        // The dialog is modal. Everything is refreshed after it closes, whatever result it
        // returns, so changes made in the draft appear elsewhere.
        using var dialog = new DraftDialog(_p, gstin, noticeId);
        dialog.ShowDialog(this);
        RefreshAll();
    }
    /// <summary>
    /// With AutoSize on and a maximum height of 0, the text wraps at the given width and the label
    /// grows downward as needed.
    /// </summary>
    private static Label Hint(string text, int width = 760) => new()
    { Text = text, AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(width, 0), Margin = new Padding(3, 2, 3, 8) };
    /// <summary>
    /// Adds the caption, then the control, as consecutive cells. Only the control goes into
    /// `_partnerOnly`, not its caption.
    /// </summary>
    private void Field(TableLayoutPanel rows, string caption, Control c)
    {
        rows.Controls.Add(new Label { Text = caption, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(3, 10, 8, 5) });
        rows.Controls.Add(c);
        _partnerOnly.Add(c);
    }
    /// <summary>
    /// Creates a primary button that runs the given save action and registers it in `_partnerOnly`.
    /// </summary>
    private Button SaveButton(string text, Action save)
    { var b = Theme.Primary(text); b.Click += (_, _) => save(); _partnerOnly.Add(b); return b; }

    private void AddSettingsTabs(TabControl tabs, Func<string, Control, TabPage> tab)
    {
        // Practice: the firm name that signs replies and emails to clients.
        var (general, gRows) = Ui.Card("Practice", "The practice's name signs every message to clients.", 820,
            SaveButton("Save", SavePractice));
        Field(gRows, "Practice name", _firmName);
        // An empty label fills the caption cell, so the digest control lines up with the field
        // controls instead of the captions.
        gRows.Controls.Add(new Label());
        gRows.Controls.Add(_digest); _partnerOnly.Add(_digest);
        tabs.TabPages.Add(tab("Practice", general));

        var (email, eRows) = Ui.Card("Email to clients",
            "Requests and reminders go from the practice's own mailbox (SMTP), never from Evraria. Without it, emails become tasks with a ready-to-send link.",
            820, SaveButton("Save", SaveEmail), ((Func<Button>)(() => { var b = Theme.Secondary("Send me a test email"); b.Click += async (_, _) => await TestEmailAsync(); return b; }))());
        Field(eRows, "SMTP server", _smtpHost);
        Field(eRows, "Port", _smtpPort);
        eRows.Controls.Add(new Label());
        eRows.Controls.Add(_smtpSsl); _partnerOnly.Add(_smtpSsl);
        Field(eRows, "User name", _smtpUser);
        Field(eRows, "Password", _smtpPass);
        Field(eRows, "From", _smtpFrom);
        tabs.TabPages.Add(tab("Email", email));

        var (wa, wRows) = Ui.Card("WhatsApp to clients",
            "WhatsApp Cloud API from the practice's own WhatsApp Business number. Meta allows business-started messages only through an approved template: register one utility template whose body is {{1}} followed by your signature. Without it, WhatsApp reminders become tasks with a wa.me link.",
            820, SaveButton("Save", SaveWhatsApp), ((Func<Button>)(() => { var b = Theme.Secondary("Send a test message…"); b.Click += async (_, _) => await TestWhatsAppAsync(); return b; }))());
        Field(wRows, "Phone number ID", _waId);
        Field(wRows, "Access token", _waToken);
        Field(wRows, "Template name", _waTemplate);
        Field(wRows, "Template language", _waLang);
        tabs.TabPages.Add(tab("WhatsApp", wa));

        var (mail, iRows) = Ui.Card("Responses inbox",
            "An email inbox GST Guard reads every 5 minutes (give its address to clients). Clients email requested documents here (they are filed against their open request); staff forward notices here (they become notices for the client whose GSTIN is in the subject). Mail from anyone else is refused.",
            820, SaveButton("Save", SaveMailbox), ((Func<Button>)(() => { var b = Theme.Secondary("Test the connection"); b.Click += async (_, _) => await TestMailboxAsync(); return b; }))());
        Field(iRows, "IMAP server", _imapHost);
        Field(iRows, "Port", _imapPort);
        iRows.Controls.Add(new Label());
        iRows.Controls.Add(_imapSsl); _partnerOnly.Add(_imapSsl);
        Field(iRows, "Mailbox (user name)", _imapUser);
        Field(iRows, "Password", _imapPass);
        Field(iRows, "Folder", _imapFolder);
        Field(iRows, "Also accept mail from", _imapDomains);
        iRows.Controls.Add(new Label());
        iRows.Controls.Add(Hint("What arrives in the mailbox, and what GST Guard did with it, is on the Client responses page (Practice menu).", 760));
        tabs.TabPages.Add(tab("Responses inbox", mail));

        // Reminder schedule, editable per follow-up step.
        _schedule.ReadOnly = false;
        // The grid is given a fixed size instead of docking, because it sits inside a card;
        // `FullWidth` sizes it afterwards.
        _schedule.Dock = DockStyle.None; _schedule.Size = new Size(760, 200);
        _schedule.Columns.Add(new DataGridViewCheckBoxColumn { Name = "on", HeaderText = "Use", FillWeight = 30 });
        _schedule.Columns.Add(new DataGridViewTextBoxColumn { Name = "what", HeaderText = "Follow-up", ReadOnly = true, FillWeight = 200 });
        _schedule.Columns.Add(new DataGridViewTextBoxColumn { Name = "days", HeaderText = "Days before the reply is due", FillWeight = 120 });
        _schedule.Columns.Add(new DataGridViewTextBoxColumn { Name = "tone", HeaderText = "Wording", ReadOnly = true, FillWeight = 90 });
        _partnerOnly.Add(_schedule);
        var defaults = Theme.Secondary("Back to the standard schedule");
        // This refills the grid with the default steps through `FillSchedule`.
        defaults.Click += (_, _) => FillSchedule(EscalationStep.Default());
        _partnerOnly.Add(defaults);
        var (chaser, cRows) = Ui.Card("Reminder schedule",
            "When clients are chased, counted back from the reply due date: the first request goes at once, then these follow-ups at 10:00, each firmer than the last. A step whose day has passed when the request is made is skipped.",
            820, SaveButton("Save", SaveSchedule), defaults);
        // The grid spans both columns of the card's layout.
        cRows.Controls.Add(_schedule); cRows.SetColumnSpan(_schedule, 2);
        var chaserTab = tab("Reminder schedule", chaser); tabs.TabPages.Add(chaserTab);
        FullWidth(chaserTab, chaser, _schedule);

        // Users.
        _usersGrid.Dock = DockStyle.None; _usersGrid.Size = new Size(760, 240);
        _usersGrid.Columns.Add("name", "Name");
        _usersGrid.Columns.Add("account", "Windows account");
        _usersGrid.Columns.Add("email", "Email");
        _usersGrid.Columns.Add("role", "Role");
        _usersGrid.Columns.Add("state", "Status");
        _usersGrid.Columns["account"].FillWeight = 140;
        _usersGrid.Columns["email"].FillWeight = 150;
        Theme.AddKebab(_usersGrid, UserMenu);
        // Only partners can open the editor by double-click; the row Tag carries the key that
        // `EditUser` receives.
        _usersGrid.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0 && _p.IsPartner) EditUser((string)_usersGrid.Rows[e.RowIndex].Tag!); };
        var addPerson = Theme.Primary("Add a person");
        // A null user opens the dialog for a new person, and the settings are reloaded only when
        // the dialog returns OK.
        addPerson.Click += (_, _) => { using var add = new UserDialog(_p, null); if (add.ShowDialog(this) == DialogResult.OK) LoadSettings(); };
        _partnerOnly.Add(addPerson);
        var (users, uRows) = Ui.Card("Users",
            "People are recognised by their Windows account, so there is no extra password. Anyone who opens GST Guard is added as staff; partners approve reply drafts, change these settings and get partner alerts. Use ⋮ to edit, disable or remove someone.",
            820, addPerson);
        uRows.Controls.Add(_usersGrid); uRows.SetColumnSpan(_usersGrid, 2);
        var usersTab = tab("Users", users); tabs.TabPages.Add(usersTab);
        FullWidth(usersTab, users, _usersGrid);

        var housekeeping = Theme.Secondary("Run housekeeping now");
        // This runs housekeeping at once, rather than waiting for the daily tidy-up the card
        // describes.
        housekeeping.Click += (_, _) => RunHousekeeping();
        _partnerOnly.Add(housekeeping);
        var (retention, kRows) = Ui.Card("Housekeeping",
            "How long GST Guard keeps things on the data folder. It tidies up once a day on one PC. " +
            "The audit trail is kept at least 6 years (GST records: 72 months after the annual return's due date, Sec 36). " +
            "Closed notices are moved to the archive folder with their documents, never deleted.",
            820, SaveButton("Save", SaveRetention), housekeeping);
        Field(kRows, "Keep the audit trail (years)", _keepAudit);
        Field(kRows, "Keep portal check and returns sync history (months)", _keepHistory);
        Field(kRows, "Keep the mailbox log (months)", _keepMail);
        Field(kRows, "Archive closed notices after (years, 0 = never)", _archiveYears);
        kRows.Controls.Add(new Label());
        // The empty label again fills the caption cell, so the last-housekeeping status lines up
        // with the field controls.
        kRows.Controls.Add(_lastHousekeeping);
        tabs.TabPages.Add(tab("Housekeeping", retention));
    }
}
