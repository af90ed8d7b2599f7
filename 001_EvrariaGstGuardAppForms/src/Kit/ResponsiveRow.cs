namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// Lays its controls out left to right in even columns, as many to a row as the width allows,
/// wrapping onto further rows. Each row is as tall as its tallest control wants to be.
/// </summary>
internal sealed class ResponsiveRow : Panel
{
    private const int Gap = 14;
    private readonly Func<int, int> _perRow;
    private readonly Func<Control, int, int> _height;

    /// <param name="perRow">How many controls to a row for the row's width.</param>
    /// <param name="height">How tall a control wants to be at the given column width.</param>
    public ResponsiveRow(Func<int, int> perRow, Func<Control, int, int> height)
    {
        _perRow = perRow;
        _height = height;
        BackColor = Theme.Paper;
    }

    /// <summary>The height all the rows take at this width.</summary>
    public int HeightFor(int width) => Place(width, move: false);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Place(ClientSize.Width, move: true);
    }

    private int Place(int width, bool move)
    {
        var items = Controls.Cast<Control>().ToList();
        int per = Math.Max(1, _perRow(width));
        int column = Math.Max(1, (width - Gap * (per - 1)) / per);
        int y = 0;
        for (int start = 0; start < items.Count; start += per)
        {
            var row = items.Skip(start).Take(per).ToList();
            int tall = row.Max(c => _height(c, column));
            if (move)
                for (int i = 0; i < row.Count; i++)
                    row[i].SetBounds(i * (column + Gap), y, column, tall);
            y += tall + Gap;
        }
        return Math.Max(0, y - Gap);
    }
}
