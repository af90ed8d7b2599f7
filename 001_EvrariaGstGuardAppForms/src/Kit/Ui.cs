using System.ComponentModel;

namespace Evraria.GstGuard.App.Forms;

/// <summary>Page headings, setting cards with caption-and-value rows, and the usage meter.</summary>
internal static class Ui
{
    /// <summary>The colour of a good outcome: synced, received, connected.</summary>
    public static readonly Color Good = ColorTranslator.FromHtml("#1e7b4d");

    /// <summary>A page's title and the line under it that says what the page is for, docked at the top.</summary>
    public static Control Header(string title, string sub)
    {
        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var big = new Label
        {
            Text = title, AutoSize = true, UseMnemonic = false, Location = new Point(14, 10),
            Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = Theme.Navy
        };
        var small = new Label { Text = sub, UseMnemonic = false, ForeColor = Theme.Muted };
        head.Controls.AddRange(new Control[] { big, small });
        head.Layout += (_, _) =>
        {
            // The line under the title wraps at the page's width, and the header grows to hold it.
            int width = Math.Max(200, head.ClientSize.Width - 30);
            int tall = TextRenderer.MeasureText(sub, small.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
            small.SetBounds(16, big.Bottom + 2, width, tall);
            if (head.Height != small.Bottom + 12) head.Height = small.Bottom + 12;
        };
        return head;
    }

    /// <summary>
    /// A white card: title, explanation, a two-column table for caption-and-field rows, then the
    /// buttons. Its width is fixed and is also its minimum; its height follows what it holds.
    /// </summary>
    public static (Panel Card, TableLayoutPanel Rows) Card(string title, string text, int width, params Button[] buttons)
    {
        var card = new Panel
        {
            Width = width, MinimumSize = new Size(width, 0), BackColor = Color.White, Font = Theme.Body,
            Margin = new Padding(12), Padding = new Padding(20, 16, 20, 16)
        };
        var stack = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Location = new Point(card.Padding.Left, card.Padding.Top), BackColor = Color.White
        };
        var rows = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Margin = new Padding(0, 6, 0, 6)
        };
        var bar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        bar.Controls.AddRange(buttons);
        stack.Controls.Add(new Label
        {
            Text = title, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Navy,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4)
        });
        stack.Controls.Add(new Label
        {
            Text = text, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Muted,
            MaximumSize = new Size(width - card.Padding.Horizontal, 0), Margin = new Padding(0, 0, 0, 4)
        });
        stack.Controls.Add(rows);
        if (buttons.Length > 0) stack.Controls.Add(bar);
        card.Controls.Add(stack);
        stack.SizeChanged += (_, _) => card.Height = stack.Bottom + card.Padding.Bottom;
        card.Height = stack.Bottom + card.Padding.Bottom;
        // Rounded until a page squares it off.
        card.Region = new Region(Shell.Round(new Rectangle(0, 0, card.Width, card.Height), 12));
        card.Resize += (_, _) =>
        {
            if (card.Region is not null)
                card.Region = new Region(Shell.Round(new Rectangle(0, 0, card.Width, card.Height), 12));
        };
        return (card, rows);
    }

    /// <summary>A caption and an empty value in a card's table; the value label is returned to be filled.</summary>
    public static Label Row(TableLayoutPanel table, string caption, int width)
    {
        var value = new Label
        {
            AutoSize = true, UseMnemonic = false, ForeColor = Theme.Navy,
            MaximumSize = new Size(width - 260, 0), Margin = new Padding(3, 5, 3, 5)
        };
        table.Controls.Add(new Label
        {
            Text = caption, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Muted, Margin = new Padding(3, 5, 8, 5)
        });
        table.Controls.Add(value);
        return value;
    }

    /// <summary>A scrolling page with a header; cards go in the returned stack.</summary>
    public static (Panel Page, FlowLayoutPanel Stack) Page(string title, string sub)
    {
        var page = new Panel { BackColor = Theme.Paper };
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(8), BackColor = Theme.Paper
        };
        page.Controls.Add(stack);
        page.Controls.Add(Header(title, sub));
        return (page, stack);
    }

    /// <summary>How much of a limit is used, as a short bar.</summary>
    internal sealed class Meter : Control
    {
        private readonly SmoothBar _bar = new() { Dock = DockStyle.Fill };

        public Meter()
        {
            Size = new Size(260, 10);
            Margin = new Padding(3, 2, 3, 6);
            Controls.Add(_bar);
        }

        /// <summary>From 0 (nothing used) to 1 (all used).</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double Ratio { get => _bar.Value; set => _bar.Value = value; }
    }
}
