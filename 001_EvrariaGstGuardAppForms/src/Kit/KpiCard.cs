using System.Drawing.Drawing2D;

namespace Evraria.GstGuard.App.Forms;

/// <summary>One figure on a white card: a caption, the number in the accent colour and a line under it.</summary>
internal sealed class KpiCard : Control
{
    private static readonly Font Caps = new("Segoe UI", 8f, FontStyle.Bold);
    private static readonly Font Figure = new("Segoe UI", 20f, FontStyle.Bold);
    private readonly string _title;
    private readonly Color _accent;
    private string _value = "—", _sub = "";
    private bool _hover;

    /// <summary>With onClick the card is a link, and the tip says where it goes.</summary>
    public KpiCard(string title, Color accent, string? tip = null, Action? onClick = null)
    {
        _title = title;
        _accent = accent;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(180, 108);
        if (tip is not null) Shell.Tips.SetToolTip(this, tip);
        if (onClick is not null)
        {
            Cursor = Cursors.Hand;
            Click += (_, _) => onClick();
        }
    }

    /// <summary>Shows a new figure and the line under it.</summary>
    public void Set(string value, string sub)
    {
        _value = value;
        _sub = sub;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = Cursor == Cursors.Hand; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Paper);
        var box = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var shape = Shell.Round(box, 12))
        using (var fill = new SolidBrush(Color.White))
        using (var border = new Pen(_hover ? _accent : Shell.Line))
        {
            g.FillPath(fill, shape);
            var state = g.Save();
            g.SetClip(shape);
            using (var stripe = new SolidBrush(_accent)) g.FillRectangle(stripe, 0, 0, 5, Height);
            g.Restore(state);
            g.DrawPath(border, shape);
        }
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, _title.ToUpperInvariant(), Caps, new Rectangle(18, 12, Width - 28, 18), Theme.Muted, flags);
        TextRenderer.DrawText(g, _value, Figure, new Rectangle(16, 32, Width - 26, 42), _accent, flags);
        TextRenderer.DrawText(g, _sub, Theme.Body, new Rectangle(18, 76, Width - 28, 22), Theme.Muted, flags);
    }
}
