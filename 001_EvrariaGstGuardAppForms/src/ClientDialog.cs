/*
 * A modal form that adds a client profile or edits one, collecting the GSTIN, names, an editable
 * contacts grid and notes. When given an existing profile it prefills every field and makes the
 * GSTIN read-only. Accept turns the grid rows into contacts, rejects an email without '@', and
 * copies the first suitable request and escalation contacts into the single-contact fields. It
 * then adds or updates through the practice's client store and writes an audit entry. On any
 * failure the message goes to the error label and the dialog stays open; only success sets
 * DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using static Evraria.GstGuard.App.Forms.Theme;

namespace Evraria.GstGuard.App.Forms;

/// <summary>Add or edit one client's profile. The GSTIN is the key and cannot change.</summary>
internal sealed class ClientDialog : Form
{
    private readonly Practice _practice;
    /// <summary>
    /// Null means add mode; otherwise it drives the title, locks the GSTIN, and makes Accept call
    /// Update and audit "client.edit" instead of Add and "client.add".
    /// </summary>
    private readonly ClientProfile? _existing;
    private readonly TextBox _gstin, _legal, _trade, _notes;
    private readonly DataGridView _contacts;
    private readonly Label _gstinInfo, _error;

    public ClientDialog(Practice practice, ClientProfile? existing)
    {
        _practice = practice;
        _existing = existing;

        StyleDialog(this, existing is null ? "Add client" : "Edit client");
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowOnly; Padding = new Padding(16);

        _gstin = new TextBox { Width = 200, MaxLength = 15, CharacterCasing = CharacterCasing.Upper };
        _gstinInfo = new Label { AutoSize = true, ForeColor = Muted };
        _legal = new TextBox { Width = 340 };
        _trade = new TextBox { Width = 340 };
        // The shared Grid() helper's result is switched to editable here, with users able to add
        // and delete rows.
        _contacts = Grid(); _contacts.ReadOnly = false; _contacts.AllowUserToAddRows = true; _contacts.AllowUserToDeleteRows = true;
        _notes = new TextBox { Width = 340, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
        _error = new Label { AutoSize = true, ForeColor = Danger, MaximumSize = new Size(480, 0) };

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        static void Put(string caption, Control c, TableLayoutPanel g)
        { g.Controls.Add(Caption(caption)); g.Controls.Add(c); }

        var gstinRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        gstinRow.Controls.AddRange(new Control[] { _gstin, _gstinInfo });
        Put("GSTIN", gstinRow, grid);
        Put("Legal name", _legal, grid);
        Put("Trade name", _trade, grid);

        _contacts.Dock = DockStyle.None;
        _contacts.Size = new Size(620, 150);
        _contacts.BorderStyle = BorderStyle.FixedSingle;
        _contacts.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name", FillWeight = 120 });
        _contacts.Columns.Add(new DataGridViewTextBoxColumn { Name = "role", HeaderText = "Role", FillWeight = 70 });
        _contacts.Columns.Add(new DataGridViewTextBoxColumn { Name = "email", HeaderText = "Email", FillWeight = 140 });
        _contacts.Columns.Add(new DataGridViewTextBoxColumn { Name = "phone", HeaderText = "Mobile (WhatsApp)", FillWeight = 110 });
        _contacts.Columns.Add(new DataGridViewCheckBoxColumn { Name = "req", HeaderText = "Requests", FillWeight = 55 });
        _contacts.Columns.Add(new DataGridViewCheckBoxColumn { Name = "esc", HeaderText = "Escalation", FillWeight = 60 });
        // Runs for the blank new row: a new contact starts ticked for requests and unticked for
        // escalation.
        _contacts.DefaultValuesNeeded += (_, e) =>
        {
            e.Row.Cells["req"].Value = true;
            e.Row.Cells["esc"].Value = false;
        };
        _contacts.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _contacts.RowTemplate.Cells.Clear();
        Shell.Tips.SetToolTip(_contacts, "Requests: gets document requests and reminders. Escalation: gets the firmer WhatsApp near the due date (usually the director).");
        Put("Contacts", _contacts, grid);

        Put("Notes", _notes, grid);

        // Wired before the prefill, so setting the existing GSTIN below fills the info label
        // straight away.
        _gstin.TextChanged += (_, _) => ShowGstinInfo();

        if (existing is not null)
        {
            _gstin.Text = existing.Gstin;
            _gstin.ReadOnly = true;
            _legal.Text = existing.LegalName;
            _trade.Text = existing.TradeName;
            foreach (var c in existing.EffectiveContacts)
                _contacts.Rows.Add(c.Name, c.Role, c.Email, c.Phone, c.ReceivesRequests, c.ReceivesEscalation);
            _notes.Text = existing.Notes;
        }

        var save = Primary(existing is null ? "Add client" : "Save");
        var cancel = Secondary("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        save.Click += (_, _) => Accept();
        AcceptButton = save; CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom };
        buttons.Controls.AddRange(new Control[] { save, cancel });
        var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        body.Controls.Add(grid); body.Controls.Add(_error); body.Controls.Add(buttons);
        Controls.Add(body);

        // Also covers add mode, where the empty text clears the label.
        ShowGstinInfo();
    }

    private void ShowGstinInfo()
    {
        var g = _gstin.Text.Trim();
        // Below the full 15 characters nothing is judged, so partial typing shows no error;
        // MaxLength keeps it from going longer.
        if (g.Length < 15) { _gstinInfo.Text = ""; return; }
        var problem = Gstin.Check(g);
        _gstinInfo.ForeColor = problem is null ? Teal : Danger;
        // A valid GSTIN shows a tick, the state name and the PAN in teal; otherwise the problem
        // text from Gstin.Check shows in the danger colour.
        _gstinInfo.Text = problem ?? "✓ " + Gstin.StateName(g) + " · PAN " + Gstin.Pan(g);
    }

    private void Accept()
    {
        // Fields are set on a clone or a fresh profile rather than assigned to _existing directly.
        var c = _existing?.Clone() ?? new ClientProfile();
        c.Gstin = _gstin.Text;
        c.LegalName = _legal.Text.Trim();
        c.TradeName = _trade.Text.Trim();
        // Commits the cell still being edited, or its typed value would be missed.
        _contacts.EndEdit();
        c.Contacts = _contacts.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r =>
            {
                var name = Cell(r, "name"); var role = Cell(r, "role");
                var email = Cell(r, "email"); var phone = Cell(r, "phone");
                // An unset checkbox holds null, and the pattern test reads that as false.
                bool req = r.Cells["req"].Value is true, esc = r.Cells["esc"].Value is true;
                return new ClientContact(name, role, email, phone, req, esc);
            })
            .Where(x => x.Name.Length > 0 || x.Email.Length > 0 || x.Phone.Length > 0)
            .Select(x => x.Name.Length > 0 ? x : x with { Name = c.LegalName.Trim() })
            .ToList();

        // Keep the plain fields filled sensibly for code that still reads them.

        var badMail = c.Contacts.FirstOrDefault(x => x.Email.Length > 0 && !x.Email.Contains('@'));
        // Only the presence of '@' is checked; the first offending address is reported and nothing
        // is saved.
        if (badMail is not null) { _error.Text = $"{badMail.Email} is not an email address."; return; }

        // A request contact needs an email or phone to be reachable; an escalation contact needs a
        // phone. With no match the fields become empty strings.
        var firstReq = c.Contacts.FirstOrDefault(x => x.ReceivesRequests && (x.Email.Length > 0 || x.Phone.Length > 0));
        var firstEsc = c.Contacts.FirstOrDefault(x => x.ReceivesEscalation && x.Phone.Length > 0);
        c.ContactName = firstReq?.Name ?? "";
        c.Email = firstReq?.Email ?? "";
        c.Phone = firstReq?.Phone ?? "";
        c.DirectorName = firstEsc?.Name ?? "";
        c.DirectorPhone = firstEsc?.Phone ?? "";
        c.Notes = _notes.Text.Trim();

        var result = _existing is null ? _practice.Clients.Add(c, _practice.Actor) : _practice.Clients.Update(c, _practice.Actor);
        // A rejected add or update leaves the dialog open and writes no audit entry.
        if (!result.Ok) { _error.Text = result.Message; return; }

        _practice.Audit.Write(_practice.Actor, _existing is null ? "client.add" : "client.edit",
            "client", Gstin.Normalize(c.Gstin) ?? c.Gstin, c.LegalName);
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Null cell values become "", and all text is trimmed, so the Length checks above never meet
    /// null.
    /// </summary>
    internal static string Cell(DataGridViewRow r, string column)
        => (r.Cells[column].Value?.ToString() ?? "").Trim();
}
