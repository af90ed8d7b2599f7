using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// One text field in a themed modal. Used for the rejection reason and for
/// other places where staff must justify themselves in words.
/// </summary>
internal static class Prompt
{
    /// <summary>
    /// Returns the trimmed text on OK, or null when the user cancels or closes the window. With
    /// required false, OK can return an empty string. With multiline, the box takes several lines.
    /// </summary>
    public static string? Ask(IWin32Window owner, string title, string question, bool required = true, bool multiline = false)
    {
        using var form = new Form();
        Theme.StyleDialog(form, title);
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.Padding = new Padding(16);

        var q = new Label
        {
            Text = question,
            AutoSize = true,
            MaximumSize = new Size(440, 0),
        };

        var box = new TextBox { Width = 440, Height = multiline ? 70 : 24, Multiline = multiline };
        var error = new Label { AutoSize = true, ForeColor = Theme.Danger };
        var ok = Theme.Primary("OK");
        var no = Theme.Secondary("Cancel");
        no.DialogResult = DialogResult.Cancel;
        // OK carries no DialogResult of its own, so a blank or whitespace-only reply keeps the
        // dialog open with a message instead of closing it.
        ok.Click += (_, _) =>
        {
            if (required && box.Text.Trim().Length == 0)
            {
                error.Text = "Please write a reason.";
                return;
            }
            form.DialogResult = DialogResult.OK;
        };
        form.CancelButton = no;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([ok, no]);

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        layout.Controls.AddRange([q, box, error, buttons]);
        form.Controls.Add(layout);

        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
