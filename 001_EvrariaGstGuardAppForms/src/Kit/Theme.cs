using System.Drawing.Drawing2D;
using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The program's colours, fonts, images and the stock pieces every page and dialog is built from:
/// buttons, captions, read-only grids with a row menu, and the dialog frame.
/// </summary>
internal static class Theme
{
    public static readonly Color Navy = ColorTranslator.FromHtml("#05152f");
    public static readonly Color Blue = ColorTranslator.FromHtml("#1f5998");
    public static readonly Color Teal = ColorTranslator.FromHtml("#39ada4");
    public static readonly Color Muted = ColorTranslator.FromHtml("#5b6474");
    public static readonly Color Gold = ColorTranslator.FromHtml("#d47608");
    public static readonly Color Danger = ColorTranslator.FromHtml("#c42820");
    public static readonly Color Paper = ColorTranslator.FromHtml("#eef3f8");

    public static readonly Font Body = new("Segoe UI", 9.5f);
    public static readonly Font Bold = new("Segoe UI", 9.5f, FontStyle.Bold);

    /// <summary>The window icon: the stock application icon.</summary>
    public static readonly Icon AppIcon = SystemIcons.Application;

    /// <summary>The product mark: a teal-to-blue square with a white tick.</summary>
    public static readonly Image? Mark = DrawMark();

    /// <summary>The maker's name as a plain white word, for the dark rail.</summary>
    public static readonly Image EvrariaLogo = DrawLogo();

    public static HButton Primary(string text) => new(true) { Text = text };

    public static HButton Secondary(string text) => new(false) { Text = text };

    /// <summary>A fixed, centred dialog in the program's font and colours; F1 opens its help topic.</summary>
    public static void StyleDialog(Form form, string title)
    {
        form.Text = title;
        form.Font = Body;
        form.Icon = AppIcon;
        form.BackColor = Paper;
        form.ForeColor = Navy;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.HelpRequested += (_, e) => { HelpForm.Open(form, HelpForm.TopicForDialog(form)); e.Handled = true; };
    }

    /// <summary>A field's caption, in the muted colour, for the left column of a form grid.</summary>
    public static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = Muted, UseMnemonic = false, Margin = new Padding(3, 9, 10, 3)
    };

    /// <summary>A read-only list: whole rows selected, columns filling the width, no new-row line.</summary>
    public static DataGridView Grid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None, Font = Body, GridColor = Shell.Line,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 34,
            ScrollBars = ScrollBars.Vertical
        };
        grid.RowTemplate.Height = 30;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Paper;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Navy;
        grid.ColumnHeadersDefaultCellStyle.Font = Bold;
        grid.DefaultCellStyle.Font = Body;
        grid.DefaultCellStyle.ForeColor = Navy;
        grid.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#dbe7fb");
        grid.DefaultCellStyle.SelectionForeColor = Navy;
        return grid;
    }

    /// <summary>
    /// Adds a ⋮ column at the right; clicking it, or right-clicking a row, shows the menu built for
    /// that row. The menu is disposed once it has closed.
    /// </summary>
    public static void AddKebab(DataGridView grid, Func<int, ContextMenuStrip> menuFor)
    {
        var kebab = new DataGridViewTextBoxColumn
        {
            Name = "kebab", HeaderText = "", Width = 34, AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable
        };
        kebab.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        kebab.DefaultCellStyle.Font = Bold;
        grid.Columns.Add(kebab);
        grid.RowsAdded += (_, e) =>
        {
            for (int i = e.RowIndex; i < e.RowIndex + e.RowCount; i++) grid.Rows[i].Cells[kebab.Index].Value = "⋮";
        };

        void Show(int row, Point at)
        {
            var menu = menuFor(row);
            menu.Closed += (_, _) => grid.BeginInvoke(new Action(menu.Dispose));
            menu.Show(grid, at);
        }
        grid.CellMouseClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var cell = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            if (e.Button == MouseButtons.Right)
            {
                grid.ClearSelection();
                grid.Rows[e.RowIndex].Selected = true;
                Show(e.RowIndex, new Point(cell.Left + e.X, cell.Top + e.Y));
            }
            else if (e.ColumnIndex == kebab.Index)
                Show(e.RowIndex, new Point(cell.Left, cell.Bottom));
        };
    }

    /// <summary>Whole rupees, Indian grouping, e.g. "₹1,24,800".</summary>
    public static string Rupees(decimal amount) => Money.Inr(amount);

    private static Image DrawMark()
    {
        var bmp = new Bitmap(64, 64);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new LinearGradientBrush(new Rectangle(0, 0, 64, 64), Teal, Blue, 45f);
        g.FillRectangle(fill, 0, 0, 64, 64);
        using var pen = new Pen(Color.White, 7) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, new[] { new Point(17, 33), new Point(28, 44), new Point(47, 21) });
        return bmp;
    }

    private static Image DrawLogo()
    {
        var bmp = new Bitmap(264, 108);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var font = new Font("Segoe UI", 30f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("EVRARIA", font, Brushes.White, new RectangleF(0, 0, 264, 108), format);
        return bmp;
    }
}
