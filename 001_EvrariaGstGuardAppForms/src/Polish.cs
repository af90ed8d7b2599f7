/*
 * Gives input controls a rounded white surface drawn on their parent rather than by the control.
 * Fields walks a control tree, recursing into containers, and hands each TextBox, ComboBox,
 * NumericUpDown and DateTimePicker to Field. Field strips the control's border, widens its margin
 * by a per-type pad, hooks events that repaint the parent, and attaches PaintFields once per
 * parent. PaintFields draws behind each registered child a surface inflated by the same pad, with
 * a border colour chosen by focus, then hover. The static sets and _hover are shared by every
 * window.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// Wraps the stock input controls in quiet rounded surfaces. Their own borders are stripped,
/// the padding comes from the control's margin, and one repaint per container blends it all into
/// the page.
/// </summary>
internal static class Polish
{
    private static readonly Color Border = ColorTranslator.FromHtml("#d5dde9");
    private static readonly Color Active = ColorTranslator.FromHtml("#9fb3d6");
    private static Control? _hover;
    /// <summary>
    /// Stops a second Fields call over the same tree from growing margins again or adding duplicate
    /// handlers.
    /// </summary>
    private static readonly HashSet<Control> Fielded = [];
    /// <summary>
    /// Ensures each parent gets exactly one Paint handler.
    /// </summary>
    private static readonly HashSet<Control> Painting = [];

    public static void Fields(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is DataGridView or HButton) continue;       // they draw their own borders

            // Read-only multiline boxes are left bare and not descended into.
            if (c is TextBox box && box.ReadOnly && box.Multiline) continue;
            // Anything not an input control is treated as a container and searched.
            if (c is TextBox or ComboBox or NumericUpDown or DateTimePicker) Field(c);
            else Fields(c);
        }
    }

    /// <summary>
    /// The pad both grows the margin and inflates the surface, so the surface fills the added
    /// space: a TextBox margin of 3 becomes 13 across and 11 down, and the surface reaches 10 and 8
    /// out, leaving a 3 px gap.
    /// </summary>
    private static (int dx, int dy) Pad(Control c)
        => c is TextBox or NumericUpDown ? (10, 8) : (6, 5);   // combos center their own text

    private static void Field(Control c)
    {
        // Already handled or parentless controls go no further.
        if (!Fielded.Add(c) || c.Parent is not { } parent) return;
        // A closed window's controls leave the sets, so they are not kept alive.
        c.Disposed += (_, _) => Fielded.Remove(c);

        if (c is TextBox t) t.BorderStyle = BorderStyle.None;
        else if (c is NumericUpDown n) n.BorderStyle = BorderStyle.None;
        else if (c is ComboBox cb) cb.FlatStyle = FlatStyle.Flat;
        c.BackColor = Color.White;

        var (dx, dy) = Pad(c);
        var m = c.Margin;
        c.Margin = new Padding(m.Left + dx, m.Top + dy, m.Right + dx, m.Bottom + dy);

        // The surface belongs to the parent's painting, so every change to the control repaints
        // the parent.
        c.MouseEnter += (_, _) => { _hover = c; parent.Invalidate(); };
        c.MouseLeave += (_, _) => { if (_hover == c) _hover = null; parent.Invalidate(); };
        c.GotFocus += (_, _) => parent.Invalidate();
        c.LostFocus += (_, _) => parent.Invalidate();
        c.LocationChanged += (_, _) => parent.Invalidate();
        c.SizeChanged += (_, _) => parent.Invalidate();
        c.VisibleChanged += (_, _) => parent.Invalidate();

        if (Painting.Add(parent))
        {
            parent.Paint += PaintFields;
            parent.Disposed += (_, _) => Painting.Remove(parent);
        }
        parent.Invalidate();
    }

    private static void PaintFields(object? sender, PaintEventArgs e)
    {
        if (sender is not Control panel) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        foreach (Control c in panel.Controls)
        {
            // Other children of the same parent, and hidden fields, get no surface.
            if (!Fielded.Contains(c) || !c.Visible) continue;
            var (dx, dy) = Pad(c);
            var r = Rectangle.Inflate(c.Bounds, dx, dy);
            // Shrunk by one so the stroke stays inside the inflated bounds.
            r.Width -= 1; r.Height -= 1;

            using var path = Shell.Round(r, 8);
            using var fill = new SolidBrush(c.Enabled ? Color.White : ColorTranslator.FromHtml("#f3f5f9"));
            g.FillPath(fill, path);

            // ContainsFocus also holds when an inner child of a composite control has focus.
            bool focused = c.ContainsFocus;
            // Focus outranks hover and draws a thicker 1.4 px blue line.
            using var pen = new Pen(focused ? Theme.Blue : ReferenceEquals(_hover, c) ? Active : Border,
                                    focused ? 1.4f : 1f);
            g.DrawPath(pen, path);
        }
    }
}
