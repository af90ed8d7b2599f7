/*
 * Builds the main window's left navigation rail and keeps its workspace chip, tooltip and badges
 * current. The rail has a brand strip, a clickable workspace chip, a grouped menu of nav cards
 * inside a scrolling viewport, and a footer. Sidebar builds the controls and records each card in
 * _nav, which Go and UpdateStatus later use to find cards by key. The collapse toggle flips a
 * saved setting and re-applies it, so the rail's width carries over between sessions. The form's
 * event handlers start navigation, the first refresh, the refresh timer and a delayed update check
 * when the window is shown. Timer ticks and status-source events are passed to BeginInvokeSafe.
 */
using System.Drawing.Drawing2D;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Office;
using static Evraria.GstGuard.App.Forms.UiKit;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The left rail with its brand, workspace chip, sectioned menu and footer,
/// plus the status and badges the rail shows.
/// </summary>
internal sealed partial class MainForm
{
    // office fields - workspace name, status caption, tip, avatar - are filled by UpdateStatus

    // ------------------------------------------------------------------ sidebar

    private Control Sidebar()
    {
        // 228 is the expanded width; Narrow switches the rail between this and 56.
        var side = new Panel { Dock = DockStyle.Left, Width = 228, BackColor = Shell.Side };

        var brand = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Shell.Side };
        var mark = new PictureBox
        {
            Image = Theme.Mark, SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(42, 42), Location = new Point(16, 14),
            BackColor = Shell.Side
        };
        // Clips the picture box to the rounded shape from Shell.Round, so the 42×42 mark shows
        // with rounded corners.
        mark.Region = new Region(Shell.Round(new Rectangle(0, 0, 42, 42), 9));

        var name = new Label
        {
            Text = "GST Guard", Font = new Font("Segoe UI Semibold", 13.5f),
            ForeColor = Color.White, AutoSize = true,
            Location = new Point(64, 13), BackColor = Shell.Side
        };
        var tag = new Label
        {
            Text = "Track, Defend & Resolve", UseMnemonic = false,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Theme.Teal, AutoSize = true,
            Location = new Point(66, 38), BackColor = Shell.Side
        };
        // x = 196 is the toggle's place in the expanded rail; Narrow moves it when the rail
        // collapses.
        var toggle = new SideToggle { Location = new Point(196, 8) };

        brand.Controls.AddRange(new Control[] { mark, name, tag, toggle });

