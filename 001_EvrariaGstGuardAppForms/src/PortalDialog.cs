/*
 * A Windows Forms dialog that signs one client into the GST portal and then, depending on its
 * mode, downloads missing files for a notice, imports new notices, or syncs recent returns. The
 * constructor builds the layout and prefills any saved login. On Shown, it either reuses a live
 * portal session and hides the sign-in panel, or fetches a captcha. Clicking Go runs GoAsync,
 * which validates the fields, signs in if needed and then calls RefetchAsync, CheckAsync or
 * SyncReturnsAsync. A session expiry from any of these resets the portal client and shows sign-in
 * again, and one CancellationTokenSource covers every portal call.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// Sign in to the client's GST portal and bring new notices over.
/// </summary>
internal sealed class PortalDialog : Form
{
    private readonly Practice _p;
    private readonly ClientProfile _client;
    /// <summary>
    /// The notice to download again; when it is set, the mode is forced to Refetch whatever mode
    /// was passed.
    /// </summary>
    private readonly Notice? _refetch;
    /// <summary>
    /// Passed to every portal call, cancelled in FormClosing and disposed with the form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Not readonly because GoAsync swaps in the client returned by PortalSessions.Reset after the
    /// portal ends the session.
    /// </summary>
    private Core.Portal.GstPortalClient _portal;

    private readonly Panel _signIn = new() { AutoSize = true, Dock = DockStyle.Top };
    private readonly TextBox _user = new() { Width = 260 };
    private readonly TextBox _password = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly CheckBox _remember = new() { AutoSize = true, Text = "Remember the password on this PC (encrypted for your Windows user)" };
    private readonly PictureBox _captchaImage = new() { Size = new Size(180, 54), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
    private readonly LinkLabel _newCaptcha = new() { Text = "New captcha", AutoSize = true, Margin = new Padding(8, 18, 0, 0) };
    private readonly TextBox _captcha = new() { Width = 120, MaxLength = 10 };
    private readonly Button _go;
    private readonly Button _close = Theme.Secondary("Close");
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 8, 0, 4) };
    private readonly TextBox _notes = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 640, Height = 90,
        Visible = false, BackColor = Color.White,
    };

    /// <summary>
    /// Set only through SetBusy around GoAsync's work; it blocks a second click and makes closing
    /// ask for confirmation.
    /// </summary>
    private bool _busy;
    private readonly Mode _mode;
    private readonly CheckBox _alsoReturns = new()
    {
        AutoSize = true, Checked = true, Margin = new Padding(0, 6, 0, 0),
        Text = "Also sync returns (this and last financial year) for Risk Radar, Returns and Purchases vs GSTR-2B",
    };

    public enum Mode { CheckNotices, Refetch, SyncReturns }

    /// <summary>True when the dialog changed the register (new notices, returns synced).</summary>
    public bool Changed { get; private set; }

    public PortalDialog(Practice practice, ClientProfile client, Notice? refetch = null, Mode mode = Mode.CheckNotices)
    {
        _p = practice;
        _client = client;
        _refetch = refetch;
        // For example, a refetch notice passed together with Mode.SyncReturns still gives Refetch.
        _mode = refetch is not null ? Mode.Refetch : mode;
        _portal = _p.PortalSessions.Get(client.Gstin);

        Theme.StyleDialog(this, refetch is null ? $"GST portal · {client.LegalName}" : $"Download again · {refetch.FormType} {refetch.ReferenceNo}");
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowOnly;
        Padding = new Padding(16);

        string goText = _mode switch { Mode.Refetch => "Sign in and download", Mode.SyncReturns => "Sign in and sync returns", _ => "Sign in and check for notices" };
        _go = Theme.Primary(goText);
        // Hidden in other modes, and its default Checked value is harmless there: Refetch returns
        // before it is read, and SyncReturns syncs regardless.
        _alsoReturns.Visible = _mode == Mode.CheckNotices;
        // Overrides the title StyleDialog set, which only distinguishes refetch from non-refetch.
        if (_mode == Mode.SyncReturns) Text = $"Sync returns · {client.LegalName}";

        Label intro = new()
        {
            AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 10),
            Text = $"{client.DisplayName} · {client.Gstin}\n" + (refetch is not null
                ? "Downloads the files this notice is missing from the GST portal."
                : _mode == Mode.SyncReturns
                ? "Reads this client's returns (this and last financial year) from the GST portal for Risk Radar, Returns and Purchases vs GSTR-2B."
                : "Reads \"Notices and Orders\" on the GST portal and brings every item in: new ones for staff to confirm, items older than 90 days and approval orders straight to Closed (with the reason). Nothing is marked as read on the portal."),
        };

        TableLayoutPanel grid = new() { AutoSize = true, ColumnCount = 2 };
        Field("Portal username", _user);
        Field("Password", _password);
        // An empty label fills the caption column so the checkbox sits under the input fields in
        // the second column.
        grid.Controls.Add(new Label());
        grid.Controls.Add(_remember);
        FlowLayoutPanel captcha = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        captcha.Controls.AddRange([_captchaImage, _newCaptcha]);
        Field("Captcha", captcha);
        Field("Type the captcha", _captcha);
        Label warn = new()
        {
            AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = Theme.Gold, Margin = new Padding(0, 6, 0, 0),
            Text = "Check the username and password before signing in: three wrong attempts lock the client's portal account. GST Guard never retries a sign-in by itself.",
        };
        _signIn.Controls.Add(new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Controls = { grid, warn } });

        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([_close, _go]);

        Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Controls = { intro, _signIn, _alsoReturns, _status, _notes, buttons },
        });

        _go.Click += async (_, _) => await GoAsync();
        _newCaptcha.LinkClicked += async (_, _) => await LoadCaptchaAsync();
        _close.Click += (_, _) => Close();
        // Enter runs Go; Escape closes through FormClosing, so a running read still asks before
        // stopping.
        AcceptButton = _go;
        CancelButton = _close;

        var login = _p.PortalLogins.Get(client.Gstin);
        _user.Text = login?.Username ?? "";
        _password.Text = login?.Password ?? "";
        // Ticked only when a password was saved; a saved username alone leaves it unticked.
        _remember.Checked = login?.Password is not null;

        // With a live session, no captcha is fetched and the sign-in panel is hidden. Focus goes
        // to the first empty field among username and password, otherwise to the captcha box.
        Shown += async (_, _) =>
        {
            if (_p.PortalSessions.Live(client.Gstin) is not null)
            {
                _signIn.Visible = false;
                _go.Text = GoText(again: false);
                Say($"Signed in to the portal as {_portal.Username}.", Theme.Navy);
            }
            else
            {
                await LoadCaptchaAsync();
            }
            (string.IsNullOrEmpty(_user.Text) ? _user : string.IsNullOrEmpty(_password.Text) ? _password : _captcha).Focus();
        };

        FormClosing += (_, e) =>
        {
            // Answering No cancels the close and leaves the operation running; any other path
            // cancels the token so in-flight portal calls stop.
            if (_busy && MessageBox.Show(this, "The portal is still being read. Stop it?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _cts.Cancel();
        };

        // Caption and control, added to the two-column grid.
        void Field(string caption, Control c)
        {
            grid.Controls.Add(Theme.Caption(caption));
            grid.Controls.Add(c);
        }
    }

    private async Task LoadCaptchaAsync()
    {
        // The old image is disposed before it is replaced, and the typed answer is cleared because
        // it cannot match a new captcha.
        _captchaImage.Image?.Dispose();
        _captchaImage.Image = null;
        _captcha.Text = "";
        try
        {
            byte[] bytes = await _portal.GetCaptchaAsync(_cts.Token);
            // Image.FromStream throws ArgumentException for bytes that are not a readable image,
            // which is handled below; cancellation is ignored because it only happens on close.
            _captchaImage.Image = Image.FromStream(new MemoryStream(bytes));
        }
        catch (Core.Portal.PortalException ex) { Say(ex.Message, Theme.Danger); }
        catch (OperationCanceledException) { }
        catch (ArgumentException) { Say("The captcha image could not be shown. Click \"New captcha\".", Theme.Danger); }
    }

    private async Task GoAsync()
    {
        if (_busy) return;
        // Fields are checked only when no session is live; with a live session, empty fields are
        // fine and the work starts at once.
        if (_p.PortalSessions.Live(_client.Gstin) is null)
        {
            // The username is trimmed for this check, but the password is not, matching the login
            // call, which sends the password exactly as typed.
            if (_user.Text.Trim().Length == 0 || _password.Text.Length == 0)
            {
                Say("Enter the client's portal username and password.", Theme.Danger);
                return;
            }
            if (_captcha.Text.Trim().Length == 0)
            {
                Say("Type the captcha shown.", Theme.Danger);
                _captcha.Focus();
                return;
            }
        }

        SetBusy(true);
        try
        {
            // A refused sign-in returns here; finally still clears the busy state.
            if (_p.PortalSessions.Live(_client.Gstin) is null && !await SignInAsync())
                return;

            if (_mode == Mode.Refetch)
            {
                await RefetchAsync();
                return;
            }
            if (_mode == Mode.CheckNotices) await CheckAsync();
            // A PortalException thrown by CheckAsync skips the returns sync, because control jumps
            // to the catch.
            if (_mode == Mode.SyncReturns || _alsoReturns.Checked) await SyncReturnsAsync();
        }
        catch (Core.Portal.PortalSessionExpiredException)
        {
            // The new client replaces the field so the captcha and the next login use a fresh
            // session.
            _portal = _p.PortalSessions.Reset(_client.Gstin);
            _signIn.Visible = true;
            Say("The GST portal ended the session. Sign in again.", Theme.Danger);
            await LoadCaptchaAsync();
        }
        catch (Core.Portal.PortalException ex) { Say(ex.Message, Theme.Danger); }
        catch (OperationCanceledException) { }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task<bool> SignInAsync()
    {
        Say("Signing in to the GST portal…", Theme.Navy);
        var result = await _portal.LoginAsync(_user.Text.Trim(), _password.Text, _captcha.Text.Trim(), _cts.Token);
        // Both outcomes are audited, with the portal error code or an empty string.
        _p.Audit.Write(_p.Actor, result.Ok ? "portal.signin" : "portal.signin_refused", "client", _client.Gstin, result.ErrorCode ?? "");
        if (!result.Ok)
        {
            Say(result.Message, Theme.Danger);
            // A failed attempt uses up the captcha, so a new one is loaded and focus moves to the
            // field the status points at. No retry is made, because repeated wrong attempts lock
            // the account.
            await LoadCaptchaAsync();
            if (result.Status == Core.Portal.PortalLoginStatus.InvalidCaptcha) _captcha.Focus();
            else if (result.Status == Core.Portal.PortalLoginStatus.InvalidCredentials) _password.Focus();
            return false;
        }

        // Saved only after a successful login; the remember flag decides how the password is kept.
        _p.PortalLogins.Save(_client.Gstin, _user.Text, _password.Text, _remember.Checked);
        _signIn.Visible = false;
        // After signing in, the button offers a repeat, such as "Check again", since the session
        // now stays live.
        _go.Text = GoText(again: true);
        return true;
    }

    private string GoText(bool again) => _mode switch
    {
        Mode.Refetch => "Download",
        Mode.SyncReturns => again ? "Sync again" : "Sync returns",
        _ => again ? "Check again" : "Check for notices",
    };

    private async Task SyncReturnsAsync()
    {
        // In CheckNotices the notice summary is kept above the returns text, for example "3
        // new.\n\nSyncing returns…".
        string before = _status.Text;
        Say((_mode == Mode.CheckNotices ? before + "\n\n" : "") + "Syncing returns (filing status, GSTR-3B, GSTR-1/2B figures, GSTR-2B invoices)…", Theme.Navy);
        var runs = await _p.ReturnsSync.SyncRecentAsync(_client.Gstin, _portal, _p.Actor, _cts.Token);
        // Turned into the exception so GoAsync's handler shows sign-in again, as it does for
        // CheckAsync.
        if (runs.Any(r => r.Status == "session_expired")) throw new Core.Portal.PortalSessionExpiredException("signed out");
        // One sentence per financial year, joined by two spaces; any status other than ok or
        // partial shows the run's error.
        string summary = string.Join("  ", runs.Select(r => r.Status switch
        {
            "ok" => $"FY {r.Fy}: returns synced ({r.Periods} months).",
            "partial" => $"FY {r.Fy}: synced, {r.Notes.Count} note(s) in the client's returns history.",
            _ => $"FY {r.Fy}: {r.Error}",
        }));
        Say((_mode == Mode.CheckNotices ? before + "\n\n" : "") + summary,
            runs.Any(r => r.Status is "failed" or "busy") ? Theme.Danger : Theme.Navy);
        // Set even when every run failed.
        Changed = true;
    }

    private async Task CheckAsync()
    {
        Say("Reading Notices and Orders on the portal… (a few PDFs can take a minute)", Theme.Navy);
        var result = await _p.Portal.CheckAsync(_client.Gstin, _portal, _p.Actor, _cts.Token);
        // Statuses are compared as literal strings, and an expired session is rethrown for GoAsync
        // to handle.
        if (result.Status == "session_expired")
            throw new Core.Portal.PortalSessionExpiredException(result.Error);

        Say(result.Summary, result.Status is "failed" or "busy" ? Theme.Danger : Theme.Navy);
        _notes.Text = string.Join(Environment.NewLine + Environment.NewLine, result.Notes);
        _notes.Visible = result.Notes.Count > 0;
        // Any positive count marks a change, for example 0 imported and 2 added closed gives 2, so
        // Changed is true.
        if (result.Imported + result.AddedClosed + result.Linked + result.Refetched > 0) Changed = true;
    }

    private async Task RefetchAsync()
    {
        Say("Downloading from the portal…", Theme.Navy);
        // Returns the number of files filed and a description of each file not downloaded.
        var (got, missing) = await _p.Portal.RefetchAsync(_refetch!, _portal, _p.Actor, _cts.Token);
        if (got > 0) Changed = true;
        // Three outcomes: nothing missing and none fetched, all fetched, or some missing, which
        // shows in red.
        Say(missing.Count == 0
                ? (got == 0 ? "Nothing was missing: this notice already has every file the portal has." : $"{got} file(s) downloaded and filed with the notice.")
                : $"{got} file(s) downloaded. Not downloaded: {string.Join("; ", missing)}",
            missing.Count == 0 ? Theme.Navy : Theme.Danger);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The captcha link is disabled too, so the captcha cannot change during sign-in. Close
        // stays enabled and is guarded by FormClosing.
        _go.Enabled = _newCaptcha.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void Say(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is disposed only on explicit disposal, after FormClosing has already
        // cancelled it.
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
