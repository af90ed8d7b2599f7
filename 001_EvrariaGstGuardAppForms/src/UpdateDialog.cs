/*
 * Shows an available update and, on request, downloads it and hands it to msiexec before exiting
 * the app. The constructor lays out the version line, the optional required-update warning, the
 * notes, a hidden progress bar, a status label and the two buttons. InstallAsync runs the download
 * on the thread pool, reports progress back to the bar and status label, and restores the buttons
 * if the download fails. The Later button, and any other way of closing the window, signals one
 * shared cancellation source, so a download in flight is abandoned.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evraria.GstGuard.Core.Licensing;

namespace Evraria.GstGuard.App.Forms
{
    /// <summary>
    /// The update prompt: what's new, the download size, then a progress bar while the installer is
    /// fetched and checked. One button to install; "Later" closes the dialog. A required update says so.
    /// </summary>
    internal sealed class UpdateDialog : Form
    {
        private readonly Updates _updates;
        private readonly UpdateInfo _info;
        private readonly SmoothBar _bar = new SmoothBar { Width = 480, Height = 10, Visible = false, Margin = new Padding(0, 6, 0, 4) };
        private readonly Label _status = new Label { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new System.Drawing.Size(480, 0), Margin = new Padding(0, 4, 0, 0) };
        private readonly Button _install = Theme.Primary("Download and install");
        private readonly Button _later = Theme.Secondary("Later");
        /// <summary>
        /// Both close paths share this source: Later cancels it, and FormClosed cancels it again
        /// and disposes it once the window is gone.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts = new();

        public UpdateDialog(Updates updates, UpdateInfo info)
        {
            _updates = updates;
            _info = info;
            Theme.StyleDialog(this, "Update GST Guard");
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(24, 20, 24, 16) };
            body.Controls.Add(new Label { Text = "GST Guard " + info.Version + " is available", Font = new System.Drawing.Font("Segoe UI Semibold", 13f), ForeColor = Theme.Navy, AutoSize = true });
            // Each part is added only when present, and the size is shown in binary megabytes with
            // at most one decimal, so 5,767,168 bytes reads "5.5 MB download".
            body.Controls.Add(new Label { Text = "You have " + Updates.Current
                + (info.ReleasedAtUtc is { } released ? "  ·  released " + released.ToLocalTime().ToString("dd MMM yyyy") : "")
                + (info.SizeBytes > 0 ? $"  ·  {info.SizeBytes / 1024.0 / 1024.0:0.#} MB download" : ""), ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 4, 0, 12) });

            if (info.Mandatory)
                body.Controls.Add(new Label { Text = "This update is required. Please install it now.", ForeColor = Theme.Danger, Font = Theme.Bold, AutoSize = true, Margin = new Padding(0, 0, 0, 10) });

            if (info.Notes.Count > 0)
            {
                body.Controls.Add(new Label { Text = "WHAT'S NEW", Font = new System.Drawing.Font("Segoe UI Semibold", 8f), ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
                foreach (var note in info.Notes)
                    body.Controls.Add(new Label { Text = "•  " + note, ForeColor = Theme.Navy, AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0), Margin = new Padding(0, 2, 0, 2), UseMnemonic = false });
            }

            body.Controls.Add(new Label { Text = "GST Guard closes while the update installs (Windows asks for permission). "
                + "Your data folder, settings and licence stay as they are. Others in the office update on their own PCs.",
                ForeColor = Theme.Muted, AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0), Margin = new Padding(0, 14, 0, 6) });

            body.Controls.Add(_bar);
            body.Controls.Add(_status);

            var foot = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = false, Size = new System.Drawing.Size(480, 46), Margin = new Padding(0, 14, 0, 0) };
            foot.Controls.AddRange(new Control[] { _install, _later });
            body.Controls.Add(foot);
            Controls.Add(body);

            // The async lambda lets the UI thread keep running while the download is awaited, so
            // the Cancel button and the progress updates still respond.
            _install.Click += async (_, _) => await InstallAsync();
            _later.Click += (_, _) => { _cts.Cancel(); Close(); };
            // Closing the window any other way cancels a running download too.
            FormClosed += (_, _) => { _cts.Cancel(); _cts.Dispose(); };
        }

        /// <summary>
        /// Relabels Later as Cancel for the length of the download, and puts it back to Later only
        /// on failure, because a successful run closes the dialog.
        /// </summary>
        private async Task InstallAsync()
        {
            _install.Enabled = false;
            _later.Text = "Cancel";
            _bar.Visible = true;
            _bar.Value = 0;
            _status.ForeColor = Theme.Muted;
            _status.Text = "Downloading…";

            try
            {
                // The Progress is created on the UI thread and captures its context, so this
                // callback can touch the controls even though reports come from the thread pool.
                // With p = 0.42 the status reads "Downloading…  42 %".
                var progress = new Progress<double>(p =>
                {
                    _bar.Value = p;
                    _bar.Phase += 0.04;
                    _status.Text = $"Downloading…  {p * 100:0} %";
                });
                // Task.Run with an async lambda hands back the inner task, so this awaits the
                // download itself; the code after it resumes on the UI thread.
                var installer = await Task.Run(() => _updates.DownloadAsync(_info, progress, _cts.Token));
                _bar.Value = 1;
                _status.Text = "Downloaded and checked. Starting the installer…";

                // Hand over to msiexec and exit so the installer can replace the app.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/i \"{installer}\"") { UseShellExecute = true });
                // The order matters: the installer is launched first, then the dialog reports OK
                // and closes, and then the whole application exits so msiexec can replace its
                // files.
                DialogResult = DialogResult.OK;
                Close();
                Application.Exit();
            }
            catch (OperationCanceledException) { /* closed while downloading — nothing to report */ }
            catch (Exception ex)
            {
                // On failure the bar is hidden and Install is re-enabled as "Try again", which
                // runs InstallAsync again with the same cancellation source.
                _bar.Visible = false;
                _status.ForeColor = Theme.Danger;
                // InvalidOperationException messages are shown as they are; any other error gets a
                // generic prefix in front of its message.
                _status.Text = ex is InvalidOperationException ? ex.Message : "The update couldn't be downloaded: " + ex.Message;
                _install.Enabled = true;
                _install.Text = "Try again";
                _later.Text = "Later";
            }
        }
    }
}
