using System.ComponentModel;
using System.Drawing.Drawing2D;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The filing year on one screen: a column per month with GSTR-1 and GSTR-3B filed or not, ITC in
/// GSTR-2B against ITC claimed in 3B as bars, and the tax paid in cash.
/// </summary>
internal sealed class YearGlance : Control
{
    private const int Gutter = 96, Head = 10;
    private YearSummary? _year;

    public YearGlance()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
    }

    /// <summary>The year to show.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public YearSummary? Year { get => _year; set { _year = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        if (_year is null || _year.Months.Count == 0) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var months = _year.Months;
        int column = (Width - Gutter - 10) / months.Count;
        var centre = TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
        var caption = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;

        int barTop = Head + 100, barHeight = 220, cashTop = barTop + barHeight + 30;
        TextRenderer.DrawText(g, "GSTR-1", Theme.Bold, new Rectangle(8, Head + 34, Gutter, 26), Theme.Muted, caption);
        TextRenderer.DrawText(g, "GSTR-3B", Theme.Bold, new Rectangle(8, Head + 66, Gutter, 26), Theme.Muted, caption);
        TextRenderer.DrawText(g, "ITC", Theme.Bold, new Rectangle(8, barTop, Gutter, 20), Theme.Muted, caption);
        TextRenderer.DrawText(g, "■ 2B", Theme.Body, new Rectangle(8, barTop + 22, Gutter, 20), Theme.Blue, caption);
        TextRenderer.DrawText(g, "■ 3B claimed", Theme.Body, new Rectangle(8, barTop + 42, Gutter, 20), Theme.Teal, caption);
        TextRenderer.DrawText(g, "Cash paid", Theme.Bold, new Rectangle(8, cashTop, Gutter, 24), Theme.Muted, caption);

        decimal most = Math.Max(1, months.Max(m => Math.Max(m.Itc2B, m.Itc3B)));
        using var line = new Pen(Shell.Line);
        g.DrawLine(line, Gutter, barTop + barHeight, Width - 10, barTop + barHeight);
        for (int i = 0; i < months.Count; i++)
        {
            var m = months[i];
            int x = Gutter + i * column;
            TextRenderer.DrawText(g, m.Month.ToString("MMM yy", System.Globalization.CultureInfo.InvariantCulture), Theme.Bold,
                new Rectangle(x, Head, column, 24), m.Synced ? Theme.Navy : Theme.Muted, centre);
            Status(new Rectangle(x + 3, Head + 34, column - 6, 26), m.Gstr1Listed, m.Gstr1Filed, m.Gstr1Due);
            Status(new Rectangle(x + 3, Head + 66, column - 6, 26), m.Gstr3bListed, m.Gstr3bFiled, m.Gstr3bDue);

            int half = Math.Max(2, (column - 16) / 2);
            Bar(x + 6, half, m.Itc2B, Theme.Blue);
            Bar(x + 8 + half, half, m.Itc3B, Theme.Teal);
            TextRenderer.DrawText(g, m.Has3B ? Money.Short(m.PaidInCash) : "—", Theme.Body,
                new Rectangle(x, cashTop, column, 24), m.PaidInCash > 0 ? Theme.Navy : Theme.Muted, centre);

            void Status(Rectangle chip, bool listed, bool filed, DateOnly? due)
            {
                var (text, back, fore) = m.QrmpGap ? ("quarterly", Theme.Paper, Theme.Muted)
                    : filed ? ("filed", ColorTranslator.FromHtml("#eef8f2"), Ui.Good)
                    : !listed ? ("—", Color.White, Theme.Muted)
                    : due < today ? ("not filed", ColorTranslator.FromHtml("#fdf0ef"), Theme.Danger)
                    : ("due", ColorTranslator.FromHtml("#fff7e8"), ColorTranslator.FromHtml("#9a6a12"));
                using var shape = Shell.Round(chip, 8);
                using var fill = new SolidBrush(back);
                g.FillPath(fill, shape);
                TextRenderer.DrawText(g, text, Theme.Body, chip, fore, centre);
            }

            void Bar(int left, int width, decimal amount, Color colour)
            {
                int tall = (int)(barHeight * (amount / most));
                if (tall <= 0) return;
                using var fill = new SolidBrush(colour);
                g.FillRectangle(fill, left, barTop + barHeight - tall, width, tall);
            }
        }
    }
}
