/*
 * A Button drawn fully by its own code in rounded form, either as a teal-to-blue gradient with a
 * shadow or as a white outlined box. Each text change resizes it from the measured text. The mouse
 * overrides keep hover and pressed flags and repaint, and OnPaint picks fill, border and text
 * colour from those flags and Enabled, then draws a dotted focus ring. Sizes are scaled by its own
 * LogicalToDeviceUnits, which uses the screen DPI read once.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using static Evraria.GstGuard.App.Forms.Theme;

namespace Evraria.GstGuard.App.Forms;

/// <summary>A rounded button with hover and press states. The primary one carries the teal-to-blue energy.</summary>
internal sealed class HButton : Button
{
    /// <summary>
    /// _down is set only by the left button and cleared on mouse up or leave.
    /// </summary>
    private bool _hover, _down;

    public HButton(bool primary)
    {
        Primary = primary;
        // With user paint, all painting in WM_PAINT and double buffering, OnPaint draws the whole
        // button without flicker; ResizeRedraw repaints on every resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = LabelFont;
        UseVisualStyleBackColor = false;
        Margin = new Padding(0, 0, 8, 0);
        // Size is set explicitly in OnTextChanged rather than by the base AutoSize.
        AutoSize = false;
    }

    /// <summary>
    /// Kept out of designer-generated code; it is set through the constructor.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Primary { get; set; }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // E.g. at 96 DPI a text 40 px wide gives 70×36 for a primary button and 70×34 otherwise.
        Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        int textWidth = TextRenderer.MeasureText(Text, LabelFont, Size.Empty, TextFormatFlags.NoPadding).Width;
        return new Size(LogicalToDeviceUnits(30) + textWidth, LogicalToDeviceUnits(Primary ? 36 : 34));
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears both flags, so a drag off the button doesn't leave it drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>
    /// Positive f blends toward white, negative toward black: R=200 with .12 gives
    /// 200+(int)(55×.12)=206, with -.12 gives (int)(200×.88)=176.
    /// </summary>
    private static Color Shade(Color c, float f)
        => f >= 0 ? Color.FromArgb(c.A, c.R + (int)((255 - c.R) * f), c.G + (int)((255 - c.G) * f), c.B + (int)((255 - c.B) * f))
                  : Color.FromArgb(c.A, (int)(c.R * (1 + f)), (int)(c.G * (1 + f)), (int)(c.B * (1 + f)));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Painting the parent's colour first makes the corners outside the rounded path blend in.
        g.Clear(Parent?.BackColor ?? Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int radius = LogicalToDeviceUnits(8);
        // One pixel less so a stroke along the edge stays inside the control.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);

        Color text;
        if (Primary && Enabled)
        {
            // Soft dark shadow underneath.
            using (var path = Shell.Round(new Rectangle(rect.X, rect.Y + 2, rect.Width, rect.Height - 1), radius))
            using (var shadow = new SolidBrush(Color.FromArgb(_down ? 0 : 38, 5, 21, 47)))
                g.FillPath(shadow, path);

            // The body is 2 px shorter than the shadow path, which starts 2 px lower, so the
            // shadow shows at the bottom; pressing sets the shadow alpha to 0 so the button looks
            // pushed in.
            var body = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height - 2);
            using (var path = Shell.Round(body, radius))
            using (var fill = new LinearGradientBrush(body, Shade(Teal, _down ? -.12f : _hover ? .12f : 0),
                                                            Shade(Blue, _down ? -.12f : _hover ? .12f : 0), LinearGradientMode.Horizontal))
                g.FillPath(fill, path);
            text = Color.White;
            // Text and focus ring then centre on the body, not the shadow.
            rect = body;
        }
        else
        {
            // Disabled wins over pressed, pressed over hover, hover over plain white.
            var fill = !Enabled ? ColorTranslator.FromHtml("#eef1f5")
                     : _down ? ColorTranslator.FromHtml("#e2e9f4")
                     : _hover ? ColorTranslator.FromHtml("#eaf1ff") : Color.White;
            using (var path = Shell.Round(rect, radius))
            using (var brush = new SolidBrush(fill))
            {
                g.FillPath(brush, path);
                // The border turns blue only when hovered and enabled.
                using (var border = new Pen(_hover && Enabled ? Blue : ColorTranslator.FromHtml("#c3cddc")))
                    g.DrawPath(border, path);
            }
            text = Enabled ? Navy : ColorTranslator.FromHtml("#a9b6c9");
        }

        // NoPrefix draws '&' literally instead of as a mnemonic underline.
        TextRenderer.DrawText(g, Text, LabelFont, rect, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The ring sits 3 px inside the body with a radius 2 smaller, and is drawn only when
        // ShowFocusCues is true.
        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Color.FromArgb(120, Blue)) { DashStyle = DashStyle.Dot };
            using var cue = Shell.Round(Rectangle.Inflate(rect, -3, -3), radius - 2);
            g.DrawPath(pen, cue);
        }
    }

    /// <summary>
    /// The same font is used to measure in GetPreferredSize and to draw, so the size fits the text.
    /// </summary>
    private static readonly Font LabelFont = new("Segoe UI Semibold", 9.5f);

    /// <summary>
    /// Logical pixels to the screen's pixels, in place of Control.LogicalToDeviceUnits, which Mono's
    /// Windows Forms lacks. The program is not per-monitor aware, so the screen's DPI is the one in use.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi / 96f);

    /// <summary>
    /// Read once per process; e.g. at 144 DPI a logical 8 becomes 12.
    /// </summary>
    private static readonly float ScreenDpi = Graphics.FromHwnd(IntPtr.Zero).DpiX;
}