        // The workspace chip: firm, user and role; a click opens Office setup.
        var ws = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Shell.Side, Cursor = Cursors.Hand };
        // Two separator lines, each inset 16 px from either side, on the chip's top and bottom
        // edges.
        ws.Paint += (_, e) =>
        {
            using var line = new Pen(Color.FromArgb(24, 44, 78));
            e.Graphics.DrawLine(line, 16, 0, ws.Width - 16, 0);
            e.Graphics.DrawLine(line, 16, ws.Height - 1, ws.Width - 16, ws.Height - 1);
        };
        // _avatar, _wsTitle and _wsInfo are fields so UpdateStatus can refill them later; here
        // they are only placed and painted.
        _avatar.Location = new Point(18, 11);
        _avatar.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the rail colour first makes the corners outside the ellipse match the
            // rail behind it.
            e.Graphics.Clear(Shell.Side);
            using var fill = new LinearGradientBrush(_avatar.ClientRectangle, Theme.Teal, Theme.Blue, 45f);
            e.Graphics.FillEllipse(fill, 0, 0, _avatar.Width - 1, _avatar.Height - 1);
            // Draws the initials that UpdateStatus puts in _avatar.Text, centred in the circle.
            TextRenderer.DrawText(e.Graphics, _avatar.Text, _avatar.Font,
                _avatar.ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        _wsTitle.Location = new Point(62, 10);
        _wsInfo.Location = new Point(62, 30);
        ws.Controls.AddRange(new Control[] { _avatar, _wsTitle, _wsInfo });
        // The handler goes on the chip and on each child, because a click on a child control does
        // not raise the panel's own Click.
        foreach (Control c in new Control[] { ws, _avatar, _wsTitle, _wsInfo })
            c.Click += (_, _) => Go("office");

        // The menu: section labels and nav cards in NavMenu's order; _nav
        // keeps each key's card so Go() and the badges find it.
        var list = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(14, 6, 0, 8), BackColor = Shell.Side,
            Location = Point.Empty
        };

        // A header is added only when the group differs from the previous entry's group. NavMenu
        // must keep each group's entries together, or that group gets a second header.
        string? lastGroup = null;
        // Headers are collected so Narrow can hide them and HandleCreated can stretch them.
        var sections = new List<Label>();
        foreach (var (group, key, text, glyph, seesAll) in NavMenu)
        {
            if (group != lastGroup)
            {
                lastGroup = group;
                // upper-cased at render
                list.Controls.Add(sections.AddAndReturn(new Label
                {
                    Text = group.ToUpperInvariant(), UseMnemonic = false,
                    ForeColor = Theme.Gold, Font = new Font("Segoe UI Semibold", 8.0f),
                    AutoSize = true,
                    // the first header sits tight under the chip
                    Margin = new Padding(10, list.Controls.Count == 0 ? 4 : 12, 0, 3)
                }));
            }

            var item = new NavItem(key, text, glyph, seesAll);
            item.Click += (_, _) => Go(key);
            // A repeated key would replace the earlier card in _nav, while both cards stay in the
            // list.
            _nav[key] = item;
            list.Controls.Add(item);
        }

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 86, BackColor = Shell.Side };
        foot.Paint += (_, e) =>
        {
            using var line = new Pen(Color.FromArgb(24, 44, 78));
            e.Graphics.DrawLine(line, 16, 0, foot.Width - 16, 0);
        };

        var by = new Label
        {
            Text = "POWERED BY", Font = new Font("Segoe UI Semibold", 7.5f),
            ForeColor = Shell.SideMuted, AutoSize = true, BackColor = Shell.Side
        };
        var evraria = new PictureBox
        {
            Image = Theme.EvrariaLogo, SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(132, 54), BackColor = Shell.Side,
            AccessibleName = "Evraria Pro Solutions LLP"
        };
        foot.Controls.AddRange(new Control[] { by, evraria });
        // This runs on every layout, so the pair stays centred as the foot resizes; for example, a
        // 228 px foot and a 132 px logo give the logo x = 114 − 66 = 48.
        foot.Layout += (_, _) =>
        {
            // the caption and the logo, centred in the foot
            by.Location = new Point(foot.Width / 2 - by.Width / 2, 4);
            evraria.Location = new Point(foot.Width / 2 - evraria.Width / 2, by.Bottom + 1);
        };

        // The toggle narrows the rail to its glyphs and back; the choice is kept in the settings.
        void Narrow(bool narrow)
        {
            // At 56 px only the glyph column fits. Controls placed past that width, such as the
            // brand name and tag, are clipped rather than hidden.
            side.Width = narrow ? 56 : 228;
            mark.Visible = foot.Visible = !narrow;
            foreach (var s in sections) s.Visible = !narrow;
            toggle.Location = narrow ? new Point(15, 20) : new Point(196, 8);
        }
        toggle.Click += (_, _) =>
        {
            // Flips the saved setting, saves it, then applies it, so the setting stays the single
            // record of the rail's state.
            _p.Settings.SidebarCollapsed = !_p.Settings.SidebarCollapsed;
            _p.Settings.Save();
            Narrow(_p.Settings.SidebarCollapsed);
        };
        // Applies the saved state while building, so the rail opens already collapsed or expanded.
        Narrow(_p.Settings.SidebarCollapsed);
        HandleCreated += (_, _) =>
        {
            // Once the handle exists, each section header is widened to the list's client width.
            foreach (var s in sections)
                if (s.Width != list.ClientSize.Width) s.Width = list.ClientSize.Width;
        };

        // Docking handles the last-added control first. The brand therefore takes the top, the
        // chip sits under it, the foot takes the bottom and the menu viewport fills the rest.
        // Changing the order of these adds changes the stacking.
        side.Controls.Add(MenuViewport(list));
        side.Controls.Add(foot);
        side.Controls.Add(ws);
        side.Controls.Add(brand);
        return side;
    }

    /// <summary>
    /// The rail's menu window: the list, with an up and a down arrow shown only
    /// while there's something off that edge. Wheel and arrows slide the list
    /// inside the window; nav cards added later get the wheel hook too.
    /// </summary>
    private static Control MenuViewport(FlowLayoutPanel list)
    {
        // The view clips the list, and scrolling moves the list to a negative y inside it.
        var view = new Panel { Dock = DockStyle.Fill, BackColor = Shell.Side };
        var up = new ScrollArrow(true);
        var down = new ScrollArrow(false);
        view.Controls.Add(up);
        view.Controls.Add(down);
        view.Controls.Add(list);
        // offset is how many pixels the list is scrolled up. All the closures below share it, and
        // each step is 32 px.
        var offset = 0;
        up.Click += (_, _) => { offset = Clamp(offset - 32); Place(); };
        down.Click += (_, _) => { offset = Clamp(offset + 32); Place(); };
        // Resizes re-clamp the offset so the list is never left scrolled past its end after the
        // view grows or the list shrinks.
        view.Resize += (_, _) => { offset = Clamp(offset); Place(); };
        list.SizeChanged += (_, _) => { offset = Clamp(offset); Place(); };
        void Wheel(object? _, MouseEventArgs e)
        { offset += -Math.Sign(e.Delta) * 32; offset = Clamp(offset); Place(); }
        view.MouseWheel += Wheel;
        list.MouseWheel += Wheel;
        // current nav cards and any added later
        list.ControlAdded += (_, ce) => ce.Control!.MouseWheel += Wheel;
        foreach (Control c in list.Controls) c.MouseWheel += Wheel;
        return view;

        // The offset is kept between 0 and list height minus view height. For example, a 600 px
        // list in a 400 px view allows 0–200. When the list is shorter than the view, the upper
        // bound is negative and Max returns 0.
        int Clamp(int o) => Math.Max(0, Math.Min(o, list.Height - view.ClientSize.Height));

        void Place()
        {
            int width = view.ClientSize.Width;
            up.Location = new Point(width / 2 - up.Width / 2, 3);
            down.Location = new Point(width / 2 - down.Width / 2, view.ClientSize.Height - down.Height - 3);
            list.Location = new Point(0, -offset);
            // The up arrow shows only while the list is scrolled.
            up.Visible = offset > 0;
            // The down arrow shows while the list's bottom is below the view. With offset 200, a
            // 400 px view and a 600 px list, 600 < 600 is false, so it hides.
            down.Visible = offset + view.ClientSize.Height < list.Height;
        }
    }

    /// <summary>Workspace chip, its tooltip and the nav badges.</summary>
    private void UpdateStatus()
    {
        // Clients that are not archived; this count feeds both the tooltip and the clients badge.
        int active = _clients.Count(c => !c.Archived);
        var settings = _p.OfficeSettings.Load();
        var user = _p.CurrentUser;
        // Splits the name on space, dot and underscore, drops empty pieces and takes the first
        // letter of at most two pieces: "r.k_shah" gives "RK". A name with no usable pieces leaves
        // the avatar blank.
        _avatar.Text = string.Concat(user.Name.Split(' ', '.', '_')
            .Where(w => w.Length > 0).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        _avatar.Invalidate();
        // An empty firm name falls back to a generic caption.
        _wsTitle.Text = settings.FirmName.Length > 0 ? settings.FirmName : "Your practice";
        _wsInfo.Text = user.Name + " · " + (user.IsPartner ? "partner" : "staff");
        string jobs;
        if (_p.Jobs.IsRunner)
            jobs = "Background jobs run here";
        else
        {
            var other = _p.Jobs.OtherRunner;
            // When no machine runs jobs, the text is empty and the tooltip's second line ends
            // after the separator.
            jobs = other != null ? "Background jobs run on " + other.MachineName : "";
        }
        string tip = $"{(_p.Paths.IsShared ? "Office shared folder" : "This computer")}: {_p.Paths.Root}\n{active} client GSTIN(s) · {jobs}\nClick for Office setup";
        foreach (Control c in new Control[] { _wsTitle, _wsInfo, _avatar })
            Shell.Tips.SetToolTip(c, tip);
        // These keys must be present in NavMenu, because the _nav indexer is used directly.
        // BadgeCaption turns a zero count into an empty badge.
        _nav["notices"].Badge = BadgeCaption(_notices.Count(n => n.IsOpen));
        _nav["clients"].Badge = BadgeCaption(active);
        _nav["risks"].Badge = BadgeCaption(_openRisks.Count);
        UpdateOffice();
    }

    // reconciliation buckets: caption, explanation, accent
    private static readonly Dictionary<string, (string Title, string Hint, Color Color)> BucketLook = new()
    {
        ["all"] = ("All lines", "Every purchase invoice and every GSTR-2B document", ColorTranslator.FromHtml("#0b2a5b")),
        ["books_only"] = ("In books, not in GSTR-2B", "ITC at risk: the supplier hasn't filed, or filed against another GSTIN", Color.FromArgb(186, 48, 98)),
        ["mismatch"] = ("Tax differs", "Same invoice in both, the tax amounts differ", Color.FromArgb(196, 40, 32)),
        ["portal_only"] = ("In GSTR-2B, not in books", "A purchase not booked yet, or ITC not claimed", Color.FromArgb(222, 96, 20)),
        ["matched"] = ("Matched", "Same invoice, tax agrees (within ₹1)", Color.FromArgb(13, 128, 116))
    };

    // Nav groups in the rail's render order
    private static readonly (string Group, string Key, string Label, string Icon, bool SeesAll)[] NavMenu =
    {
        ("Practice", "dash", "Dashboard", "\uE80F", true),
        // its badge counts open notices
        ("Practice", "notices", "Notices", "\uE8A5", true),
        ("Practice", "review", "Review queue", "\uE930", true),
        ("Practice", "requests", "Client responses", "\uE8BD", true),
        ("Practice", "portal", "GST portal", "\uE895", true),
        ("Returns & ITC", "risks", "Risk Radar", "\uE7BA", true),
        ("Returns & ITC", "returns", "Returns", "\uE9D2", true),
        ("Returns & ITC", "register", "Purchase register", "\uE8F1", true),
        ("Returns & ITC", "recon", "Purchases vs GSTR-2B", "\uE8AB", true),
        ("Setup", "clients", "Client GSTIN vault", "\uE716", true),
        ("Setup", "audit", "Audit trail", "\uE81C", true),
        ("Setup", "office", "Office setup", "\uE713", true),
        ("Setup", "help", "Help", "\uE897", true)
    };

    /// <summary>
    /// Ticks are passed to BeginInvokeSafe, while OnRefreshRequested calls RefreshAll directly on
    /// the raising thread.
    /// </summary>
    private void OnRefreshTick(object? sender, EventArgs e) => BeginInvokeSafe(RefreshAll);

    private void OnStatusSourceChanged(object? sender, EventArgs e) => BeginInvokeSafe(UpdateStatus);

    private void OnRefreshRequested(object? sender, EventArgs e) => RefreshAll();

    private void OnPolishFields(object? sender, EventArgs e) => Polish.Fields(this);

    private void OnShown(object? sender, EventArgs e)
    {
        // Navigates first, then loads data, and starts the timer only after that first RefreshAll.
        Go(StartPage());
        RefreshAll();
        _refresh.Start();
        // The update check waits 8 seconds after the window shows. It is queued with BeginInvoke,
        // so the async lambda starts on the UI thread.
        BeginInvoke(new Action(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8));
            await CheckForUpdatesAsync(true);
        }));
    }

    /// <summary>
    /// Stops the timer as the form closes so no further ticks queue refreshes.
    /// </summary>
    private void OnClosing(object? sender, FormClosingEventArgs e) => _refresh.Stop();

    /// <summary>Whether a mailbox entry passes the mail list's filter.</summary>
    private bool PassesMailFilter(MailboxEntry e) => _mailFilter.SelectedIndex switch
    {
        1 => e.Result == "client_documents",
        2 => e.Result == "notices_created",
        3 => e.Result is "sender_not_allowed" or "no_attachment" or "no_client" or "failed",
        _ => true
    };

    /// <summary>Sets the Office setup update line, if it is on screen.</summary>
    private void SetUpdateLine(string text, Color color)
    {
        // This does nothing when the Office setup update label is not on screen.
        if (_officeLabels.TryGetValue("updates", out var label))
        {
            label.Text = text;
            label.ForeColor = color;
        }
    }

    // ------------------------------------------------------------------ client responses (client files in)

    /// <summary>A request with a file not yet reviewed, or with files received.</summary>
    internal static bool NeedsReading(ClientRequest r) =>
        r.Inbox.Any(f => !f.Reviewed) || r.Received > 0;

    /// <summary>A request with a reminder that has to be sent by hand or failed to send.</summary>
    internal static bool NeedsAction(ClientRequest r) =>
        r.Reminders.Any(x => x.Status is "manual" or "failed");

    /// <summary>Zero shows no badge text.</summary>
    internal static string BadgeCaption(int n) => n > 0 ? n.ToString() : "";
}
