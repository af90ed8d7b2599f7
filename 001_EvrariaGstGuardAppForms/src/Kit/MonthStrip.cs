using System.Drawing.Drawing2D;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The year's months side by side, each with its count. A click picks a month; a click on the
/// picked month goes back to the whole year.
/// </summary>
internal sealed class MonthStrip : Control
{
    private IReadOnlyList<(string Period, int Count)> _months = Array.Empty<(string, int)>();

    public MonthStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 54;
    }

    /// <summary>Raised when the user picks a month or goes back to the whole year.</summary>
    public event Action? Picked;

    /// <summary>The picked period ("MMyyyy"), or null for the whole year.</summary>
    public string? Selected { get; private set; }

    /// <summary>Shows these months; a picked month no longer among them is dropped. Raises no Picked.</summary>
    public void SetMonths(IReadOnlyList<(string Period, int Count)> months)
    {
        _months = months;
        if (Selected is not null && months.All(m => m.Period != Selected)) Selected = null;
        Invalidate();
    }

    private int Slot => _months.Count == 0 ? 1 : Math.Max(1, Width / _months.Count);

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int at = e.X / Slot;
        if (at >= 0 && at < _months.Count)
        {
            var period = _months[at].Period;
            Selected = Selected == period ? null : period;
            Invalidate();
            Picked?.Invoke();
        }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Paper);
        for (int i = 0; i < _months.Count; i++)
        {
            var (period, count) = _months[i];
            bool picked = period == Selected;
            var chip = new Rectangle(i * Slot + 2, 2, Slot - 6, Height - 6);
            using (var shape = Shell.Round(chip, 8))
            using (var fill = new SolidBrush(picked ? Theme.Blue : Color.White))
            using (var border = new Pen(picked ? Theme.Blue : Shell.Line))
            {
                g.FillPath(fill, shape);
                g.DrawPath(border, shape);
            }
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine;
            TextRenderer.DrawText(g, Periods.Label(period), Theme.Bold, new Rectangle(chip.X, chip.Y + 5, chip.Width, 20),
                picked ? Color.White : Theme.Navy, flags);
            TextRenderer.DrawText(g, count == 0 ? "—" : count.ToString("N0"), Theme.Body, new Rectangle(chip.X, chip.Y + 24, chip.Width, 20),
                picked ? Color.White : count == 0 ? Theme.Muted : Theme.Blue, flags);
        }
    }
}
