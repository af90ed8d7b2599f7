/*
 * Asks for a voucher code, practice name and email, sends them with this PC's fingerprint to the
 * licensing client off the UI thread, then parses the returned licence and checks it against the
 * same fingerprint and today's date. Only a licence whose Check returns Valid is saved to the
 * store and exposed through Licence, and only then is DialogResult set to OK. Every other path
 * leaves the dialog open with a message in the error label. The secondary button cancels, which
 * the caller takes as giving up.
 */
using System.Text.Json;
using Evraria.GstGuard.Core.Licensing;

namespace Evraria.GstGuard.App.Forms;

/// <summary>Ask for a voucher code and activate it; closes with DialogResult.OK on success.</summary>
internal sealed class ActivationDialog : Form
{
    private readonly LicensingClient _client;
    private readonly LicenceStore _store;
    private readonly string _fingerprint;

    /// <summary>
    /// Null until an activation passes Check; the caller reads it only after ShowDialog returns OK.
    /// </summary>
    public Licence? Licence { get; private set; }

    /// <summary>
    /// Upper casing is applied as the user types, so the code reaches Acquire in capitals; it is
    /// not trimmed before sending.
    /// </summary>
    private readonly TextBox _voucher = new() { Width = 300, CharacterCasing = CharacterCasing.Upper, PlaceholderText = "GGRD-…" };
    private readonly TextBox _practice = new() { Width = 300 };
    private readonly TextBox _email = new() { Width = 300 };
    /// <summary>
    /// A maximum width of 460 with height 0 lets long messages wrap and grow downward instead of
    /// widening the auto-sized dialog.
    /// </summary>
    private readonly Label _error = new() { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new Size(460, 0) };
    private readonly Button _ok = Theme.Primary("Activate");

    public ActivationDialog(LicensingClient client, LicenceStore store, string fingerprint,
                            string? reason, Licence? previous)
    {
        _client = client;
        _store = store;
        _fingerprint = fingerprint;
        Theme.StyleDialog(this, "Activate GST Guard");
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // A caller-supplied reason goes first, followed by a blank line; for a first activation
        // the reason is null and only the instructions show.
        var heading = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Text = (reason != null ? reason + "\n\n" : "") +
                   "Enter the voucher code from Evraria. Each PC activates once; the plan sets " +
                   "how many clients the practice can add and how many people can use GST Guard at the same time.",
        };

        // Prefilled from the previous licence, if there is one, so a renewal only needs a new
        // voucher.
        _practice.Text = previous?.CustomerName ?? "";
        _email.Text = previous?.CustomerEmail ?? "";

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        foreach (var (label, box) in new[] {
            ("Voucher code", (Control)_voucher),
            ("Practice name", _practice),
            ("Email", _email) })
        {
            grid.Controls.Add(Theme.Caption(label));
            grid.Controls.Add(box);
        }

        var cancel = Theme.Secondary("Close GST Guard");
        cancel.DialogResult = DialogResult.Cancel;
        // The lambda is async void, so an exception thrown by ActivateAsync is raised on the UI
        // thread rather than returned.
        _ok.Click += async (_, _) => await ActivateAsync();
        // Enter runs Activate and Esc presses the cancel button, whose DialogResult.Cancel closes
        // the dialog.
        AcceptButton = _ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { _ok, cancel });

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        foreach (var c in new Control[] { heading, grid, _error, buttons }) layout.Controls.Add(c);
        Controls.Add(layout);
    }

    private async Task ActivateAsync()
    {
        _error.Text = "";
        // Emptiness is tested on trimmed text, but the untrimmed values are what Acquire receives.
        if (_voucher.Text.Trim().Length == 0 || _practice.Text.Trim().Length == 0 || _email.Text.Trim().Length == 0)
        {
            _error.Text = "Fill in all three fields.";
            return;
        }

        // Disabling the button stops another click or Enter from starting a second request while
        // one is still running.
        _ok.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // Acquire blocks, so it runs on a pool thread; the await resumes on the UI thread,
            // where the controls may be changed again.
            var answer = await Task.Run(() => _client.Acquire(
                _voucher.Text, _practice.Text, _email.Text, _fingerprint));
            if (!answer.Ok)
            {
                _error.Text = answer.Message ?? "Activation failed.";
                return;
            }

            // A missing body or licence node becomes an empty string; if Parse gives null, status
            // falls back to Damaged.
            var licence = Licence.Parse(answer.Body?["licence"]?.ToJsonString() ?? "");
            // The answer is checked with the same fingerprint and the local date, so a licence
            // issued for another PC or already ended is refused here rather than saved.
            var status = licence?.Check(_fingerprint, DateOnly.FromDateTime(DateTime.Today),
                             "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzQbfi3lGQUfH/GZBdHIRI247PbVlqYvjbN/8X64G3w3rLtvMHgYxJ0nZo9YwOYmLEGc7M+wqIvF500vKzRdVNG/o4agGtWLXFAs5hXQ8AWAAfZdNcFEhyVijdW6nSqO/izMKrDTDn7yzZzB4viUWRzR7BtRts1CdagU4tqU7Fa0m1OqY9nFho+UhiA4hXoQDrQWxy8srxjyOAR7YEEnaw1Wym0JTN0Oe03vt+cMgla9bAba6majBVhjZmf9eJpwgfh8Itf13VAqQv5LPEznY+fjVeKEbavnDQFp96/YDaFoVdcrzZmUlYKw5Z9Wr6HvVHN+TSyMyCAkctemrbZpt0wIDAQAB")
                         ?? LicenceStatus.Damaged;
            if (licence == null || status != LicenceStatus.Valid)
            {
                _error.Text = $"The licence server's answer could not be verified ({status}). Please contact Evraria.";
                return;
            }

            // Saving happens only after Check passed, so the store never receives an answer that
            // failed verification.
            _store.Save(licence);
            Licence = licence;
            // Setting DialogResult closes the modal dialog; the finally block still runs
            // afterwards.
            DialogResult = DialogResult.OK;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the user can correct the fields
            // and try again.
            _ok.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
