/*
 * A Windows Forms dialog for the reply drafts of one notice. The version combo lists the notice's
 * drafts, newest first, and selecting one calls Show, which loads that draft into _d and then
 * refreshes the owner-drawn parts list, the review checklist (RenderChecks) and the top buttons
 * (Actions). The buttons lead to Generate, SetStatus, Approve and Download, and the Save button
 * leads to SaveSection; each of these reloads through Fill or Show once the store accepts the
 * change. While a new draft is generated on a background task, the _busy panel takes the place of
 * _body. A timer and a stopwatch drive its bar and stage text.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The reply draft. Sections on the left, the selected section in a text box, the review
/// checklist alongside.
/// </summary>
internal sealed class DraftDialog : Form
{
    /// <summary>
    /// Static, so every instance of the dialog shares one font of each kind; DrawSection and the
    /// checklist builders both draw with them.
    /// </summary>
    private static readonly Font Small = new("Segoe UI", 9F);
    private static readonly Font Caps = new("Segoe UI Semibold", 8F);
    private static readonly Font Tiny = new("Segoe UI", 8F);
    private static readonly Color Amber =
        System.Drawing.ColorTranslator.FromHtml("#b7791f");

    /// <summary>
    /// Picks a checklist row's dot: Ok draws a check on Ui.Good, Problem draws "!" on Theme.Danger
    /// and also turns the row title red, and Info draws "i" on Theme.Blue.
    /// </summary>
    private enum Mark
    {
        Ok,
        Problem,
        Info,
    }

    private readonly Practice _p;
    private readonly string _gstin;
    private readonly string _noticeId;
    /// <summary>
    /// Holds one Item per stored draft. Its SelectedIndexChanged handler is what actually loads a
    /// draft, so setting SelectedIndex in Fill is how a version gets shown.
    /// </summary>
    private readonly ComboBox _version = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    /// <summary>
    /// UseMnemonic is off so that an ampersand in an approver's name is shown as written and not
    /// taken as an access-key marker.
    /// </summary>
    private readonly Label _state = new()
    {
        AutoSize = true,
        Font = Theme.Bold,
        Margin = new Padding(12, 9, 0, 0),
        UseMnemonic = false,
    };
    /// <summary>
    /// Rows are a fixed 66 pixels because DrawSection places its three text lines at offsets 6, 25
    /// and 43 inside each row's inset card. A change to ItemHeight has to keep those offsets
    /// fitting.
    /// </summary>
    private readonly ListBox _sections = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false,
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 66,
        BackColor = Theme.Paper,
    };
    private readonly Label _secTitle = new()
    {
        Dock = DockStyle.Top,
        Height = 34,
        Font = new Font("Segoe UI Semibold", 11F),
        ForeColor = Theme.Navy,
        UseMnemonic = false,
        Padding = new Padding(4, 8, 0, 0),
    };
    private readonly Label _secMeta = new()
    {
        Dock = DockStyle.Top,
        Height = 22,
        ForeColor = Theme.Muted,
        UseMnemonic = false,
        Padding = new Padding(4, 0, 0, 0),
    };
    /// <summary>
    /// Holds the selected part with CRLF line breaks. Comparisons and saves convert back to LF.
    /// </summary>
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Font = new Font("Segoe UI", 10.5F),
        AcceptsReturn = true,
        BorderStyle = BorderStyle.None,
    };
    /// <summary>
    /// Emptied and rebuilt whole by RenderChecks every time the draft or the pane width changes.
    /// </summary>
    private readonly FlowLayoutPanel _checks = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Theme.Paper,
        Padding = new Padding(12, 2, 4, 12),
    };
    /// <summary>
    /// The pane width that the last RenderChecks wrapped its rows for. The Resize handler compares
    /// against it, so a change in height alone does not rebuild the checklist.
    /// </summary>
    private int _checksWidth;
    /// <summary>
    /// Enabled only while the edited text differs from the stored part. ShowSection and Actions
    /// turn it off again.
    /// </summary>
    private readonly Button _saveSection = Theme.Primary("Save this part");
    /// <summary>
    /// Rebuilt from the current draft's status by Actions. StartBusy hides it, StopBusy shows it
    /// again, and Generate disables it while it waits.
    /// </summary>
    private readonly FlowLayoutPanel _actions = new()
    {
        AutoSize = true,
        WrapContents = false,
        BackColor = Color.White,
    };

    /// <summary>
    /// Set after a successful part save or status change, and after any generation that returns a
    /// draft, even a failed one. Whoever opened the dialog can read it.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// The draft now on screen. It is null when the notice has no drafts or when the selected id is
    /// no longer in the store, and every action handler returns early on null.
    /// </summary>
    private ReplyDraft? _d;

    public DraftDialog(Practice p, string gstin, string noticeId)
    {
        _p = p;
        _gstin = gstin;
        _noticeId = noticeId;
        Theme.StyleDialog(this, "Reply draft");
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        // Every part of the draft has to be on the screen at once: the parts list, the text of the
        // part being worked on, and the checklist.
        Size = new Size(1240, 800);
        // Fill clears the items before it sets the index, so this handler runs and reloads the
        // draft even when the same position is picked again.
        _version.SelectedIndexChanged += (_, _) =>
        {
            if (_version.SelectedItem is Item h) Show(h.Code);
        };

        var top = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
        var info = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Location = new Point(12, 13),
            BackColor = Color.White,
        };
        info.Controls.AddRange([_version, _state]);
        top.Controls.Add(info);
        top.Controls.Add(_actions);
        // Keeps the buttons 12 px from the right edge but never less than 12 px past the version
        // info. For example, a 1240 px bar with 500 px of buttons and info ending at 260 gives x =
        // max(272, 728) = 728.
        top.Layout += (_, _) => _actions.Location = new Point(
            Math.Max(info.Right + 12, top.ClientSize.Width - _actions.Width - 12), 11);
        var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Shell.Line };
        top.Controls.Add(line);
        line.BringToFront();

        // The parts of the draft, on their own track on the left.
        _sections.DrawItem += DrawSection;
        // Picking a part copies its title, origin line and text into the working area.
        _sections.SelectedIndexChanged += (_, _) => ShowSection();
        _saveSection.Click += (_, _) => SaveSection();
        // The box text is converted to LF and trimmed before it is compared with the stored part.
        // Retyping the same words or adding trailing blank lines therefore leaves Save off.
        _text.TextChanged += (_, _) =>
            _saveSection.Enabled = _sections.SelectedItem is DraftSection s && _text.Text.Replace("\r\n", "\n").Trim() != s.Text;
        var parts = new Panel
        {
            Dock = DockStyle.Left,
            Width = 270,
            BackColor = Theme.Paper,
            Padding = new Padding(8, 0, 8, 8),
        };
        // The Fill list is added before the Top label, so the label takes its strip first and the
        // list fills what remains. The work, checks and body panels below are ordered the same
        // way.
        parts.Controls.Add(_sections);
        parts.Controls.Add(new Label
        {
            Text = "PARTS OF THE REPLY",
            Dock = DockStyle.Top,
            Height = 34,
            Font = Caps,
            ForeColor = Theme.Muted,
            Padding = new Padding(4, 14, 0, 0),
        });

        // The working text: the part being written, and the save button for it.
        var work = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 8, 16, 8) };
        var saveBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(0, 8, 0, 0),
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = Color.White,
        };
        saveBar.Controls.Add(_saveSection);
        var textHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
        // Draws a 1 px frame inside the host's 1 px padding, so the borderless text box looks
        // framed.
        textHost.Paint += (_, e) =>
        {
            using var pen = new Pen(Shell.Line);
            e.Graphics.DrawRectangle(pen, 0, 0, textHost.Width - 1, textHost.Height - 1);
        };
        textHost.Controls.Add(_text);
        work.Controls.Add(textHost);
        work.Controls.Add(saveBar);
        work.Controls.Add(_secMeta);
        work.Controls.Add(_secTitle);

        // The checklist, alongside: a third of the window, clamped to something readable.
        var checks = new Panel { Dock = DockStyle.Right, Width = 440, BackColor = Theme.Paper };
        // A single line down the left edge separates the checklist from the text.
        checks.Paint += (_, e) =>
        {
            using var pen = new Pen(Shell.Line);
            e.Graphics.DrawLine(pen, 0, 0, 0, checks.Height);
        };
        // The width is 38 % of the body, held between 360 and 560. A 1224 px body gives 465, an
        // 800 px body gives 304 and so 360, and a 1600 px body gives 608 and so 560.
        _body.Resize += (_, _) => checks.Width = Math.Clamp((int)(_body.ClientSize.Width * 0.38), 360, 560);
        checks.Controls.Add(_checks);
        checks.Controls.Add(new Label
        {
            Text = "REVIEW CHECKLIST",
            Dock = DockStyle.Top,
            Height = 34,
            Font = Caps,
            ForeColor = Theme.Muted,
            Padding = new Padding(12, 14, 0, 0),
        });
        // Re-wrap the rows when the pane is dragged: otherwise a card kept the width it was drawn at.
        _checks.Resize += (_, _) =>
        {
            if (_checks.Width != _checksWidth) RenderChecks();
        };

        // The text fills what is left between the parts list and the checklist.
        _body.Controls.Add(work);
        _body.Controls.Add(checks);
        _body.Controls.Add(parts);

        // _body and _busy both fill the form and are shown one at a time. The top bar is added
        // last, so it docks first and stays above whichever of the two is showing.
        BuildBusy();
        Controls.Add(_body);
        Controls.Add(_busy);
        Controls.Add(top);
        // Fill(null) selects the newest version, and the combo's handler then loads it through
        // Show.
        Load += (_, _) => { FitScreen(); Fill(null); ActiveControl = _sections; };
        // The timer is disposed when the dialog closes.
        FormClosed += (_, _) => _tick.Dispose();
    }

    // --- Waiting on the engine ----------------------------------------------------------------

    /// <summary>
    /// Asking the model takes around a minute. The bar fills towards 95 per cent and then creeps
    /// while the answer is still in flight, so it never claims to be finished before it is.
    /// </summary>
    private readonly Panel _busy = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Theme.Paper,
        Visible = false,
    };
    private readonly Label _busyStage = new()
    {
        AutoSize = false,
        ForeColor = Theme.Navy,
        UseMnemonic = false,
    };
    private readonly Label _busyTime = new()
    {
        AutoSize = false,
        ForeColor = Theme.Muted,
        UseMnemonic = false,
    };
    private readonly SmoothBar _bar = new();
    /// <summary>
    /// Ticks about 25 times a second. The display is worked out from the elapsed time on _clock,
    /// not from a count of ticks, so a late tick causes no drift.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    private readonly Stopwatch _clock = new();

    /// <summary>
    /// Sizes the dialog to the screen it is on, so it does not spill past the edges of a small display.
    /// </summary>
    private void FitScreen()
    {
        // On the screen the window was asked for, not the first screen that came to hand.
        var screen = Screen.FromControl(Owner ?? this).WorkingArea;
        // A window that fits with 8 px to spare on every side is left where it is.
        if (Width <= screen.Width - 16 && Height <= screen.Height - 16)
        {
            return;
        }
        // Otherwise the window moves to the working area's corner and shrinks only the sides that
        // overflow. On a 1366×728 working area, 1240×800 becomes 1240×712 at (8, 8).
        Bounds = new Rectangle(
            screen.X + 8,
            screen.Y + 8,
            Math.Min(Width, screen.Width - 16),
            Math.Min(Height, screen.Height - 16));
    }

    /// <summary>
    /// Builds the waiting card. Its children sit at fixed positions 28 px in from each side of a
    /// 560 px card, which is why they are 504 px wide.
    /// </summary>
    private void BuildBusy()
    {
        var card = new Panel { Size = new Size(560, 190), BackColor = Color.White };
        card.Paint += (_, e) =>
        {
            using var b = new Pen(Shell.Line);
            e.Graphics.DrawRectangle(b, 0, 0, card.Width - 1, card.Height - 1);
        };
        var title = new Label
        {
            Text = "Drafting the reply",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 13F),
            ForeColor = Theme.Navy,
            Location = new Point(28, 24),
        };
        _busyStage.SetBounds(28, 66, 504, 22);
        _bar.SetBounds(28, 100, 504, 10);
        _busyTime.SetBounds(28, 124, 504, 20);
        var hint = new Label
        {
            Text = "You can keep this window open; the draft appears here when it is ready.",
            AutoSize = false,
            ForeColor = Theme.Muted,
            Font = Small,
            Bounds = new Rectangle(28, 150, 504, 20),
        };
        card.Controls.AddRange([title, _busyStage, _bar, _busyTime, hint]);
        _busy.Controls.Add(card);
        // Centres the card, 30 px above the middle, with no negative offset on small panes. A
        // 1224×700 pane puts the card at (332, 225).
        _busy.Resize += (_, _) => card.Location = new Point(
            Math.Max(0, (_busy.ClientSize.Width - card.Width) / 2),
            Math.Max(0, (_busy.ClientSize.Height - card.Height) / 2 - 30));

        // For example, t = 22 s gives 0.95 × (1 − e⁻¹) ≈ 0.60, and t = 60 s gives about 0.89. The
        // stage text switches at 3, 7, 45 and 80 seconds.
        _tick.Tick += (_, _) =>
        {
            var t = _clock.Elapsed.TotalSeconds;
            // Exponential towards 95 per cent: fast at the start, asymptotic while it waits.
            _bar.Value = 0.95 * (1 - Math.Exp(-t / 22));
            _bar.Phase = t;
            _busyStage.Text = t < 3
                ? "Gathering the notice, your positions and the client's documents…"
                : t < 7
                    ? "Preparing the evidence list…"
                    : t < 45
                        ? "Writing the reply, issue by issue…"
                        : t < 80
                            ? "Checking figures and citations…"
                            : "Taking longer than usual, still working…";
            // The seconds are truncated toward zero, so 12.9 s shows as 12 s.
            _busyTime.Text = $"{(int)t} s  ·  usually under a minute";
        };
    }

    /// <summary>
    /// Starts the bar from empty and the clock from zero for every run. Hiding the body and the
    /// buttons leaves nothing else to click while the engine works.
    /// </summary>
    private void StartBusy()
    {
        _bar.Value = 0;
        _clock.Restart();
        _busy.Visible = true;
        _busy.BringToFront();
        _body.Visible = false;
        _actions.Visible = false;
        _tick.Start();
    }

    /// <summary>
    /// Finishes on <see cref="_bar"/> rather than cutting away from it: when the draft is ready,
    /// the bar is run to full first.
    /// </summary>
    private async Task StopBusy(bool done)
    {
        // The timer stops first so that a late tick cannot overwrite the full bar and the "Draft
        // ready" text.
        _tick.Stop();
        _clock.Stop();
        if (done)
        {
            _bar.Value = 1;
            _busyStage.Text = "Draft ready";
            // The short pause keeps the full bar on screen before the card is swapped away.
            await Task.Delay(350);
        }
        _busy.Visible = false;
        _body.Visible = true;
        _actions.Visible = true;
    }

    /// <summary>
    /// It is declared down here but initialised as a field, and field initialisers run before the
    /// constructor body, so the Resize hook and the Controls.Add calls above find it already
    /// created.
    /// </summary>
    private readonly Panel _body = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Read fresh from the store on each access, so it reflects the latest save. It may be null,
    /// and every caller checks.
    /// </summary>
    private Notice? Notice => _p.Notices.Get(_gstin, _noticeId);

    /// <summary>
    /// pick is a draft id. It selects that draft's row, or the newest when pick is null or not
    /// found, because FindIndex returns −1 and Max raises that to 0. With versions 3, 2 and 1 and
    /// pick set to version 2's id, index 1 is selected.
    /// </summary>
    private void Fill(string? pick)
    {
        var all = _p.Drafts.ForNotice(_gstin, _noticeId).OrderByDescending(d => d.Version).ToList();
        _version.Items.Clear();
        foreach (var d in all)
        {
            _version.Items.Add(
                new Item(d.Id, $"Version {d.Version} · {d.CreatedAtUtc.ToLocalTime():dd MMM HH:mm}"));
        }
        // With nothing listed, no selection event will fire to load a draft, so the empty state is
        // shown directly.
        if (all.Count == 0)
        {
            ShowEmpty();
            return;
        }
        var i = pick is null ? 0 : Math.Max(0, all.FindIndex(d => d.Id == pick));
        _version.SelectedIndex = i;
    }

    /// <summary>
    /// Clears _d and the parts, so the checklist falls back to its opening hint. Actions then
    /// offers only the first-draft button and makes the text read-only.
    /// </summary>
    private void ShowEmpty()
    {
        _d = null;
        _state.Text = "No draft yet";
        _sections.Items.Clear();
        _text.Text = "";
        RenderChecks();
        Actions();
    }

    private void Show(string id)
    {
        // Looks the draft up again by id instead of keeping an object, so a reload after a save or
        // status change shows what the store now holds.
        _d = _p.Drafts.ForNotice(_gstin, _noticeId).FirstOrDefault(x => x.Id == id);
        if (_d is null)
        {
            ShowEmpty();
            return;
        }
        var n = Notice;
        // A client or notice that cannot be found leaves its parts of the caption empty.
        Text = $"Reply draft · {_d.ReplyForm} · {_p.Clients.Find(_gstin)?.LegalName} · " +
            $"{n?.FormType} {n?.ReferenceNo}";
        _state.Text = ReplyDraft.StatusLabel(_d.Status) +
            (_d.ApprovedBy.Length > 0 ? " by " + _d.ApprovedBy : "");
        _state.ForeColor = _d.Status switch
        {
            "approved" => Ui.Good,
            "changes_requested" or "failed" => Theme.Danger,
            "in_review" => System.Drawing.ColorTranslator.FromHtml("#9a6a12"),
            _ => Theme.Blue,
        };
        // The selected part's key is remembered across the reload, so saving a part keeps it
        // selected. A key the reloaded draft lacks falls back to the first part.
        var keep = (_sections.SelectedItem as DraftSection)?.Key;
        _sections.Items.Clear();
        foreach (var s in _d.Sections) _sections.Items.Add(s);
        if (_sections.Items.Count > 0)
        {
            _sections.SelectedIndex = Math.Max(0, _d.Sections.FindIndex(s => s.Key == keep));
        }
        else
        {
            // With no parts there is no ShowSection, so the text box shows the draft's error
            // instead, under no part's heading.
            _secTitle.Text = _secMeta.Text = "";
            _text.Text = _d.Error;
        }
        RenderChecks();
        Actions();
    }

    /// <summary>
    /// Disposes every checklist control and rebuilds the list from _d. There are three cases: no
    /// draft gives a hint, a failed draft gives one problem row with its error, and any other draft
    /// gives a banner, four rows and optional review-note and open-point cards.
    /// </summary>
    private void RenderChecks()
    {
        // The width the rows are wrapped for, so a resize does not have to redo the layout.
        _checksWidth = _checks.Width;
        // Formats issue numbers as "Issue 3" for one and "Issues 1, 4" for several.
        string Issues(IEnumerable<int> n)
        {
            var l = n.ToList();
            return (l.Count == 1 ? "Issue " : "Issues ") + string.Join(", ", l);
        }

        // The width labels wrap at: the pane minus its 16 px of horizontal padding, a scrollbar
        // and 4 px, with 160 px as the floor. A 440 px pane with a 17 px scrollbar gives 403.
        var w = Math.Max(160,
            _checks.Width - _checks.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);

        // A MaximumSize height of 0 leaves the height unbounded, so long text wraps at w and grows
        // downward.
        Label Text(string text, Font font, Color color, Padding margin) => new()
        {
            Text = text,
            Font = font,
            ForeColor = color,
            AutoSize = true,
            MaximumSize = new Size(w, 0),
            Margin = margin,
            UseMnemonic = false,
        };

        // Builds a 2×2 table with the dot spanning both rows in a 28 px column. That is why the
        // detail wraps at w − 28.
        void Row(Mark mark, string title, string detail)
        {
            // A dot, a title, and the detail under it: scannable at a glance.
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 14),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var dot = new Panel { Size = new Size(20, 20), Margin = new Padding(0, 1, 0, 0) };
            dot.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var c = mark == Mark.Ok ? Ui.Good : mark == Mark.Problem ? Theme.Danger : Theme.Blue;
                using var b = new SolidBrush(c);
                g.FillEllipse(b, 1, 1, 17, 17);
                TextRenderer.DrawText(g, mark == Mark.Ok ? "✓" : mark == Mark.Problem ? "!" : "i",
                    Theme.Bold, new Rectangle(0, 0, 20, 20), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            grid.Controls.Add(dot, 0, 0);
            grid.SetRowSpan(dot, 2);
            grid.Controls.Add(new Label
            {
                Text = title,
                Font = Theme.Bold,
                ForeColor = mark == Mark.Problem ? Theme.Danger : Theme.Navy,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
                UseMnemonic = false,
            }, 1, 0);
            var d = Text(detail, Small, Theme.Muted, Padding.Empty);
            d.MaximumSize = new Size(w - 28, 0);
            grid.Controls.Add(d, 1, 1);
            _checks.Controls.Add(grid);
        }

        // MinimumSize makes every card as wide as w even when its text is short. A 3 px bar in the
        // accent colour runs down the left edge.
        void Card(string text, Color accent)
        {
            var c = Text(text, Small, Theme.Navy, new Padding(0, 0, 0, 8));
            c.BackColor = Color.White;
            c.Padding = new Padding(12, 8, 10, 8);
            c.MinimumSize = new Size(w, 0);
            c.Paint += (_, e) =>
            {
                using var b = new Pen(Shell.Line);
                e.Graphics.DrawRectangle(b, 0, 0, c.Width - 1, c.Height - 1);
                using var a = new SolidBrush(accent);
                e.Graphics.FillRectangle(a, 0, 0, 3, c.Height);
            };
            _checks.Controls.Add(c);
        }

        void Heading(string text)
        {
            _checks.Controls.Add(Text(text, Caps, Theme.Muted, new Padding(0, 6, 0, 8)));
        }

        // The controls are copied to a list before they are disposed, because disposing a control
        // removes it from the collection being walked. Layout is suspended so the rebuild lays out
        // once.
        _checks.SuspendLayout();
        foreach (var c in _checks.Controls.Cast<Control>().ToList()) c.Dispose();
        if (_d is null)
        {
            _checks.Controls.Add(Text(
                "Draft the reply with AI to start. The draft follows your position on each issue and " +
                "cites the client's documents as evidence.",
                Small, Theme.Navy, Padding.Empty));
        }
        else if (_d.Status == "failed")
        {
            Row(Mark.Problem, "The draft could not be prepared", _d.Error);
        }
        else
        {
            var c = _d.Checks;
            // Only figures, evidence and coverage count toward the banner; annexures do not. Two
            // failed checks with one open point read "2 checks need attention  ·  1 open point for
            // the CA".
            var failed = new[] { c.FiguresOk, c.EvidenceOk, c.CoverageOk }.Count(ok => !ok);
            var banner = Text(
                failed == 0
                    ? _d.OpenPoints.Count == 0
                        ? "All checks clear. Ready for approval."
                        : $"All checks clear  ·  {_d.OpenPoints.Count} open point{(_d.OpenPoints.Count == 1 ? "" : "s")} for the CA"
                    : $"{failed} check{(failed == 1 ? "" : "s")} {(failed == 1 ? "needs" : "need")} attention" +
                      (_d.OpenPoints.Count > 0 ? $"  ·  {_d.OpenPoints.Count} open point{(_d.OpenPoints.Count == 1 ? "" : "s")} for the CA" : ""),
                Theme.Bold,
                failed == 0 ? Ui.Good : Theme.Danger,
                new Padding(0, 0, 0, 14));
            banner.BackColor = failed == 0
                ? System.Drawing.ColorTranslator.FromHtml("#e7f5ec")
                : System.Drawing.ColorTranslator.FromHtml("#fdecea");
            banner.Padding = new Padding(12, 9, 12, 9);
            banner.MinimumSize = new Size(w, 0);
            _checks.Controls.Add(banner);

            Row(c.FiguresOk ? Mark.Ok : Mark.Problem,
                "Figures",
                c.FiguresOk
                    ? "Every amount comes from the notice, your positions or the analysis."
                    : "Not found in the notice, your positions or the analysis: " + string.Join(", ", c.UnknownFigures));
            // The evidence detail is built from the two lists, while EvidenceOk alone picks the
            // dot.
            var notes = new List<string>();
            if (c.UnknownEvidence.Count > 0)
                notes.Add("Cites documents that don't exist: " + string.Join(", ", c.UnknownEvidence) + ".");
            if (c.UncitedIssues.Count > 0)
                notes.Add(Issues(c.UncitedIssues) + " " + (c.UncitedIssues.Count == 1 ? "cites" : "cite") +
                    " none of the client's documents.");
            Row(c.EvidenceOk ? Mark.Ok : Mark.Problem,
                "Evidence",
                notes.Count == 0 ? "Every issue cites the client's documents." : string.Join(" ", notes));
            Row(c.CoverageOk ? Mark.Ok : Mark.Problem,
                "Coverage",
                c.CoverageOk
                    ? "Every issue in the notice has a reply."
                    : "No reply yet for " + Issues(c.MissingIssues).ToLowerInvariant() + ".");
            var pending = c.AnnexuresPending;
            // Pending documents mark the row as a problem. Otherwise it stays informational, even
            // when every document has arrived. A total of 5 with 3 received reads "3 of 5
            // documents received, 2 still pending."
            Row(pending > 0 ? Mark.Problem : Mark.Info,
                "Annexures",
                c.AnnexuresTotal == 0
                    ? "No documents were requested from the client."
                    : $"{c.AnnexuresReceived} of {c.AnnexuresTotal} documents received" +
                      (pending > 0 ? $", {pending} still pending" : "") + ".");
            if (_d.ReviewNote.Length > 0)
            {
                Heading("REVIEW NOTE");
                Card(_d.ReviewNote, Theme.Blue);
            }
            if (_d.OpenPoints.Count > 0)
            {
                Heading("OPEN POINTS FOR THE CA  (" + _d.OpenPoints.Count + ")");
                var i = 0;
                foreach (var p in _d.OpenPoints)
                {
                    // Numbering starts at 1, and leading bullets, hyphens and spaces are stripped,
                    // so "- Confirm ITC" becomes "1.  Confirm ITC".
                    Card((++i) + ".  " + p.Trim().TrimStart('•', '-', ' '), Amber);
                }
            }
        }
        _checks.ResumeLayout();
    }

    /// <summary>
    /// Rebuilds the top buttons from _d's status. No draft gives only the primary first-draft
    /// button, and a failed or generating draft gives only "Draft a new version". A draft status
    /// adds Download, Send, Request and Approve; changes_requested adds Download, Send and Approve;
    /// in_review adds Download, Request and Approve; approved adds Download only.
    /// </summary>
    private void Actions()
    {
        Button B(string text, bool primary, Action f)
        {
            var b = primary ? Theme.Primary(text) : Theme.Secondary(text);
            b.Click += (_, _) => f();
            _actions.Controls.Add(b);
            return b;
        }
        _actions.Controls.Clear();
        B(_d is null ? "Draft the reply with AI" : "Draft a new version", _d is null, Generate);
        if (_d is not null and { Status: not ("failed" or "generating") })
        {
            B("Download Word", false, Download);
            if (_d.Status is "draft" or "changes_requested")
                B("Send for approval", false, () => SetStatus("in_review", ""));
            if (_d.Status is "draft" or "in_review")
                B("Request changes…", false, () =>
                {
                    var note = Prompt.Ask(this, "Request changes", "What should change?", multiline: true);
                    if (note is not null) SetStatus("changes_requested", note);
                });
            if (_d.Status != "approved")
            {
                var ok = B("Approve", true, Approve);
                // Non-partners still see Approve, but it is disabled and carries a tooltip.
                ok.Enabled = _p.IsPartner;
                if (!_p.IsPartner)
                    Shell.Tips.SetToolTip(ok, "Only a partner can approve a reply.");
            }
        }
        _saveSection.Enabled = false;
        // Editing stays open for approved drafts. SaveSection's audit entry then notes an approval
        // reset.
        _saveSection.Visible = _d is not null and not { Status: "failed" } and not { Status: "generating" };
        _text.ReadOnly = !_saveSection.Visible;
    }

    private void ShowSection()
    {
        // Returns quietly when nothing is selected, for instance while the list is being cleared.
        if (_sections.SelectedItem is not DraftSection s) return;
        _secTitle.Text = s.Title;
        _secMeta.Text = s.Origin == "team"
            ? $"Edited by {s.EditedBy} · {s.EditedAtUtc?.ToLocalTime():dd MMM HH:mm}"
            : s.Evidence.Count > 0
                ? "Drafted by the engine · cites " + string.Join(", ", s.Evidence)
                : "Drafted by the engine";
        // Stored LF breaks are turned into CRLF, which a multiline TextBox needs to show line
        // breaks. Existing CRLF is first reduced to LF so it does not become CR CR LF.
        _text.Text = s.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        _text.Select(0, 0);
        _saveSection.Enabled = false;
    }

    /// <summary>
    /// Paints one part card with a dot, the title, a one-line snippet and a status line. The
    /// selected row gets a white card, a border and a teal bar down its left edge.
    /// </summary>
    private void DrawSection(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || _sections.Items[e.Index] is not DraftSection s) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var sel = (e.State & DrawItemState.Selected) != 0;
        using (var bg = new SolidBrush(Theme.Paper)) g.FillRectangle(bg, e.Bounds);
        var r = new Rectangle(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width, e.Bounds.Height - 4);
        using (var card = new SolidBrush(sel ? Color.White : Theme.Paper)) g.FillRectangle(card, r);
        if (sel)
        {
            using var pen = new Pen(Shell.Line);
            g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            using var accent = new SolidBrush(Theme.Teal);
            g.FillRectangle(accent, r.X, r.Y, 3, r.Height);
        }

        // An issue says whether it has to go back; everything else says whether it was written.
        var answered = _d is null || s.Issue is not { } n
            || (!_d.Checks.UncitedIssues.Contains(n) && !_d.Checks.MissingIssues.Contains(n));
        var dot = new Rectangle(r.X + 10, r.Y + 9, 22, 22);
        if (s.Issue is { } issue)
        {
            using (var b = new SolidBrush(answered ? Theme.Blue : Theme.Danger)) g.FillEllipse(b, dot);
            TextRenderer.DrawText(g, issue.ToString(), Caps, dot, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
        {
            // Parts that are not issues get a small hollow ring in place of a numbered dot.
            using var pen = new Pen(System.Drawing.ColorTranslator.FromHtml("#b8c1ce"), 2F);
            g.DrawEllipse(pen, dot.X + 6, dot.Y + 6, 10, 10);
        }

        var x = r.X + 40;
        var maxW = r.Width - 48;
        // The dot already shows the number, so a leading "Issue 3 – " (em dash, en dash or hyphen)
        // is cut, leaving "Excess ITC".
        var title = s.Issue is not null
            ? Regex.Replace(s.Title, @"^Issue\s+\d+\s*[—–-]\s*", "")
            : s.Title;
        TextRenderer.DrawText(g, title, Theme.Bold,
            new Rectangle(x, r.Y + 6, maxW, 20), Theme.Navy,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // All whitespace, line breaks included, collapses to single spaces, so the snippet is one
        // line cut with an ellipsis.
        var snippet = Regex.Replace(s.Text, @"\s+", " ").Trim();
        TextRenderer.DrawText(g, snippet, Small,
            new Rectangle(x, r.Y + 25, maxW, 17), Theme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var (status, statusColor) = answered
            ? s.Origin == "team"
                ? ("Edited by " + s.EditedBy, Theme.Blue)
                : ("Drafted", System.Drawing.ColorTranslator.FromHtml("#8a94a6"))
            : ("Needs evidence", Theme.Danger);
        if (s.Issue is not null) status = $"Issue {s.Issue}  ·  " + status;
        TextRenderer.DrawText(g, status, Tiny,
            new Rectangle(x, r.Y + 43, maxW, 16), statusColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private void SaveSection()
    {
        if (_d is null || _sections.SelectedItem is not DraftSection s || Notice is not { } n) return;
        // EditSection returns null on success or a message to show. The text goes back to LF, and
        // the same analysis that Generate uses is passed along.
        var r = _p.Drafts.EditSection(n, _d.Id, s.Key, _text.Text.Replace("\r\n", "\n"), Analysis(n), _p.Actor);
        if (r is not null)
        {
            MessageBox.Show(this, r, Text);
            return;
        }
        _p.Audit.Write(_p.Actor, "draft.section_edited", "notice", _noticeId,
            $"v{_d.Version} · {s.Title}" + (_d.Status == "approved" ? " · approval reset" : ""));
        Changed = true;
        // Reloads the same draft, so the checklist and the part cards show the checks as they
        // stand after the edit.
        Show(_d.Id);
    }

    /// <summary>
    /// The positions, risk and requests passed to the engine have to be the same ones the checklist
    /// re-derives the coverage from afterwards.
    /// </summary>
    private NoticeAnalysisResult Analysis(Notice n) => NoticeAnalysis.Analyse(
        n, _p.Risks, _p.Returns, _p.Recon,
        _p.Requests.ForNotice(_gstin, _noticeId), DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// An async void click handler. Task.Run moves the call off the UI thread, and the awaits
    /// resume on the UI thread, where the controls are updated.
    /// </summary>
    private async void Generate()
    {
        if (Notice is not { } n) return;
        if (n.Issues.Count == 0)
        {
            MessageBox.Show(this,
                "The notice has no issues recorded yet. Read it with AI or add the issues first (Edit details).",
                Text);
            return;
        }
        // Clicking No when asked about issues without positions cancels before anything is
        // disabled.
        if (n.Issues.Any(i => i.Position is null) &&
            MessageBox.Show(this,
                "Some issues have no position yet. The draft will be neutral on those and list them as open points. Draft anyway?",
                Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            return;
        }
        _actions.Enabled = false;
        _version.Enabled = false;
        _state.Text = "Drafting…";
        _state.ForeColor = Theme.Blue;
        StartBusy();
        try
        {
            var c = _p.Clients.Find(_gstin);
            var requests = _p.Requests.ForNotice(_gstin, _noticeId);
            var analysis = Analysis(n);
            var d = await Task.Run(() => _p.Drafts.GenerateAsync(
                n, c?.LegalName ?? "", c?.TradeName ?? "", requests, analysis, _p.DraftService, _p.Actor));
            // The bar runs to full only when the returned draft did not fail. A failed draft is
            // still listed and shown with its error.
            await StopBusy(d.Status != "failed");
            _p.Audit.Write(_p.Actor, d.Status == "failed" ? "draft.failed" : "draft.generated",
                "notice", _noticeId,
                d.Status == "failed"
                    ? d.Error
                    : $"v{d.Version} · figures {(d.Checks.FiguresOk ? "ok" : "check")} · evidence {(d.Checks.EvidenceOk ? "ok" : "check")}");
            // The notice itself moves on to preparing once a reply exists.
            if (d.Status != "failed" && n.Status == "awaiting_docs")
            {
                // The notice is read again after the long wait, and the new status is saved on
                // that copy, not on the one read before generating.
                var latest = _p.Notices.Get(_gstin, _noticeId);
                if (latest is not null)
                {
                    latest.Status = "preparing";
                    _p.Notices.Save(latest, _p.Actor);
                }
            }
            Changed = true;
            // Selects the new version, which loads it through the combo handler.
            Fill(d.Id);
            if (d.Status == "failed")
                MessageBox.Show(this, d.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            await StopBusy(false);
            MessageBox.Show(this, "The draft could not be prepared: " + ex.Message, Text);
            // After an exception the newest existing draft is shown, or the empty state if there
            // is none.
            Fill(null);
        }
        finally
        {
            // Runs on every path, so the buttons and the version combo never stay disabled.
            _actions.Enabled = true;
            _version.Enabled = true;
        }
    }

    private void SetStatus(string to, string note, bool overrideChecks = false)
    {
        if (_d is null || Notice is not { } n) return;
        // Returns null on success or a message, which is shown as information without reloading.
        var r = _p.Drafts.SetStatus(n, _d.Id, to, note, _p.IsPartner, overrideChecks, _p.Actor);
        if (r is not null)
        {
            MessageBox.Show(this, r, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The audit action is "draft." followed by the target, for example "draft.in_review". A
        // non-empty note and any override are appended to its text.
        _p.Audit.Write(_p.Actor, "draft." + to, "notice", _noticeId,
            $"v{_d.Version}" + (note.Length > 0 ? " · " + note : "") +
            (overrideChecks ? " · approved despite the checklist" : ""));
        Changed = true;
        Fill(_d.Id);
    }

    private void Approve()
    {
        if (_d is null) return;
        // With no checklist problems the draft is approved straight away. Otherwise a reason is
        // asked for, and cancelling leaves the status unchanged.
        var problems = _d.Checks.Problems();
        if (problems.Count == 0)
        {
            SetStatus("approved", "");
            return;
        }
        var note = Prompt.Ask(this, "Approve anyway?",
            "The review checklist is not clear: " + string.Join("; ", problems) +
            ".\n\nFix the text, or give the reason for approving anyway (kept in the record).",
            multiline: true);
        if (note is not null)
        {
            SetStatus("approved", note, overrideChecks: true);
        }
    }

    private void Download()
    {
        if (_d is null) return;
        using var dlg = new SaveFileDialog
        {
            Filter = "Word document (*.docx)|*.docx",
            FileName = Regex.Replace(_d.ReplyForm, @"[^\w-]+", "_") + $"_{_gstin}_v{_d.Version}.docx",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // After writing, the file is opened with its default program through the shell. A
            // failure in any step here is reported in one message box.
            ReplyDrafts.WriteDocx(_d, dlg.FileName);
            _p.Audit.Write(_p.Actor, "draft.downloaded", "notice", _noticeId, "v" + _d.Version);
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save it: " + ex.Message, Text);
        }
    }
}
