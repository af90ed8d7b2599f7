/*
 * Shows a notice's suggested document checklist in an editable grid, then turns the rows the user
 * keeps into a client request. The constructor fills the grid from Checklist.Suggest and writes
 * each row's due date as text. Accept reads those cells back by column name and parses that text
 * with the same format, then adds free-text extra documents and an optional approval. Only after
 * Requests.Create succeeds does it write an audit entry, possibly advance the notice's status and
 * close with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// "I am waiting on the client": builds a dated list for documents or an
/// approval, sends it, and schedules the follow-ups.
/// </summary>
internal sealed class NewRequestDialog : Form
{
    private readonly Practice _p;
    private readonly Notice _n;
    private readonly ClientProfile _c;
    private readonly DataGridView _grid;
    private readonly TextBox _extra;
    private readonly TextBox _approval;
    private readonly NumericUpDown _approvalAmount;
    private readonly TextBox _message;
    private readonly CheckBox _sendNow;
    private readonly Label _error;

    public NewRequestDialog(Practice p, Notice n, ClientProfile c)
    {
        _p = p;
        _n = n;
        _c = c;
        Theme.StyleDialog(this, $"Request documents · {c.LegalName} · {n.FormType}");
        FormBorderStyle = FormBorderStyle.Sizable;
        Size = new Size(1000, 720);
        Padding = new Padding(16);

        // When the notice has no due date, the reply is assumed due 15 days from today; sendBy is
        // derived from that due date.
        var due = n.DueDate ?? DateOnly.FromDateTime(DateTime.Today.AddDays(15));
        var sendBy = ClientRequests.SendBy(due, DateOnly.FromDateTime(DateTime.Today));

        _grid = Theme.Grid();
        _grid.ReadOnly = false;
        // Accept looks cells up by these Name values ("on", "label", "why", "issue", "due"), so a
        // renamed column stops being read.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "on", HeaderText = "Ask", Width = 44, FillWeight = 20 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "label", HeaderText = "Document", FillWeight = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "why", HeaderText = "Why it is needed", FillWeight = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "issue", HeaderText = "Issue", FillWeight = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "due", HeaderText = "Due by", FillWeight = 70 });

        foreach (var item in Checklist.Suggest(n.FormType, n.Issues.Select(i => i.Description).ToList(), n.Summary))
        {
            // Every suggested row starts ticked. The due cell holds text in dd-MM-yyyy form, which
            // Accept parses with the same pattern, so the two formats must change together.
            _grid.Rows.Add(true, item.Label, item.Why,
                           item.Issue?.ToString() ?? "",
                           sendBy.ToString("dd-MM-yyyy"));
        }

        _grid.Dock = DockStyle.Fill;

        _extra = new TextBox { Width = 700, Height = 54, Multiline = true, PlaceholderText = "More documents, one per line" };
        _approval = new TextBox { Width = 520, PlaceholderText = "e.g. Approve paying interest of ₹31,900 via DRC-03 (optional)" };
        // Zero is treated by Accept as no amount, so the approval item then carries a null Amount.
        _approvalAmount = new NumericUpDown { Width = 140, Maximum = 999_999_999_999m, ThousandsSeparator = true };
        _message = new TextBox { Width = 700, Height = 54, Multiline = true, PlaceholderText = "A note for the client (optional)" };
        _sendNow = new CheckBox { Text = "Send now and follow up on the reminder schedule", Checked = true, AutoSize = true };
        _error = new Label { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new Size(700, 0) };

        // Put the people who will receive it in front of the user, naming them
        // and how they can be reached.
        var contacts = c.EffectiveContacts;
        // Lists only contacts with ReceivesRequests, each followed by whichever of email and phone
        // are non-empty, joined by " / ". A contact with an email and a blank phone shows as "Name
        // (email)".
        var recipients = new Label
        {
            AutoSize = true,
            ForeColor = Theme.Muted,
            MaximumSize = new Size(900, 0),
            Text = $"Reply due {due:dd MMM yyyy}. Goes to: " +
                   (contacts.Any(x => x.ReceivesRequests)
                       ? string.Join(", ", contacts.Where(x => x.ReceivesRequests)
                          .Select(x => $"{x.Name} ({string.Join(" / ", new[] { x.Email, x.Phone }.Where(v => v.Length > 0))})"))
                       : "no contact set: add one on the client first")
                   + ". Documents come back by email to the responses inbox, or staff file them.",
        };

        var approvalRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        approvalRow.Controls.AddRange([
            _approval,
            new Label { Text = "₹", AutoSize = true, Margin = new Padding(8, 7, 2, 0) },
            _approvalAmount]);

        var send = Theme.Primary("Send request");
        send.Click += (_, _) => Accept();
        var cancel = Theme.Secondary("Cancel");
        // Cancel closes the dialog through its DialogResult, while Send has none and leaves the
        // decision to Accept.
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        bottom.Controls.AddRange([send, cancel, _sendNow]);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.AddRange([
            Theme.Caption("More documents"), _extra,
            Theme.Caption("Client approval"), approvalRow,
            Theme.Caption("Message"), _message, _error]);

        // Docked controls are laid out starting from the last one added, so bottom and panel take
        // the bottom edge, recipients and the spacer take the top, and the grid, added first,
        // fills what is left.
        Controls.Add(_grid);
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        Controls.Add(recipients);
        recipients.Dock = DockStyle.Top;
        Controls.Add(panel);
        Controls.Add(bottom);
    }

    private void Accept()
    {
        // Commits a cell still being edited, such as a checkbox just clicked, so the loop below
        // sees its value.
        _grid.EndEdit();

        var items = new List<RequestItem>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Rows that are unticked, have no tick value, or have a blank document name are
            // dropped.
            if (row.Cells["on"].Value is not bool on || !on) continue;
            var label = (row.Cells["label"].Value as string ?? "").Trim();
            if (label.Length == 0) continue;
            // IssueSeq is kept only for a positive integer; text that does not parse, or is zero
            // or less, gives null. An edited due date that does not match dd-MM-yyyy also becomes
            // null instead of failing.
            items.Add(new RequestItem
            {
                Label = label,
                Why = (row.Cells["why"].Value as string ?? "").Trim(),
                IssueSeq = int.TryParse(row.Cells["issue"].Value as string, out var iss) && iss > 0 ? iss : null,
                DueDate = DateOnly.TryParseExact(row.Cells["due"].Value as string, "dd-MM-yyyy", out var d) ? d : null,
            });
        }
        // Each non-blank line becomes an item with only a Label, so it has no reason, issue or due
        // date.
        foreach (var extra in _extra.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            items.Add(new RequestItem { Label = extra });
        }
        // The approval becomes a separate item of Kind "approval" only when its text is non-blank.
        // A typed amount without text is ignored.
        if (_approval.Text.Trim().Length > 0)
        {
            items.Add(new RequestItem
            {
                Kind = "approval",
                Label = _approval.Text.Trim(),
                Amount = _approvalAmount.Value > 0 ? _approvalAmount.Value : null,
            });
        }

        var settings = _p.OfficeSettings.Load();
        // The client's own escalation setting wins over the office default. On error the message
        // is shown, and the dialog stays open for another try.
        var (request, err) = _p.Requests.Create(_n, _c, items, _message.Text,
            _c.Escalation ?? settings.Escalation, _sendNow.Checked, _p.Actor);
        if (err != null)
        {
            _error.Text = err;
            return;
        }

        // Written only after a successful create, so failed attempts leave no audit entry.
        _p.Audit.Write(_p.Actor, "request.created", "notice", _n.Id,
            $"{items.Count} item(s), {request.Reminders.Count} follow-up(s) planned");

        // Asking for things changes what the firm is waiting on, so the notice
        // moves to "awaiting client documents".
        if (_n.Status is "preparing" or "parsed")
        {
            // Re-reads the stored notice by GSTIN and id and changes that copy, not _n, saving
            // only when its status actually differs.
            var n = _p.Notices.Get(_n.Gstin, _n.Id);
            if (n is not null && n.Status != "awaiting_docs")
            {
                n.Status = "awaiting_docs";
                _p.Notices.Save(n, _p.Actor);
            }
        }

        // Setting DialogResult closes the modal dialog and tells the caller it succeeded.
        DialogResult = DialogResult.OK;
    }
}
