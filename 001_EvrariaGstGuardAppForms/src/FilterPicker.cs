/*
 * Draws a clickable card for the chosen filter option, tinted in that option's colour, with a rail
 * along its bottom that splits the width by the counts of every option whose key is not "all".
 * SetOptions supplies the list and the starting key, and a click opens a dropdown that hosts a
 * FilterList painting one row per option. Picking a different row updates SelectedKey, resizes and
 * repaints the card, and raises Picked. Picking the row that is already chosen only closes the
 * dropdown. The dropdown is disposed after it closes, queued through BeginInvoke.
 */
using System.ComponentModel;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

internal sealed record FilterOption(string Key, string Label, string Detail, Color Tone, int Count, decimal Tax);

/// <summary>Compact filter selector: shows the current choice and opens a dropdown list
/// of all filters with their counts and tax totals.</summary>
internal sealed class FilterPicker : Control
{
    private static readonly Font Big = new("Segoe UI Semibold", 10.5f);
    private static readonly Font Caps = new("Segoe UI Semibold", 7.75f);
    private IReadOnlyList<FilterOption> _options = [];
    private bool _hover;

    public string SelectedKey { get; private set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Caption { get; set; } = "SHOWING";

    public FilterPicker()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        Size = new Size(360, 54);
        Margin = new Padding(0, 0, 12, 0);
    }

    public event Action<string>? Picked;

    public void SetOptions(IReadOnlyList<FilterOption> options, string selected)
    {
        _options = options;
        // The requested key is kept only if some option has it; otherwise the first option's key
        // is used, and an empty list leaves "". For example, options "all" and "gst" with selected
        // "x" give "all".
        SelectedKey = options.Any(o => o.Key == selected) ? selected : options.FirstOrDefault()?.Key ?? "";
        // Width is the label plus count line plus 90 pixels of padding and arrow room, never below
        // 340. With no current option Measure returns 200, so the result is 340.
        Width = Math.Max(340, Measure(Current) + 90);
        Invalidate();
    }

    private FilterOption? Current => _options.FirstOrDefault(o => o.Key == SelectedKey);

    private static string Line(FilterOption o) => $"{o.Count:N0} · tax {Money.Short(o.Tax)}";
    private static int Measure(FilterOption? o) => o is null ? 200 : TextRenderer.MeasureText(o.Label, Big).Width + TextRenderer.MeasureText(Line(o), Theme.Bold).Width;

