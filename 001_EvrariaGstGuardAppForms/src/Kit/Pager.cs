namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// Previous and next under a long list, with where the page sits in it. Shown only while the list
/// is longer than a page.
/// </summary>
internal sealed class Pager : Panel
{
    private readonly int _pageSize;
    private readonly HButton _previous = Theme.Secondary("‹  Previous");
    private readonly HButton _next = Theme.Secondary("Next  ›");
    private readonly Label _where = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 9, 12, 0) };
    private int _page, _total;

    public Pager(int pageSize)
    {
        _pageSize = pageSize;
        Dock = DockStyle.Bottom;
        Height = 48;
        BackColor = Color.White;
        Visible = false;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 6, 8, 0), BackColor = Color.White };
        bar.Controls.AddRange(new Control[] { _previous, _where, _next });
        Controls.Add(bar);
        _previous.Click += (_, _) => Turn(-1);
        _next.Click += (_, _) => Turn(+1);
    }

    /// <summary>Raised when the user turns the page.</summary>
    public event EventHandler? PageChanged;

    /// <summary>How many rows to pass over for the current page.</summary>
    public int Skip => _page * _pageSize;

    /// <summary>How many rows a page shows.</summary>
    public int Take => _pageSize;

    /// <summary>
    /// Sets the list's length, back to the first page when asked, and otherwise keeps the page
    /// within the new length. Raises no PageChanged.
    /// </summary>
    public void SetTotal(int total, bool resetPage = true)
    {
        _total = total;
        if (resetPage) _page = 0;
        _page = Math.Max(0, Math.Min(_page, Pages - 1));
        _where.Text = total == 0 ? "" : $"{Skip + 1:N0}–{Math.Min(total, Skip + _pageSize):N0} of {total:N0} · page {_page + 1} of {Pages}";
        _previous.Enabled = _page > 0;
        _next.Enabled = _page < Pages - 1;
        Visible = total > _pageSize;
    }

    private int Pages => Math.Max(1, (_total + _pageSize - 1) / _pageSize);

    private void Turn(int by)
    {
        int page = Math.Max(0, Math.Min(_page + by, Pages - 1));
        if (page == _page) return;
        _page = page;
        SetTotal(_total, resetPage: false);
        PageChanged?.Invoke(this, EventArgs.Empty);
    }
}
