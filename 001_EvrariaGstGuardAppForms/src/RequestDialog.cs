/*
 * Shows one client request for a notice as a resizable dialog with three tabs: the items still
 * owed, files that arrived by email, and the reminders, under a header that sums up progress. Fill
 * reloads the request from the practice's request store on Load and after each edit. Each grid
 * row's Tag holds the key (item Seq, stored file name or reminder Id) that the row menus use to
 * find the record again. Every edit goes through Change, which runs a mutation inside
 * Requests.Change, writes an audit entry, sets Changed and refills. "Remind now" adds an immediate
 * reminder and then runs the reminder tick on the UI thread.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// A reply request: every item the client still owes, what came in, and every reminder
/// planned or sent, with "Remind now" on a staff‑chosen channel and the manual follow‑ups
/// for reminders that could not be sent ("To do by hand").
/// </summary>
internal sealed class RequestDialog : Form
{
    private readonly Practice _p;
    private readonly string _gstin;
    private readonly string _noticeId;
    private readonly string _id;
    /// <summary>
    /// Null until Fill finds the request; every row menu returns an empty menu and RemindNow does
    /// nothing while it is null.
    /// </summary>
    private ClientRequest? _r;
    /// <summary>
    /// Set to true only after an edit that Change accepted; nothing in the dialog sets it back to
    /// false.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// A maximum width of 1000 with height 0 lets the header wrap at 1000 px and grow downward
    /// instead of widening the dialog.
    /// </summary>
    private readonly Label _head = new()
        { AutoSize = true, MaximumSize = new System.Drawing.Size(1000, 0), ForeColor = Theme.Navy, Font = Theme.Bold };
    private readonly DataGridView _items = Theme.Grid();
    private readonly DataGridView _inbox = Theme.Grid();
    private readonly DataGridView _rems = Theme.Grid();

    public RequestDialog(Practice p, string gstin, string noticeId, string id)
    {
        _p = p; _gstin = gstin; _noticeId = noticeId; _id = id;
        Theme.StyleDialog(this, "Client request");
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        Size = new System.Drawing.Size(1100, 700);
        Padding = new Padding(12);

        // The column names are the keys Fill later uses to style cells, as in Cells["status"].
        _items.Columns.Add("seq", "#");
        _items.Columns.Add("label", "Document / approval");
        _items.Columns.Add("issue", "Issue");
        _items.Columns.Add("due", "Due by");
        _items.Columns.Add("status", "Status");
        _items.Columns.Add("files", "Files");
        // Relative widths, so the label column gets fifteen times the share of the narrow "#"
        // column.
        _items.Columns["seq"].FillWeight = 20;
        _items.Columns["label"].FillWeight = 300;

        // ⋮ per item: set its status by hand. Asking again requires a note, which the client
        // sees in the next reminder.
        Theme.AddKebab(_items, ItemMenu);

        _inbox.Columns.Add("when", "Received");
        _inbox.Columns.Add("file", "File");
        _inbox.Columns.Add("from", "From");
        _inbox.Columns.Add("state", "");
        Theme.AddKebab(_inbox, InboxMenu);
        // The Tag holds the stored file name; a header double-click has RowIndex -1 and is
        // ignored.
        _inbox.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenFile((string)_inbox.Rows[e.RowIndex].Tag!); };

        // Documents, inbox and follow-ups each on their own tab.
        static TabPage Tab(string t, Control l)
        {
            var p = new TabPage(t) { BackColor = System.Drawing.Color.White };
            l.Dock = DockStyle.Fill;
            p.Controls.Add(l);
            return p;
        }

        _rems.Columns.Add("when", "When");
        _rems.Columns.Add("what", "Follow-up");
        _rems.Columns.Add("status", "Status");
        _rems.Columns.Add("to", "To");
        _rems.Columns.Add("result", "Result");
        _rems.Columns["result"].FillWeight = 200;
        Theme.AddKebab(_rems, ReminderMenu);

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.Bold, Padding = new System.Drawing.Point(14, 5) };
        tabs.TabPages.Add(Tab("Documents", _items));
        tabs.TabPages.Add(Tab("Emailed in", _inbox));
        tabs.TabPages.Add(Tab("Follow-ups", _rems));

        var remind = Theme.Secondary("Remind now…");
        remind.Click += (_, _) => RemindNow();
        var add = Theme.Secondary("Add a document…");
        add.Click += (_, _) => AddItem();
        var cancel = Theme.Secondary("Cancel request");
        cancel.Click += (_, _) => CancelRequest();
        var close = Theme.Primary("Close"); close.DialogResult = DialogResult.OK;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.AddRange(new Control[] { remind, add, cancel, close });
        // Docking runs from the last added control backwards, so the bottom action bar and the top
        // header take their edges first and the tab control fills what is left.
        Controls.Add(tabs);
        Controls.Add(_head);
        _head.Dock = DockStyle.Top;
        _head.Padding = new Padding(0, 0, 0, 8);
        Controls.Add(actions);
        // Filling on Load means a request that no longer exists closes the dialog as soon as it is
        // shown.
        Load += (_, _) => Fill();
    }

    private void Fill()
    {
        // The request is found by Id among those for this client and notice, so a deleted request
        // leaves _r null.
        _r = _p.Requests.ForNotice(_gstin, _noticeId).FirstOrDefault(x => x.Id == _id);
        if (_r is null) { Close(); return; }
        var client = _p.Clients.Find(_gstin);
        var n = _p.Notices.Get(_gstin, _noticeId);
        // A missing client or notice leaves blanks in the header; with Total 5 and Pending 2 the
        // text reads "3 of 5 in".
        _head.Text = $"{client?.LegalName} · {n?.FormType} {n?.ReferenceNo} · reply due {_r.DueDate:dd MMM yyyy} · " +
                     $"{_r.Total - _r.Pending} of {_r.Total} in · {_r.Status}";

        _items.Rows.Clear();
        foreach (var i in _r.Items)
        {
            // Approval items get an "Approve: " prefix and amounts get grouping, so Amount 1500
            // adds " (₹1,500)"; the Files cell stays blank when there are none.
            var row = _items.Rows[_items.Rows.Add(i.Seq, (i.Kind == "approval" ? "Approve: " : "") + i.Label + (i.Amount is { } amt ? $" (₹{amt:#,##0})" : ""),
                i.IssueSeq?.ToString() ?? "", i.DueDate?.ToString("dd-MM-yyyy") ?? "",
                StatusText(i.Status), i.Files.Count > 0 ? i.Files.Count.ToString() : "")];
            // ItemMenu reads this Seq back to find the item.
            row.Tag = i.Seq;
            // Settled items show as good; a pending item past its due date shows as danger; any
            // other pending item, including one with no due date, shows as gold.
            row.Cells["status"].Style.ForeColor = !i.IsPending ? Ui.Good
                : i.DueDate is { } d && d < DateOnly.FromDateTime(DateTime.Today) ? Theme.Danger : Theme.Gold;
            // Shows the note entered through "Ask again…" when hovering over the status.
            if (i.ReviewNote.Length > 0) row.Cells["status"].ToolTipText = i.ReviewNote;
        }

        _inbox.Rows.Clear();
        // Newest arrivals come first, and the stored name goes in the Tag for opening and filing.
        foreach (var f in _r.Inbox.OrderByDescending(f => f.ReceivedAtUtc))
        {
            var row = _inbox.Rows[_inbox.Rows.Add(f.ReceivedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"),
                f.OriginalName, f.From, f.Reviewed ? "Filed" : "To review")];
            row.Tag = f.StoredName;
            row.Cells["state"].Style.ForeColor = f.Reviewed ? Ui.Good : Theme.Blue;
        }

        _rems.Rows.Clear();
        // Reminders are listed in schedule order. Once a reminder is sent, its sent time replaces
        // the planned time, and a tone of 3 or more is marked "(firm)". Statuses not in the switch
        // appear as their raw code.
        foreach (var x in _r.Reminders.OrderBy(x => x.ScheduledForUtc))
        {
            var row = _rems.Rows[_rems.Rows.Add((x.SentAtUtc ?? x.ScheduledForUtc).ToLocalTime().ToString("dd-MM-yyyy HH:mm"),
                EscalationStep.ChannelLabel(x.Channel) + (x.Tone >= 3 ? " (firm)" : ""), x.Status switch
                { "scheduled" => "Planned", "cancelled" => "Cancelled", "sent" => "Sent", "done" => "Done by " + x.DoneBy, "manual" => "To do by hand",
                  "failed" => "Failed", "skipped" => "Skipped", _ => x.Status }, x.Recipient, x.Result)];
            row.Tag = x.Id;
            // Manual and failed reminders need a person, so they are flagged as danger; planned
            // ones are muted, and every other status counts as good.
            row.Cells["status"].Style.ForeColor = x.Status is "manual" or "failed" ? Theme.Danger : x.Status == "scheduled" ? Theme.Muted : Ui.Good;
        }
    }

    /// <summary>
    /// Turns item status codes into display text; "rejected" reads "Asked again", and unknown codes
    /// pass through as they are.
    /// </summary>
    private static string StatusText(string s) => s switch
    {
        "pending" => "Pending", "received" => "Received · to review", "accepted" => "Accepted",
        "rejected" => "Asked again", "not_available" => "Not available", "approved" => "Approved",
        "declined" => "Declined", _ => s
    };

    /// <summary>
    /// Routes every edit here. The change lambda returns null on success or a message for the user;
    /// on a message nothing is audited, Changed stays as it was, and the grids are not refilled.
    /// </summary>
    private void Change(Func<ClientRequest, string?> change, string audit, string details)
    {
        // The mutation finds the request again by Id in the store's own list rather than using _r,
        // so it edits what the store holds at that moment.
        var msg = _p.Requests.Change(_gstin, _noticeId, all =>
        {
            var x = all.FirstOrDefault(r => r.Id == _id);
            return x is null ? "This request no longer exists." : change(x);
        });
        if (msg is not null) { MessageBox.Show(this, msg, Text); return; }
        // The audit entry is filed against the notice, not the request, with the given action name
        // and details.
        _p.Audit.Write(_p.Actor, audit, "notice", _noticeId, details);
        Changed = true;
        Fill();
    }

    private ContextMenuStrip ItemMenu(int row)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        // A stale or out-of-range row index yields an empty menu instead of failing.
        if (_r is null || row < 0 || row >= _items.Rows.Count) return menu;
        var seq = (int)_items.Rows[row].Tag!;
        var item = _r.Items.First(i => i.Seq == seq);
        // Set applies a status change, with an optional review note, and writes an audit action
        // "request.item_" plus the status, for example "request.item_accepted".
        void Set(string status, string note = "") => Change(r =>
        {
            var i = r.Items.First(i => i.Seq == seq);
            i.Status = status;
            // An empty note keeps whatever ReviewNote the item already had.
            if (note.Length > 0) i.ReviewNote = note;
            i.UpdatedAtUtc = DateTime.UtcNow;
            // The request only completes when no item is pending and none is still "received"
            // awaiting review. Completing it cancels every planned reminder; an item set back
            // reopens it with those of them still ahead.
            if (r.Items.All(i => !i.IsPending && i.Status != "received"))
            { r.Status = "complete"; r.ClosedAtUtc = DateTime.UtcNow; CancelPlanned(r, "all documents in"); }
            else if (r.Status == "complete")
            {
                r.Status = "open"; r.ClosedAtUtc = null;
                // Only reminders that completion cancelled and that are still in the future are
                // restored; one stopped through "Don't send this one" has Result "cancelled by …"
                // and stays cancelled.
                foreach (var x in r.Reminders.Where(x => x.Status == "cancelled" && x.Result == "all documents in" && x.ScheduledForUtc > DateTime.UtcNow))
                { x.Status = "scheduled"; x.Result = ""; }
            }
            return null;
        }, "request.item_" + status, item.Label + (note.Length > 0 ? " · " + note : ""));
        // Approval items can only be approved or declined; document items get the review states
        // instead.
        if (item.Kind == "approval")
        {
            menu.Items.Add("Client approved", null, (_, _) => Set("approved"));
            menu.Items.Add("Client declined", null, (_, _) => Set("declined"));
        }
        else
        {
            menu.Items.Add("Accept: document is fine", null, (_, _) => Set("accepted"));
            menu.Items.Add("Received (to review)", null, (_, _) => Set("received"));
            menu.Items.Add("Ask again…", null, (_, _) =>
            { if (Prompt.Ask(this, "Ask again", "What is wrong or missing? The client sees this in the next reminder.", true) is { } n) Set("rejected", n); });
            menu.Items.Add("Not available with the client", null, (_, _) => Set("not_available"));
        }
        // Offered for both kinds, so any item can return to pending and reopen a completed
        // request.
        menu.Items.Add("Back to pending", null, (_, _) => Set("pending"));
        return menu;
    }

    private static void CancelPlanned(ClientRequest r, string why)
    {
        foreach (var x in r.Reminders.Where(x => x.Status == "scheduled")) { x.Status = "cancelled"; x.Result = why; }
    }

    private ContextMenuStrip InboxMenu(int row)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        if (_r is null || row < 0 || row >= _inbox.Rows.Count) return menu;
        var stored = (string)_inbox.Rows[row].Tag!;
        menu.Items.Add("Open", null, (_, _) => OpenFile(stored));
        var file = new ToolStripMenuItem("File it against…");
        // Only document items can take a file; approval items are left out of the submenu.
        foreach (var i in _r.Items.Where(i => i.Kind == "document"))
        {
            var seq = i.Seq;
            file.DropDownItems.Add($"{i.Seq}. {i.Label}", null, (_, _) => Change(r =>
            {
                var item = r.Items.First(x => x.Seq == seq);
                // Filing the same file twice against one item does not add it twice.
                if (!item.Files.Contains(stored)) item.Files.Add(stored);
                // A pending item moves to "received" for review; an item already accepted keeps
                // its status.
                if (item.IsPending) item.Status = "received";
                item.UpdatedAtUtc = DateTime.UtcNow;
                r.Inbox.First(f => f.StoredName == stored).Reviewed = true;
                return null;
            }, "request.document_filed", $"{stored} → item {seq}"));
        }
        menu.Items.Add(file);
        // Marks the file as reviewed without linking it to any item.
        menu.Items.Add("Mark as looked at", null, (_, _) => Change(
            r => { r.Inbox.First(f => f.StoredName == stored).Reviewed = true; return null; },
            "request.inbox_reviewed", stored));
        return menu;
    }

    private ContextMenuStrip ReminderMenu(int row)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        if (_r is null || row < 0 || row >= _rems.Rows.Count) return menu;
        // The reminder is found by the Id held in the row Tag.
        var reminder = _r.Reminders.First(r => r.Id == (string)_rems.Rows[row].Tag!);
        // With no client found, the contact list is empty and only the copy and mark-done actions
        // appear.
        var contacts = _p.Clients.Find(_gstin)?.EffectiveContacts ?? [];
        // Opening a composer is not done yet — a person still has to send it.
        if (reminder.Status is "manual" or "failed")
        {
            // Plain WhatsApp goes to contacts who receive requests, and the director channel to
            // those who receive escalations; contacts whose phone gives no WhatsApp number are
            // skipped.
            if (reminder.Channel is "whatsapp" or "whatsapp_director")
                foreach (var c in contacts.Where(c => Messenger.WaNumber(c.Phone) != null
                    && (reminder.Channel == "whatsapp" ? c.ReceivesRequests : c.ReceivesEscalation)))
                    menu.Items.Add("Open WhatsApp to " + c.Name, null, (_, _) => Open(Messenger.WaLink(c.Phone, reminder.Body)));
            if (reminder.Channel == "email")
                foreach (var c in contacts.Where(c => c.ReceivesRequests && c.Email.Length > 0))
                    menu.Items.Add("Open email to " + c.Name, null, (_, _) => Open(Messenger.MailtoLink(c.Email, reminder.Subject, reminder.Body)));
            // Copies the Result text instead when the reminder has no body.
            menu.Items.Add("Copy the message", null, (_, _) => Clipboard.SetText(reminder.Body.Length > 0 ? reminder.Body : reminder.Result));
            menu.Items.Add("Mark done…", null, (_, _) =>
            {
                // Cancelling the prompt leaves the reminder as it is; an empty note still marks it
                // done.
                if (Prompt.Ask(this, "Mark done", "What happened? (optional)", false) is not { } note) return;
                Change(r =>
                {
                    var y = r.Reminders.First(y => y.Id == reminder.Id);
                    y.Status = "done"; y.DoneBy = _p.Actor;
                    // The note is appended to the existing Result rather than replacing it.
                    if (note.Length > 0) y.Result = y.Result + " · " + note;
                    return null;
                }, "reminder.done", reminder.Channel + (note.Length > 0 ? " · " + note : ""));
            });
        }
        else if (reminder.Body.Length > 0)
            menu.Items.Add("Show the message", null, (_, _) => MessageBox.Show(this, reminder.Body, reminder.Subject));
        // Only a planned reminder can be stopped; its Result records who cancelled it.
        if (reminder.Status == "scheduled")
            menu.Items.Add("Don't send this one", null, (_, _) => Change(
                r => { var y = r.Reminders.First(y => y.Id == reminder.Id); y.Status = "cancelled"; y.Result = "cancelled by " + _p.Actor; return null; },
                "reminder.cancelled", reminder.Step));
        return menu;
    }

    /// <summary>
    /// Send‑now for this request on a staff‑chosen channel, optionally in firmer wording.
    /// </summary>
    private void RemindNow()
    {
        // Complete and cancelled requests are ignored without a message.
        if (_r is not { Status: "open" }) return;
        using var f = new Form();
        Theme.StyleDialog(f, "Remind now");
        f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.Padding = new Padding(16);
        var channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        foreach (var c in new[] { "email", "whatsapp", "whatsapp_director", "call_task" })
            channel.Items.Add(new Item(c, EscalationStep.ChannelLabel(c)));
        // Email is preselected from the four offered channels.
        channel.SelectedIndex = 0;
        var firm = new CheckBox { Text = "Firmer wording (states the consequence)", AutoSize = true };
        var send = Theme.Primary("Send");
        send.DialogResult = DialogResult.OK;
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        panel.Controls.AddRange(new Control[] { channel, firm, send });
        f.Controls.Add(panel);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var code = ((Item)channel.SelectedItem!).Code;
        Change(r =>
        {
            // The Id comes from the UTC time of day down to milliseconds, so 14:03:07.125 gives
            // "manual-140307125". Tone 3 matches the "(firm)" threshold in Fill, and 2 is used
            // otherwise.
            r.Reminders.Add(new Reminder
            {
                Id = "manual-" + DateTime.UtcNow.ToString("HHmmssfff"), Step = "manual_now",
                Channel = code, Tone = firm.Checked ? 3 : 2, ScheduledForUtc = DateTime.UtcNow
            });
            return null;
        }, "request.remind_now", code);
        Cursor = Cursors.WaitCursor;
        // Runs the reminder tick synchronously on the UI thread at the same instant the reminder
        // was scheduled for. The dialog blocks until it returns, and any exception is shown as a
        // message.
        try { _p.Reminders.TickAsync(DateTime.UtcNow, default).GetAwaiter().GetResult(); }
        catch (Exception ex) { MessageBox.Show(this, "Could not send: " + ex.Message, Text); }
        finally { Cursor = Cursors.Default; }
        // Refills again, because the Fill inside Change ran before the tick changed the reminder.
        Fill();
    }

    /// <summary>
    /// Adds a document to the request, due with the reply; a completed request opens again.
    /// </summary>
    private void AddItem()
    {
        var label = Prompt.Ask(this, "Add a document", "What else does the client need to send?", true);
        if (label is null) return;
        Change(r =>
        {
            // The next Seq is one above the highest existing one, so items 1, 2 and 5 give 6, and
            // an empty list gives 1.
            r.Items.Add(new RequestItem
            {
                Seq = r.Items.Count == 0 ? 1 : r.Items.Max(i => i.Seq) + 1, Label = label,
                DueDate = r.DueDate, UpdatedAtUtc = DateTime.UtcNow
            });
            // Reopening here does not restore reminders that completion cancelled.
            if (r.Status == "complete") r.Status = "open";
            return null;
        }, "request.item_added", label);
    }

    private void CancelRequest()
    {
        if (MessageBox.Show(this, "Cancel this request? Planned reminders won't be sent. The record is kept.", Text,
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        Change(r =>
        {
            // The request stays in the store, marked cancelled with a close time.
            r.Status = "cancelled"; r.ClosedAtUtc = DateTime.UtcNow;
            CancelPlanned(r, "request cancelled");
            return null;
        }, "request.cancelled", "");
    }

    private void OpenFile(string stored)
    {
        // The stored name is resolved through the notice's file list; if the notice or file is not
        // found, nothing opens.
        var n = _p.Notices.Get(_gstin, _noticeId);
        var file = n?.Files.FirstOrDefault(x => x.StoredName == stored);
        if (n is not null && file is not null) Open(_p.Notices.FilePath(n, file));
    }

    private void Open(string target)
    {
        // Shell execution lets the system's default handler open file paths as well as WhatsApp
        // and mailto links.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't open it: " + ex.Message, Text); }
    }
}
