using System.Drawing.Drawing2D;
using Evraria.GstGuard.Core;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// One of the dashboard's lanes: a heading in the lane's tone, then a card per item with its tag and
/// a link saying what a click opens.
/// </summary>
internal sealed class Lane : Control
{
    private const int Head = 70, RowHeight = 78, MoreHeight = 28, EmptyHeight = 52;
    private static readonly Font TitleFont = new("Segoe UI", 11f, FontStyle.Bold);
    private readonly string _title, _sub, _tone;
    private IReadOnlyList<DashItem> _items = Array.Empty<DashItem>();
    private string _empty = "";
    private int _max;
    private Action<string>? _open;
    private Func<DashItem, string> _caption = _ => "";
    private int _hover = -1;

    /// <param name="tone">The heading's tag colour: "a", "r", "b" or "g".</param>
    public Lane(string title, string sub, string tone)
    {
        _title = title;
        _sub = sub;
        _tone = tone;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>
    /// Shows up to max items (a line counts the rest), or the empty text when there are none.
    /// A click on an item passes its target to open.
    /// </summary>
    public void Show(IReadOnlyList<DashItem> items, string emptyText, int max, Action<string> open, Func<DashItem, string> caption)
    {
        _items = items;
        _empty = emptyText;
        _max = max;
        _open = open;
        _caption = caption;
        _hover = -1;
        Invalidate();
    }

    private int Shown => Math.Min(_items.Count, _max);

    /// <summary>The height that shows everything the lane holds.</summary>
    public int DesiredHeight(int width) =>
        Head + (_items.Count == 0 ? EmptyHeight : Shown * RowHeight + (_items.Count > _max ? MoreHeight : 0)) + 8;

    private int At(Point p) => p.Y < Head ? -1 : (p.Y - Head) / RowHeight is var i && i < Shown ? i : -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int at = At(e.Location);
        if (at != _hover) { _hover = at; Cursor = at >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (At(e.Location) is var at and >= 0) _open?.Invoke(_items[at].Target);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Paper);
        var (_, ink) = Shell.TagColors(_tone);
        using (var shape = Shell.Round(new Rectangle(0, 0, Width - 1, Height - 1), 12))
        using (var fill = new SolidBrush(Color.White))
        using (var border = new Pen(Shell.Line))
        {
            g.FillPath(fill, shape);
            var state = g.Save();
            g.SetClip(shape);
            using (var top = new SolidBrush(ink)) g.FillRectangle(top, 0, 0, Width, 4);
            g.Restore(state);
            g.DrawPath(border, shape);
        }
        var line = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        int w = Width - 32;
        TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(16, 14, w, 24), Theme.Navy, line);
        TextRenderer.DrawText(g, _sub, Theme.Body, new Rectangle(16, 40, w, 20), Theme.Muted, line);

        if (_items.Count == 0)
        {
            TextRenderer.DrawText(g, _empty, Theme.Body, new Rectangle(16, Head + 4, w, EmptyHeight - 8), Theme.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            return;
        }
        for (int i = 0; i < Shown; i++)
        {
            var item = _items[i];
            var row = new Rectangle(10, Head + i * RowHeight, Width - 21, RowHeight - 8);
            using (var shape = Shell.Round(row, 8))
            using (var fill = new SolidBrush(i == _hover ? Theme.Paper : ColorTranslator.FromHtml("#f8fafc")))
            using (var border = new Pen(Shell.Line))
            {
                g.FillPath(fill, shape);
                g.DrawPath(border, shape);
            }
            var (back, fore) = Shell.TagColors(item.Tag);
            int tagWidth = TextRenderer.MeasureText(item.Label, Theme.Bold).Width + 12;
            var tag = new Rectangle(row.Right - tagWidth - 8, row.Y + 8, tagWidth, 20);
            using (var pill = Shell.Round(tag, 10))
            using (var tagFill = new SolidBrush(back ?? Theme.Paper))
                g.FillPath(tagFill, pill);
            TextRenderer.DrawText(g, item.Label, Theme.Bold, tag, fore, line | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, item.Title, Theme.Bold, new Rectangle(row.X + 10, row.Y + 8, tag.X - row.X - 16, 20), Theme.Navy, line);
            TextRenderer.DrawText(g, item.Meta, Theme.Body, new Rectangle(row.X + 10, row.Y + 28, row.Width - 20, 18), Theme.Muted, line);
            TextRenderer.DrawText(g, _caption(item) + "  →", Theme.Bold, new Rectangle(row.X + 10, row.Y + 47, row.Width - 20, 18), Theme.Blue, line);
        }
        if (_items.Count > _max)
            TextRenderer.DrawText(g, $"+ {_items.Count - _max} more", Theme.Body,
                new Rectangle(16, Head + Shown * RowHeight, w, MoreHeight - 4), Theme.Muted, line);
    }
}
