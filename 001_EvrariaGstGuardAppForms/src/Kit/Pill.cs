using System.Drawing.Drawing2D;

namespace Evraria.GstGuard.App.Forms;

/// <summary>A short remark in a rounded, tinted box; the tone says whether it is news, good, a warning or a problem.</summary>
internal sealed class Pill : Label
{
    private readonly Color _back;

    /// <param name="tone">"info", "good", "warn" or "problem".</param>
    public Pill(string text, string tone)
    {
        var (back, fore) = Shell.TagColors(tone switch { "good" => "g", "warn" => "a", "problem" => "r", _ => "b" });
        _back = back ?? Theme.Paper;
        Text = text;
        ForeColor = fore;
        Font = Theme.Bold;
        AutoSize = true;
        UseMnemonic = false;
        Padding = new Padding(12, 7, 12, 7);
        Margin = new Padding(0, 0, 8, 8);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Paper);
        using (var shape = Shell.Round(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
        using (var fill = new SolidBrush(_back))
        using (var border = new Pen(Color.FromArgb(70, ForeColor)))
        {
            g.FillPath(fill, shape);
            g.DrawPath(border, shape);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
