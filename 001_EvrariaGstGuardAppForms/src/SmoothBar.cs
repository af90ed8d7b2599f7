/*
 * Paints a rounded grey track with a teal-to-blue fill whose length is Value, clamped to 0..1,
 * times the width. While Value is below 1, a translucent white band slides across the fill
 * according to Phase. Both setters invalidate the control, so the caller animates the sweep by
 * changing Phase.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Evraria.GstGuard.App.Forms;

/// <summary>Pill-shaped progress meter with a moving highlight sweep while incomplete.</summary>
internal sealed class SmoothBar : Control
{
    private double _value;
    private double _phase;
    public SmoothBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Value { get => _value; set { _value = Math.Clamp(value, 0, 1); Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Phase { get => _phase; set { _phase = value; Invalidate(); } }

    /// <summary>
    /// Builds a stadium shape from two half-circle arcs whose diameter is the smaller side. A zero
    /// or negative size returns an empty path.
    /// </summary>
    private static GraphicsPath Pill(RectangleF r)
    {
        GraphicsPath path = new();
        float d = Math.Min(r.Height, r.Width);
        if (d <= 0)
        {
            return path;
        }

        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF track = new(0, 0, Width - 1, Height - 1);
        using (GraphicsPath p = Pill(track))
        using (SolidBrush trackTone = new(ColorTranslator.FromHtml("#e3e8ef")))
        {
            g.FillPath(trackTone, p);
        }

        float fill = (float)(track.Width * _value);
        // Small non-zero values widen to the track height so the fill is at least a full circle.
        // Width 200, height 10 and Value 0.02 give 4, raised to 10.
        if (fill < track.Height)
        {
            fill = _value > 0 ? track.Height : 0;
        }

        if (fill <= 0)
        {
            return;
        }

        GraphicsPath fillShape = Pill(new RectangleF(0, 0, fill, track.Height));
        try
        {
            using LinearGradientBrush grad = new(new RectangleF(0, 0, Math.Max(1, track.Width), track.Height), Theme.Teal, Theme.Blue, 0f);
            g.FillPath(grad, fillShape);
            if (_value < 1)
            {
                // Phase modulo 2 moves the 80-pixel band from -80 to the fill's end. Phase 1 with
                // fill 120 gives 0.5 * 200 - 80 = 20.
                float x = (float)((_phase % 2) / 2 * (fill + 80) - 80);
                RectangleF sweep = new(x, 0, 80, track.Height);
                using LinearGradientBrush shine = new(new RectangleF(x - 1, 0, 82, track.Height), Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White), 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = [Color.FromArgb(0, Color.White), Color.FromArgb(110, Color.White), Color.FromArgb(0, Color.White)],
                        Positions = [0, 0.5f, 1],
                    },
                };
                using Region clip = g.Clip;
                // Clipping to the fill keeps the band inside it; the previous clip is put back
                // right after.
                g.SetClip(fillShape);
                g.FillRectangle(shine, sweep);
                g.Clip = clip;
            }
        }
        finally
        {
            fillShape?.Dispose();
        }
    }
}
