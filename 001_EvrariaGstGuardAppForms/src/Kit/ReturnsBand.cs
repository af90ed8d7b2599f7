namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The band along the top of the Returns &amp; ITC pages: the page's caption and what is known of
/// the client, and at top right the client, the financial year and Sync returns.
/// </summary>
internal sealed class ReturnsBand : Panel
{
    private readonly ComboBox _client = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _year = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private readonly Label _info = new() { AutoSize = true, ForeColor = Theme.Muted, UseMnemonic = false, Location = new Point(16, 36) };
    private bool _showing;

    public ReturnsBand(string caption)
    {
        Dock = DockStyle.Top;
        Height = 64;
        BackColor = Color.White;
        var title = new Label
        {
            Text = caption, AutoSize = true, UseMnemonic = false, Location = new Point(14, 10),
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Theme.Navy
        };
        var pick = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 12, 0), BackColor = Color.White
        };
        pick.Controls.AddRange(new Control[] { _client, _year, Sync });
        Controls.AddRange(new Control[] { pick, title, _info });
        _client.SelectedIndexChanged += (_, _) => Picked();
        _year.SelectedIndexChanged += (_, _) => Picked();
    }

    /// <summary>Raised when the user picks another client or year.</summary>
    public event EventHandler? Changed;

    /// <summary>Sync returns for the picked client.</summary>
    public Button Sync { get; } = Theme.Primary("Sync returns");

    /// <summary>The picked client's GSTIN, or null for all clients.</summary>
    public string? SelectedGstin => _client.SelectedItem is Item { Code.Length: > 0 } c ? c.Code : null;

    /// <summary>The picked financial year, e.g. "2026-27", or null when none is picked.</summary>
    public string? SelectedFy => _year.SelectedItem as string;

    /// <summary>
    /// Fills the pickers and the line under the caption: the client (or all clients), the kind of
    /// filer and the last sync. Raises no Changed.
    /// </summary>
    public void Show(IReadOnlyList<(string Gstin, string LegalName)> clients, string? gstin, IReadOnlyList<string> years,
        string fy, string client, string? filer, string synced, bool canSync)
    {
        _showing = true;
        try
        {
            var clientChoices = new List<object> { new Item("", $"All clients ({clients.Count})") };
            clientChoices.AddRange(clients.Select(c => new Item(c.Gstin, c.LegalName)));
            Refill(_client, clientChoices);
            _client.SelectedIndex = Math.Max(0, clients.ToList().FindIndex(c => c.Gstin == gstin) + 1);
            Refill(_year, years.Cast<object>().ToList());
            _year.SelectedItem = fy;
            _info.Text = string.Join(" · ", new[] { client, filer, synced }.Where(s => !string.IsNullOrEmpty(s)));
            Sync.Enabled = canSync;
        }
        finally { _showing = false; }
    }

    /// <summary>
    /// Refills a picker only when its list changed: Mono's combo box shows no text for the same
    /// choice made again after a refill.
    /// </summary>
    private static void Refill(ComboBox box, List<object> items)
    {
        if (box.Items.Cast<object>().SequenceEqual(items)) return;
        box.Items.Clear();
        box.Items.AddRange(items.ToArray());
    }

    private void Picked()
    {
        if (!_showing) Changed?.Invoke(this, EventArgs.Empty);
    }
}
