using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// One entry in the rail: a glyph, the page's name and a count badge; the current page is lit.
/// Where the glyph font is missing (off Windows) the name's first letter stands in for the glyph.
/// </summary>
internal sealed class NavItem : Control
{
    private static readonly Font GlyphFont = new("Segoe MDL2 Assets", 12f);
    private static readonly Font TextFont = new("Segoe UI", 9.75f);
    private readonly string _text, _glyph;
    private string _badge = "";
    private bool _selected, _hover;

    /// <param name="seesAll">Whether staff see the entry as well as partners; every entry does today.</param>
    public NavItem(string key, string text, string glyph, bool seesAll)
    {
        Name = key;
        AccessibleName = text;
        _text = text;
        _glyph = GlyphFont.Name == "Segoe MDL2 Assets" ? glyph : text.Substring(0, 1);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(200, 38);
        Margin = new Padding(0, 1, 0, 1);
        Cursor = Cursors.Hand;
        BackColor = Shell.Side;
    }

    /// <summary>The count shown at the right; empty shows none.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Badge { get => _badge; set { _badge = value ?? ""; Invalidate(); } }

    /// <summary>Whether this is the page on screen.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Shell.Side);
        if (_selected || _hover)
        {
            using var shape = Shell.Round(new Rectangle(0, 0, Width - 1, Height - 1), 8);
            using var fill = new SolidBrush(_selected ? Color.FromArgb(30, 56, 98) : Color.FromArgb(19, 40, 74));
            g.FillPath(fill, shape);
        }
        if (_selected)
            using (var accent = new SolidBrush(Theme.Teal)) g.FillRectangle(accent, 0, 9, 3, Height - 18);
        var ink = _selected ? Color.White : Shell.SideText;
        var centre = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
        var glyphFont = _glyph.Length == 1 && char.IsLetter(_glyph[0]) ? Theme.Bold : GlyphFont;
        TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(8, 0, 28, Height), _selected ? Theme.Teal : ink,
            centre | TextFormatFlags.HorizontalCenter);
        int badgeWidth = _badge.Length == 0 ? 0 : TextRenderer.MeasureText(_badge, Theme.Bold).Width + 14;
        TextRenderer.DrawText(g, _text, TextFont, new Rectangle(42, 0, Width - 50 - badgeWidth, Height), ink,
            centre | TextFormatFlags.EndEllipsis);
        if (badgeWidth > 0)
        {
            var pill = new Rectangle(Width - badgeWidth - 8, (Height - 20) / 2, badgeWidth, 20);
            using var shape = Shell.Round(pill, 10);
            using var fill = new SolidBrush(_selected ? Theme.Teal : Color.FromArgb(36, 62, 104));
            g.FillPath(fill, shape);
            TextRenderer.DrawText(g, _badge, Theme.Bold, pill, Color.White, centre | TextFormatFlags.HorizontalCenter);
        }
    }
}
