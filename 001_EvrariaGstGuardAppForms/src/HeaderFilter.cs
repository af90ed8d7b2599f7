/*
 * Keeps a set of allowed display strings for each registered column, where null means the column
 * is unfiltered. Apply hides every row whose cell text is missing from any column's set. The
 * constructor hooks header painting and header clicks. A click opens a checked menu of that
 * column's values, and each toggle updates the set, calls Apply and raises Changed. Set only
 * stores values, so the caller calls Apply afterwards.
 */
namespace Evraria.GstGuard.App.Forms;

/// <summary>Excel-style header filter that hides rows by toggling their Visible flag.</summary>
internal sealed class HeaderFilter
{
    private readonly DataGridView _grid;
    /// <summary>
    /// A key is present only for filterable columns; a null value means every value passes.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>?> _filters = [];

    public HeaderFilter(DataGridView grid, params string[] columns)
    {
        _grid = grid;
        foreach (string column in columns)
        {
            _filters[column] = null;
        }

        grid.CellPainting += (_, e) =>
        {
            // Paint a dropdown arrow (highlighted while a filter is active) on filterable headers.
            if (e.RowIndex != -1 || e.ColumnIndex < 0 || !_filters.TryGetValue(grid.Columns[e.ColumnIndex].Name, out HashSet<string>? active))
            {
                return;
            }

            // The default header is painted first and the arrow drawn over it; Handled stops the
            // grid from painting it again.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            Rectangle b = new(e.CellBounds.Right - 24, e.CellBounds.Top + (e.CellBounds.Height - 20) / 2, 18, 20);
            if (active is not null)
            {
                using SolidBrush tone = new(ColorTranslator.FromHtml("#dbe7fb"));
                e.Graphics.FillRectangle(tone, b);
            }

            TextRenderer.DrawText(e.Graphics, "▾", Theme.Bold, b, active is null ? Theme.Muted : Theme.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        };

        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            string name = grid.Columns[e.ColumnIndex].Name;
            if (!_filters.ContainsKey(name))
            {
                return;
            }

            // The whole header, not just the small arrow, is clickable.
            Rectangle b = grid.GetCellDisplayRectangle(e.ColumnIndex, -1, false);
            ShowMenu(name, grid.PointToScreen(new Point(b.Left, b.Bottom)));
        };
    }

    public void Set(string column, params string[] values) => _filters[column] = [.. values];
    public bool Active => _filters.Values.Any(v => v is not null);
    public event EventHandler? Changed;

    /// <summary>
    /// Collects the cell text of every row, hidden ones included, with null as "", deduplicated and
    /// sorted.
    /// </summary>
    private IEnumerable<string> Values(string col) => [.. _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[col].Value?.ToString() ?? "").Distinct().OrderBy(v => v)];

    private void ShowMenu(string col, Point screen)
    {
        ContextMenuStrip menu = new() { Font = Theme.Body, ShowCheckMargin = true, ShowImageMargin = false };
        HashSet<string>? current = _filters[col];
        // Values already chosen but no longer in the grid stay in the menu so they can be
        // unchecked.
        List<string> values = [.. Values(col).Union(current ?? []).OrderBy(v => v)];
        ToolStripMenuItem all = new("Select all") { Checked = current is null, CheckOnClick = false };
        all.Click += (_, _) => { _filters[col] = null; Apply(); Changed?.Invoke(this, EventArgs.Empty); };
        menu.Items.Add(all);
        menu.Items.Add(new ToolStripSeparator());
        foreach (string v in values)
        {
            ToolStripMenuItem item = new(v.Length == 0 ? "(blank)" : v) { Checked = current is null || current.Contains(v) };
            item.Click += (_, _) =>
            {
                // An unfiltered column starts from the full list, so its first click removes one
                // value.
                HashSet<string> chosen = _filters[col] ?? [.. values];
                if (!chosen.Remove(v))
                {
                    chosen.Add(v);
                }

                // A full selection collapses back to null. Three values, unfiltered: clicking "B"
                // gives {A, C}, and clicking "B" again restores 3 of 3, so the filter becomes
                // null.
                _filters[col] = chosen.Count == values.Count ? null : chosen;
                Apply();
                Changed?.Invoke(this, EventArgs.Empty);
            };
            menu.Items.Add(item);
        }

        // Dispose only after the close has finished, deferred through the grid's message queue.
        menu.Closed += (_, _) => _grid.BeginInvoke(() => menu.Dispose());
        menu.Show(screen);
    }

    public void Apply()
    {
        // Clearing the current cell first means no row being hidden holds it.
        _grid.CurrentCell = null;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // A row stays visible only if every column's filter is null or contains the row's cell
            // text.
            row.Visible = _filters.All(f => f.Value is null || f.Value.Contains(row.Cells[f.Key].Value?.ToString() ?? ""));
        }

        _grid.Invalidate();
    }
}
