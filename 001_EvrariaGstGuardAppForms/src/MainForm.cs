/*
 * The main application window for a practice: the constructor takes a Practice, builds each page
 * through its Build methods and registers them with AddPage under short string keys. It then adds
 * the framed content area and the sidebar. Each page owns its controls as fields, along with the
 * data it last showed (notices, clients, audit rows, risks, mailbox entries), so filter and search
 * controls can redraw a page from those fields. Refreshes come from the practice's Clients.Changed
 * event, the job runner's RunnerChanged event, and a ten-second timer, each routed to a handler on
 * this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Portal;

namespace Evraria.GstGuard.App.Forms;

/// <summary>The main window.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The practice given to the constructor; every page reaches clients and jobs through it, and
    /// the add dialogs receive it.
    /// </summary>
    private readonly Practice _p;
    private readonly DataGridView _portalGrid = Theme.Grid();
    private readonly DataGridView _noticeGrid = Theme.Grid();
    private readonly ComboBox _noticeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _noticeSearch = new() { Width = 220, PlaceholderText = "Search client, form, reference…" };
    /// <summary>
    /// Shows the notice count next to the search box; UseMnemonic is left at its default here,
    /// unlike the home labels.
    /// </summary>
    private readonly Label _noticeCount = new()
    { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 8, 0, 0) };
    /// <summary>
    /// Starts as an empty array rather than null, so code that reads it can run before the first
    /// load.
    /// </summary>
    private IReadOnlyList<Notice> _notices = Array.Empty<Notice>();
    /// <summary>
    /// Nullable; its current value goes to NoticeDialog.AddNew when a notice is added from this
    /// page.
    /// </summary>
    private string? _clientFilter;
    private readonly DataGridView _clientGrid = Theme.Grid();
    private readonly TextBox _clientSearch = new() { Width = 220, PlaceholderText = "Search name or GSTIN…" };
    private readonly CheckBox _showArchived = new()
    { Text = "Show archived", AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly Label _clientCount = new()
    { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 8, 0, 0) };
    private IReadOnlyList<ClientProfile> _clients = Array.Empty<ClientProfile>();
    /// <summary>
    /// Not readonly, so the whole dictionary can be swapped for a fresh one rather than edited in
    /// place.
    /// </summary>
    private Dictionary<string, PortalCheck> _lastChecks = new();
    private readonly DataGridView _auditGrid = Theme.Grid();
    /// <summary>
    /// The custom format shows only month and year, and ShowUpDown replaces the calendar drop-down
    /// with spin buttons, so the audit view is picked one month at a time.
    /// </summary>
    private readonly DateTimePicker _auditMonth = new()
    { Format = DateTimePickerFormat.Custom, CustomFormat = "MMMM yyyy", ShowUpDown = true, Width = 160 };
    /// <summary>
    /// 10_000 ms is ten seconds between ticks; a WinForms timer is created disabled, so nothing
    /// ticks until it is started.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 10_000 };
    /// <summary>
    /// Built with 50, like the mailbox and register pagers; its PageChanged event redraws the audit
    /// grid.
    /// </summary>
    private readonly Pager _auditPager = new(50);
    private readonly TextBox _auditSearch = new() { Width = 260, PlaceholderText = "Search who, action, item, details…" };
    private IReadOnlyList<AuditEntry> _auditRows = Array.Empty<AuditEntry>();

    // ── home ──────────────────────────────────────────────────────────────────
    private readonly Label _greeting = new()
    { AutoSize = true, Font = new Font("Segoe UI Semibold", 18), ForeColor = Theme.Navy, UseMnemonic = false };
    private readonly Label _greetingSub = new() { AutoSize = true, ForeColor = Theme.Muted, UseMnemonic = false };
    /// <summary>
    /// Starts hidden with a fixed 40-pixel height; _bannerOn below holds its on/off state
    /// separately from Visible.
    /// </summary>
    private readonly Label _banner = new()
    { AutoSize = false, Height = 40, Visible = false, Cursor = Cursors.Hand, UseMnemonic = false,
      TextAlign = ContentAlignment.MiddleLeft,
      BackColor = ColorTranslator.FromHtml("#fdf3e1"), ForeColor = ColorTranslator.FromHtml("#7a5410"),
      Padding = new Padding(14, 0, 0, 0) };
    /// <summary>
    /// Empty until the dashboard is built, so it is never null.
    /// </summary>
    private KpiCard[] _kpis = Array.Empty<KpiCard>();
    private bool _bannerOn;
    /// <summary>
    /// Each lane gets a title, a one-line description and a short marker string.
    /// </summary>
    private readonly Lane _laneRisks = new("① Risks — could become notices",
        "Found by comparing each client's returns synced from the GST portal", "a");
    private readonly Lane _laneFollow = new("② Notices — follow-up missing", "Notices where the next step has not happened yet", "r");
    private readonly Lane _laneSugg = new("③ Suggestions — awaiting review",
        "Prepared for you; nothing goes to the department without you", "b");
    /// <summary>
    /// The open risks last loaded for the home page, kept apart from _allRisks, which feeds the
    /// risks page.
    /// </summary>
    private IReadOnlyList<Core.Returns.Risk> _openRisks = Array.Empty<Core.Returns.Risk>();

    // ── mailbox (client responses) ─────────────────────────────────────────────
    private readonly DataGridView _mailGrid = Theme.Grid();
    private readonly ComboBox _mailFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    private readonly Pager _mailPager = new(50);
    private readonly Label _mailState = new()
    { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(14, 9, 0, 0), UseMnemonic = false };
    private IReadOnlyList<Core.Requests.MailboxEntry> _mailRows = Array.Empty<Core.Requests.MailboxEntry>();

    // ── settings ──────────────────
    private readonly Dictionary<string, Label> _officeLabels = new();
    /// <summary>
    /// Settings meter for slots; the label after it starts hidden and is drawn in the danger
    /// colour.
    /// </summary>
    private readonly Ui.Meter _slotsMeter = new();
    private readonly Label _unlicensed = new()
    { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new Size(560, 0), Visible = false };
    /// <summary>
    /// _checkingUpdates and _updateOffered hold the state of an update check between calls.
    /// </summary>
    private bool _checkingUpdates;
    private string? _updateOffered;

    // ── Register ──────────────────────────────────────────────────
    private readonly MonthStrip _regMonths = new();
    /// <summary>
    /// Assigned when the register page is built; null! only suppresses the nullable warning until
    /// then.
    /// </summary>
    private Panel _regStrip = null!;
    private readonly Label _regSummary = new()
    { Dock = DockStyle.Top, Height = 46, ForeColor = Theme.Navy, Padding = new Padding(12, 6, 12, 0),
      BackColor = Theme.Paper, UseMnemonic = false };
    private readonly TextBox _regSearch = new() { Width = 280, PlaceholderText = "Search supplier, GSTIN, invoice number…" };
    private readonly DataGridView _regGrid = Theme.Grid();
    private readonly Pager _regPager = new(50);
    /// <summary>
    /// The register upload currently shown, or null when none is loaded.
    /// </summary>
    private Core.Returns.RegisterUpload? _register;

    // ── 2B reconciliation ────────────────────────────────────────────
    private readonly DataGridView _itcGrid = Theme.Grid();
    private readonly DataGridView _syncGrid = Theme.Grid();
    private readonly FilterPicker _reconBucket = new();
    private readonly Label _reconSummary = new()
    { AutoSize = true, ForeColor = Theme.Navy, MaximumSize = new Size(1100, 0), Margin = new Padding(4, 8, 4, 8), UseMnemonic = false };
    private readonly DataGridView _reconGrid = Theme.Grid();
    /// <summary>
    /// The last reconciliation result; the bar and summary row are nullable because they exist only
    /// after the page is built.
    /// </summary>
    private Core.Returns.ReconResult? _recon;
    private Control? _reconBar;
    private Panel? _reconSummaryRow;

    // ── Requests ───────────────────────────────────────
    private readonly DataGridView _requestGrid = Theme.Grid();
    private readonly ComboBox _requestFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// The unfiltered request list; the filter combo picks rows from it.
    /// </summary>
    private List<Core.Requests.ClientRequest> _allRequests = new();

    // ── Returns ──────
    private string? _rGstin;
    /// <summary>
    /// Evaluated once, when the form is constructed, from today's date; it does not move forward
    /// while the window stays open.
    /// </summary>
    private string _rFy = Core.Returns.Periods.CurrentFy(DateOnly.FromDateTime(DateTime.Today));
    /// <summary>
    /// Holds the returns bands on screen.
    /// </summary>
    private readonly List<ReturnsBand> _bands = new();

    // ── Risks & suggestions ───────────────────────────────────────────
    private readonly DataGridView _riskGrid = Theme.Grid();
    private HeaderFilter _riskFilter;
    private readonly Label _riskTitle = new()
    { AutoSize = true, Font = new Font("Segoe UI Semibold", 12), ForeColor = Theme.Navy, MaximumSize = new Size(420, 0), UseMnemonic = false };
    private readonly Label _riskBody = new()
    { AutoSize = true, ForeColor = Theme.Navy, MaximumSize = new Size(420, 0), UseMnemonic = false };
    private readonly FlowLayoutPanel _riskActions = new() { AutoSize = true, WrapContents = false };
    /// <summary>
    /// The unfiltered risk list behind the risk grid.
    /// </summary>
    private List<Core.Returns.Risk> _allRisks = new();

    // ── Returns tab ───────────────────────────────────────────────────
    private readonly DataGridView _returnsGrid = Theme.Grid();

    // ── client cockpit ────────────────────
    private readonly Panel _overview = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>
    /// Created hidden; the client overview panel and this tab control fill the same area.
    /// </summary>
    private readonly TabControl _cockpit = new()
    { Dock = DockStyle.Fill, Font = Theme.Bold, Padding = new Point(16, 6), Visible = false };
    /// <summary>
    /// The first delegate maps an available width to 5 when it is at least 900 and to 3 otherwise
    /// (1000 gives 5, 899 gives 3); the second returns 118 whatever it is given.
    /// </summary>
    private readonly ResponsiveRow _summaryRow = new(w => w >= 900 ? 5 : 3, (_, _) => 118);
    /// <summary>
    /// Five cards, which matches the 5 the row returns for wide windows; the first two share the
    /// navy colour.
    /// </summary>
    private readonly KpiCard[] _summaryCards =
    {
        new("Outward taxable", Theme.Navy, null, null),
        new("Tax liability", Theme.Navy, null, null),
        new("Net ITC in GSTR-2B", Theme.Blue, null, null),
        new("Paid from ITC", ColorTranslator.FromHtml("#0e7c70"), null, null),
        new("Paid in cash", ColorTranslator.FromHtml("#c07a12"), null, null)
    };
    /// <summary>
    /// Wraps its pills over several lines, up to 1400 pixels wide.
    /// </summary>
    private readonly FlowLayoutPanel _pills = new()
    { AutoSize = true, WrapContents = true, BackColor = Theme.Paper, MaximumSize = new Size(1400, 0) };
    private readonly YearGlance _glance = new();
    private readonly DataGridView _reviewGrid = Theme.Grid();
    private HeaderFilter _reviewFilter;
    /// <summary>
    /// The items behind the review grid, kept so the header filter can work on them.
    /// </summary>
    private List<Evraria.GstGuard.Core.DashItem> _reviewItems = new();

    // ── settings: notifications & provider accounts 
    private readonly TextBox _firmName = new() { Width = 360 };
    private readonly CheckBox _digest = new()
    { Text = "Email each person a digest of what needs them at 08:30 (from the practice's email)", AutoSize = true };
    private readonly TextBox _smtpHost = new() { Width = 300, PlaceholderText = "smtp.office365.com" };
    /// <summary>
    /// The range 1 to 65535 covers every TCP port; 587 is the default, and the checkbox below
    /// switches to SSL from the start.
    /// </summary>
    private readonly NumericUpDown _smtpPort = new() { Width = 90, Minimum = 1, Maximum = 65535, Value = 587 };
    private readonly CheckBox _smtpSsl = new()
    { Text = "SSL from the start (port 465); otherwise STARTTLS", AutoSize = true };
    private readonly TextBox _smtpUser = new() { Width = 300 };
    /// <summary>
    /// UseSystemPasswordChar masks the typed password; the WhatsApp token and IMAP password fields
    /// below are masked the same way.
    /// </summary>
    private readonly TextBox _smtpPass = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly TextBox _smtpFrom = new() { Width = 300, PlaceholderText = "Rane & Co <notices@rane.example>" };
    private readonly TextBox _waId = new() { Width = 300 };
    private readonly TextBox _waToken = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly TextBox _waTemplate = new() { Width = 300, PlaceholderText = "client_reminder" };
    /// <summary>
    /// Prefilled with "en" as the template language.
    /// </summary>
    private readonly TextBox _waLang = new() { Width = 90, Text = "en" };
    private readonly TextBox _imapHost = new() { Width = 300, PlaceholderText = "outlook.office365.com" };
    /// <summary>
    /// Defaults to 993 with SSL checked, matching the checkbox text.
    /// </summary>
    private readonly NumericUpDown _imapPort = new() { Width = 90, Minimum = 1, Maximum = 65535, Value = 993 };
    private readonly CheckBox _imapSsl = new() { Text = "SSL (port 993)", AutoSize = true, Checked = true };
    private readonly TextBox _imapUser = new() { Width = 300, PlaceholderText = "notices@rane.example" };
    private readonly TextBox _imapPass = new() { Width = 300, UseSystemPasswordChar = true };
    /// <summary>
    /// Prefilled with "INBOX" as the folder to read.
    /// </summary>
    private readonly TextBox _imapFolder = new() { Width = 160, Text = "INBOX" };
    private readonly TextBox _imapDomains = new() { Width = 300, PlaceholderText = "e.g. gst.gov.in" };
    private readonly DataGridView _schedule = Theme.Grid();
    private readonly DataGridView _usersGrid = Theme.Grid();
    /// <summary>
    /// Initializer order matters: Minimum and Maximum are set before Value, and NumericUpDown
    /// throws if 8 does not lie between MinAuditYears and 30.
    /// </summary>
    private readonly NumericUpDown _keepAudit = new() { Width = 80, Minimum = Core.Office.RetentionSettings.MinAuditYears, Maximum = 30, Value = 8 };
    private readonly NumericUpDown _keepHistory = new() { Width = 80, Minimum = 1, Maximum = 120, Value = 24 };
    private readonly NumericUpDown _keepMail = new() { Width = 80, Minimum = 1, Maximum = 120, Value = 12 };
    /// <summary>
    /// Zero is allowed here, unlike the other retention counts, whose minimum is 1.
    /// </summary>
    private readonly NumericUpDown _archiveYears = new() { Width = 80, Minimum = 0, Maximum = 30 };
    private readonly Label _lastHousekeeping = new()
    { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(700, 0), Margin = new Padding(3, 10, 3, 3) };
    /// <summary>
    /// Collects the settings controls a non-partner must not change; the note below starts hidden.
    /// </summary>
    private readonly List<Control> _partnerOnly = new();
    private readonly Label _partnerNote = new()
    {
        AutoSize = true, ForeColor = Theme.Gold, Visible = false,
        Margin = new Padding(0, 0, 0, 8), Text = "Only a partner can change these settings."
    };

    // ── right-side content area + the sidebar nav ──
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Paper };
    private readonly Label _avatar = new()
    { Size = new Size(36, 36), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
      Font = new Font("Segoe UI Semibold", 10), BackColor = Shell.Side };
    /// <summary>
    /// Pages keyed by the names given to AddPage, such as "dash" or "audit"; _nav holds the sidebar
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Control> _pages = new();
    private readonly Dictionary<string, NavItem> _nav = new();
    /// <summary>
    /// Starts empty, before any page has been shown.
    /// </summary>
    private string _current = "";
    /// <summary>
    /// AutoEllipsis cuts a long workspace title to its fixed 150-pixel width with an ellipsis.
    /// </summary>
    private readonly Label _wsTitle = new()
    { AutoSize = false, Size = new Size(150, 20), ForeColor = Color.White, Font = Theme.Bold, UseMnemonic = false,
      BackColor = Shell.Side, AutoEllipsis = true };
    private readonly Label _wsInfo = new()
    { AutoSize = false, Size = new Size(150, 18), ForeColor = Shell.SideText, Font = new Font("Segoe UI", 8.5f),
      UseMnemonic = false, BackColor = Shell.Side, AutoEllipsis = true };

    /// <summary>
    /// Builds every page and the window chrome, then subscribes to the practice and form events;
    /// the handlers are attached only after the controls they touch exist.
    /// </summary>
    public MainForm(Practice practice)
    {
        _p = practice;
        Text = "GST Guard by Evraria";
        Icon = Theme.AppIcon;
        Font = Theme.Body;
        // Dpi mode scales the layout to the display's DPI instead of the system font size.
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Theme.Paper;
        // The 1000 by 600 minimum keeps the layout usable; the window opens at 1280 by 780,
        // centred on screen.
        MinimumSize = new Size(1000, 600);
        Size = new Size(1280, 780);
        StartPosition = FormStartPosition.CenterScreen;

        // The pages are built in this order; only the mailbox call passes three more strings to
        // AddPage.
        AddPage("dash", BuildDashboard());
        AddPage("notices", BuildNoticesTab());
        AddPage("review", BuildReviewPage());
        AddPage("requests", BuildRequestsPage());
        AddPage("portal", BuildPortalPage());
        AddPage("mailbox", BuildMailboxPage(), "Practice", "Client responses", "Inbox");
        AddPage("risks", BuildRisksPage());
        AddPage("returns", BuildReturnsPage());
        AddPage("register", BuildRegisterPage());
        AddPage("recon", BuildReconPage());
        AddPage("clients", BuildClientsTab());
        AddPage("audit", BuildAuditTab());
        AddPage("office", BuildOfficeTab());
        // Docking lays out later-added controls first, so the sidebar, added after the framed
        // area, takes its edge before the frame fills what is left.
        Controls.Add(Framed());
        Controls.Add(Sidebar());

        // Any change to the client list calls OnRefreshRequested; runner changes go to the status
        // handler.
        _p.Clients.Changed += OnRefreshRequested;
        _p.Jobs.RunnerChanged += OnStatusSourceChanged;
        _refresh.Tick += OnRefreshTick;
        // Load runs before the window first appears and Shown just after, so field polish comes
        // before the first display.
        Load += OnPolishFields;
        Shown += OnShown;
        FormClosing += OnClosing;
    }

    // ── building blocks ────────────────────────────────────────────────────────

    private static FlowLayoutPanel Toolbar() => new()
    {
        Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 6), BackColor = Color.White,
        WrapContents = false
    };

    // ── Notices over every client ──────────────────────────────────────────────

    private Panel BuildNoticesTab()
    {
        var panel = new Panel { BackColor = Color.White };
        // Six views are offered; index 0, "Open notices", is the default.
        _noticeFilter.Items.AddRange(new object[]
        { "Open notices", "Reply not yet filed", "Overdue", "All notices", "Due in the next 7 days", "To confirm" });
        // Selected before the handler is attached on the next line, so ShowNotices does not run
        // while the page is still being built.
        _noticeFilter.SelectedIndex = 0;
        _noticeFilter.SelectedIndexChanged += (_, _) => ShowNotices();
        _noticeSearch.TextChanged += (_, _) => ShowNotices();
        var add = Theme.Primary("Add notice");
        // The pages are refreshed only when AddNew reports that a notice was added; a cancelled
        // dialog changes nothing.
        add.Click += (_, _) =>
        {
            if (NoticeDialog.AddNew(this, _p, _clientFilter)) RefreshAll();
        };
        var bar = Toolbar();
        bar.Controls.AddRange(new Control[] { add, _noticeFilter, _noticeSearch, _noticeCount });

        _noticeGrid.Columns.Add("issued", "Issued");
        _noticeGrid.Columns.Add("due", "Due");
        _noticeGrid.Columns.Add("left", "Days left");
        _noticeGrid.Columns.Add("client", "Client");
        _noticeGrid.Columns.Add("form", "Form");
        _noticeGrid.Columns.Add("ref", "Reference");
        _noticeGrid.Columns.Add("status", "Status");
        _noticeGrid.Columns.Add("demand", "Demand");
        // Fill weights are relative to the default of 100, so when columns fill the grid, the
        // client column gets twice the share of, for example, Issued.
        _noticeGrid.Columns["client"].FillWeight = 200;
        _noticeGrid.Columns["status"].FillWeight = 160;
        // Amounts and day counts are right-aligned so the digits line up.
        _noticeGrid.Columns["demand"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _noticeGrid.Columns["left"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Theme.AddKebab(_noticeGrid, NoticeMenu);
        // Double-clicking a column header gives row index -1, so the guard ignores it.
        _noticeGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditNotice(e.RowIndex); };

        // Grid, then toolbar, then header: docking lays out the later controls first, so the
        // top-docked toolbar sits above the grid and the header goes above the toolbar.
        panel.Controls.Add(_noticeGrid);
        panel.Controls.Add(bar);
        panel.Controls.Add(Ui.Header("Notices", "Every notice and order across clients, newest first. "
                                                 + "Double-click to open; ⋮ for more."));
        return panel;
    }

    // ── Client GSTIN vault ─────────────────────────────────────────────────────

    private Panel BuildClientsTab()
    {
        var panel = new Panel { BackColor = Color.White };
        var add = Theme.Primary("Add client");
        add.Click += (_, _) =>
        {
            // A dialog shown with ShowDialog is not disposed on close, so using disposes it; the
            // null argument opens it with no existing client.
            using var d = new ClientDialog(_p, null);
            if (d.ShowDialog(this) == DialogResult.OK) RefreshAll();
        };
        _clientSearch.TextChanged += (_, _) => ShowClients();
        // Toggling archived clients redraws the list the same way a search does.
        _showArchived.CheckedChanged += (_, _) => ShowClients();
        var bar = Toolbar();
        bar.Controls.AddRange(new Control[] { add, _clientSearch, _showArchived, _clientCount });

        _clientGrid.Columns.Add("gstin", "GSTIN");
        _clientGrid.Columns.Add("name", "Legal name");
        _clientGrid.Columns.Add("trade", "Trade name");
        _clientGrid.Columns.Add("state", "State");
        _clientGrid.Columns.Add("contact", "Contact");
        _clientGrid.Columns.Add("phone", "Phone");
        _clientGrid.Columns.Add("open", "Open notices");
        _clientGrid.Columns.Add("portal", "Portal checked");
        // Portal check text and legal names get wider shares of the grid than the default columns.
        _clientGrid.Columns["portal"].FillWeight = 140;
        _clientGrid.Columns["name"].FillWeight = 180;
        _clientGrid.Columns["open"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Theme.AddKebab(_clientGrid, ClientMenu);
        _clientGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditClient(e.RowIndex); };

        panel.Controls.Add(_clientGrid);
        panel.Controls.Add(bar);
        panel.Controls.Add(Ui.Header("Client GSTIN vault", "The practice's clients, keyed by GSTIN. "
                                                           + "⋮ to add a notice, check the GST portal or archive."));
        return panel;
    }

    // ── Audit ──────────────────────────────────────────────────────────────────

    private Panel BuildAuditTab()
    {
        var panel = new Panel { BackColor = Color.White };
        // Picking another month reloads the audit rows; searching calls ShowAudit with true, and
        // changing page calls it with false.
        _auditMonth.ValueChanged += (_, _) => LoadAudit();
        _auditSearch.TextChanged += (_, _) => ShowAudit(true);
        _auditPager.PageChanged += (_, _) => ShowAudit(false);
        var bar = Toolbar();
        bar.Controls.AddRange(new Control[] { _auditMonth, _auditSearch });

        _auditGrid.Columns.Add("when", "When");
        _auditGrid.Columns.Add("who", "Who");
        _auditGrid.Columns.Add("pc", "PC");
        _auditGrid.Columns.Add("action", "Action");
        _auditGrid.Columns.Add("what", "Item");
        _auditGrid.Columns.Add("details", "Details");
        _auditGrid.Columns["details"].FillWeight = 220;

        panel.Controls.Add(_auditGrid);
        // The pager goes between the grid and the toolbar, so with this docking order it sits just
        // under the toolbar.
        panel.Controls.Add(_auditPager);
        panel.Controls.Add(bar);
        panel.Controls.Add(Ui.Header("Audit trail", "Who did what, from every PC and Windows user in the office, "
                                                    + "newest first. Pick a month; search within it."));
        return panel;
    }
}