    /// <summary>
    /// A factor above 1 darkens by dividing each channel: 1.4 turns 140 into 100. A factor up to 1
    /// moves toward white, keeping that share of each channel's distance from 255: 0.09 turns 0
    /// into 233. The result is always opaque.
    /// </summary>
    public static Color Tint(Color c, float f) => f > 1
        ? Color.FromArgb((int)(c.R * (1 / f)), (int)(c.G * (1 / f)), (int)(c.B * (1 / f)))
        : Color.FromArgb(255 - (int)((255 - c.R) * f), 255 - (int)((255 - c.G) * f), 255 - (int)((255 - c.B) * f));

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) { Open(); base.OnMouseClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        FilterOption? current = Current;
        // With no current option, only the cleared background is shown.
        if (current is null)
        {
            return;
        }

        using System.Drawing.Drawing2D.GraphicsPath shape = Shell.Round(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        using (SolidBrush surface = new(_hover ? Tint(current.Tone, 0.16f) : Tint(current.Tone, 0.09f)))
        {
            g.FillPath(surface, shape);
        }

        // Accent edge on the left and a composition rail along the bottom.
        System.Drawing.Drawing2D.GraphicsState state = g.Save();
        // Clipping to the rounded shape makes the accent strip and the rail follow the corners;
        // the state is restored before the border so the border is drawn whole.
        g.SetClip(shape);
        using (SolidBrush accent = new(current.Tone))
        {
            g.FillRectangle(accent, 0, 0, 7, Height);
        }

        // The "all" option is left out of the rail, so its segments divide only the other options'
        // counts.
        int total = _options.Where(x => x.Key != "all").Sum(x => x.Count);
        if (total > 0)
        {
            float x = 7;
            foreach (FilterOption option in _options.Where(x => x.Key != "all"))
            {
                // Each segment gets its share of the width past the accent. Width 360 with counts
                // 30 and 10 gives 264.75 and 88.25.
                float w = (Width - 7) * option.Count / (float)total;
                using SolidBrush span = new(option.Tone);
                g.FillRectangle(span, x, Height - 5, w, 5);
                x += w;
            }
        }

        g.Restore(state);
        using (Pen border = new(Tint(current.Tone, 0.55f)))
        {
            g.DrawPath(border, shape);
        }

        TextRenderer.DrawText(g, Caption, Caps, new Point(20, 7), Tint(current.Tone, 1.4f));
        int labelW = TextRenderer.MeasureText(current.Label, Big).Width;
        TextRenderer.DrawText(g, current.Label, Big, new Point(18, 22), Theme.Navy, TextFormatFlags.NoPrefix);
        // The count and tax line starts 8 pixels after the label's measured width.
        TextRenderer.DrawText(g, Line(current), Theme.Bold, new Point(18 + labelW + 8, 25), Tint(current.Tone, 1.4f), TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "▾", Big, new Rectangle(Width - 34, 0, 26, Height - 4), Tint(current.Tone, 1.4f), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void Open()
    {
        if (_options.Count == 0)
        {
            return;
        }

        FilterList list = new(_options, SelectedKey);
        // The host is sized to the list so the dropdown exactly fits every row.
        ToolStripControlHost host = new(list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size };
        ToolStripDropDown drop = new() { Padding = Padding.Empty, AutoClose = true, DropShadowEnabled = true };
        drop.Items.Add(host);
        // Width is recomputed here as in SetOptions, because the new label can be wider or
        // narrower. Closing is skipped when the dropdown is already disposed or hidden.
        list.Picked += key => { if (key != SelectedKey) { SelectedKey = key; Width = Math.Max(340, Measure(Current) + 90); Invalidate(); Picked?.Invoke(key); } if (!drop.IsDisposed && drop.Visible) drop.Close(); };
        drop.Closed += (_, _) =>
        {
            Invalidate();
            if (IsHandleCreated)
            {
                // Disposal is queued so it runs after the Closed handlers have returned.
                BeginInvoke(() => { if (!drop.IsDisposed) drop.Dispose(); });
            }
        };
        drop.Show(this, new Point(0, Height + 4));
    }

    private sealed class FilterList : Control
    {
        private readonly IReadOnlyList<FilterOption> _options;
        private readonly string _selected;
        private int _hover = -1;
        /// <summary>
        /// Rows are 58 pixels tall on a 64-pixel pitch, starting 6 pixels down; the list height of
        /// 10 + count * 64 fits all rows.
        /// </summary>
        private const int RowH = 58;
        public event Action<string>? Picked;

        public FilterList(IReadOnlyList<FilterOption> options, string selected)
        {
            _options = options; _selected = selected;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Size = new Size(460, 10 + options.Count * 64);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Maps a point to a row index. Y below 6 gives -1; otherwise it is (y - 6) / 64, capped at
        /// the last row. For example, y 140 gives 2. Points in the gap under a row count as that
        /// row.
        /// </summary>
        private int At(Point p) => p.Y < 6 ? -1 : Math.Min(_options.Count - 1, (p.Y - 6) / 64);
        protected override void OnMouseMove(MouseEventArgs e) { int at = At(e.Location); if (at != _hover) { _hover = at; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); }
        /// <summary>
        /// Clicks in the top strip map to -1 and do nothing.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { int at = At(e.Location); if (at >= 0) { Picked?.Invoke(_options[at].Key); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            for (int index = 0; index < _options.Count; index++)
            {
                FilterOption o = _options[index];
                Rectangle row = new(8, 6 + index * 64, Width - 17, RowH);
                using System.Drawing.Drawing2D.GraphicsPath shape = Shell.Round(row, 10);
                bool selected = o.Key == _selected;
                // The chosen row's fill takes precedence over the hover fill.
                using (SolidBrush fill = new(selected ? Tint(o.Tone, 0.14f) : index == _hover ? Tint(o.Tone, 0.08f) : Color.White))
                {
                    g.FillPath(fill, shape);
                }

                using (Pen border = new(selected || index == _hover ? Tint(o.Tone, 0.6f) : Shell.Line))
                {
                    g.DrawPath(border, shape);
                }

                // Colour swatch beside the label, so colour is never the only cue.
                using (SolidBrush swatch = new(o.Tone))
                {
                    g.FillEllipse(swatch, row.X + 14, row.Y + 13, 12, 12);
                }

                TextRenderer.DrawText(g, o.Label, Theme.Bold, new Point(row.X + 34, row.Y + 8), Theme.Navy, TextFormatFlags.NoPrefix);
                // Detail text stops 150 pixels short of the row's right edge and ends with an
                // ellipsis, leaving room for the right-aligned count line.
                TextRenderer.DrawText(g, o.Detail, Theme.Body, new Rectangle(row.X + 34, row.Y + 30, row.Width - 150, 22), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, FilterPicker.Line(o), Theme.Bold, new Rectangle(row.Right - 130, row.Y + 8, 120, 22), FilterPicker.Tint(o.Tone, 1.4f), TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            }
        }
    }
}
