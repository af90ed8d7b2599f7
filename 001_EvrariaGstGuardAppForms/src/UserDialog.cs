/*
 * Adds or edits one practice user. When editing, the fields are filled from the existing record
 * and the Windows account is locked. Accept checks the input and then saves through the practice's
 * user list. It writes an audit entry and closes the dialog with OK only if that save returns no
 * error.
 */
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Office;

namespace Evraria.GstGuard.App.Forms
{
    /// <summary>
    /// Add or edit one person: name, Windows account, email, role and whether they are active.
    /// </summary>
    internal sealed class UserDialog : Form
    {
        private readonly Practice _p;
        private readonly PracticeUser? _existing;
        private readonly TextBox _name = new() { Width = 320 };
        private readonly TextBox _account = new() { Width = 320, PlaceholderText = "DOMAIN\\name or COMPUTER\\name" };
        private readonly TextBox _email = new() { Width = 320, PlaceholderText = "for the daily digest and partner alerts" };
        private readonly ComboBox _role = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly CheckBox _active = new() { Text = "Active (can use GST Guard)", AutoSize = true, Checked = true };
        private readonly Label _error = new() { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new System.Drawing.Size(460, 0) };

        public UserDialog(Practice p, PracticeUser? existing)
        {
            _p = p; _existing = existing;
            Theme.StyleDialog(this, existing == null ? "Add a person" : "Edit " + existing.Name);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            _role.Items.AddRange(new object[] { new Item("partner", "Partner"), new Item("staff", "Staff") });
            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
            AddRow(grid, "Name", _name);
            AddRow(grid, "Windows account", _account);
            AddRow(grid, "Email", _email);
            AddRow(grid, "Role", _role);
            // An empty label fills the caption column, so the Active box lines up under the input
            // fields.
            grid.Controls.Add(new Label());
            grid.Controls.Add(_active);

            var hint = new Label
            {
                AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0), ForeColor = Theme.Muted,
                Margin = new Padding(3, 8, 3, 8),
                Text = "People are recognised by their Windows account, so there is no extra password. "
                    + "Partners approve reply drafts, change Office setup and get partner alerts."
            };

            if (existing != null)
            {
                _name.Text = existing.Name;
                _account.Text = existing.WindowsAccount;
                // The account cannot be edited, so the account Accept reads back stays the same as
                // the existing record's.
                _account.ReadOnly = true;
                _email.Text = existing.Email;
                _active.Checked = existing.Active;
            }
            // Index 0 is Partner and index 1 is Staff, so a new person starts as Staff.
            _role.SelectedIndex = existing?.IsPartner == true ? 0 : 1;

            var ok = Theme.Primary(existing == null ? "Add" : "Save");
            ok.Click += (_, _) => Accept();
            var cancel = Theme.Secondary("Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { ok, cancel });

            var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
            panel.Controls.AddRange(new Control[] { grid, hint, _error, buttons });
            Controls.Add(panel);
        }

        private static void AddRow(TableLayoutPanel grid, string caption, Control c)
        {
            grid.Controls.Add(Theme.Caption(caption));
            grid.Controls.Add(c);
        }

        /// <summary>
        /// Each failed check writes its message to the error label and returns, which leaves the
        /// dialog open so the user can correct it.
        /// </summary>
        private void Accept()
        {
            var name = _name.Text.Trim();
            var account = _account.Text.Trim();
            var email = _email.Text.Trim();
            if (name.Length == 0) { _error.Text = "Enter the person's name."; return; }
            // The only check on the account is that it contains a backslash, so "OFFICE\jo" passes
            // and "jo" does not.
            if (!account.Contains('\\')) { _error.Text = "Enter the Windows account as DOMAIN\\name (or COMPUTER\\name)."; return; }
            if (email.Length > 0 && !email.Contains('@')) { _error.Text = "That is not an email address."; return; }
            // The duplicate check runs only when adding, because an edit keeps its original
            // account.
            if (_existing == null && _p.Users.Find(account) != null)
            { _error.Text = "That Windows account is already on the list."; return; }

            // When editing, the existing object is changed in place; when adding, a new user is
            // built with the typed account.
            var u = _existing ?? new PracticeUser { WindowsAccount = account };
            u.Name = name;
            u.Email = email;
            // Stores the Item's code ("partner" or "staff"), not the text shown in the list.
            u.Role = ((Item)_role.SelectedItem!).Code;
            u.Active = _active.Checked;
            // A non-null return is an error message; it is shown to the user and the dialog stays
            // open.
            var error = _p.Users.Save(u, _p.Actor);
            if (error != null) { _error.Text = error; return; }
            // The audit detail joins the name and role, and adds a marker for disabled users, for
            // example "Jo Bloggs · staff · disabled".
            _p.Audit.Write(_p.Actor, _existing == null ? "user.add" : "user.edit", "user", account, name + " · " + u.Role + (u.Active ? "" : " · disabled"));
            // Setting DialogResult on a modal dialog closes it, so nothing more needs to be done
            // here.
            DialogResult = DialogResult.OK;
        }
    }
}
