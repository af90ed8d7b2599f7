/*
 * A modal dialog lets the user keep data on this computer or in a shared folder, checks the
 * choice, can copy existing data to the new place, and saves the result in the given settings. The
 * constructor builds the layout and sets the radio buttons from the settings. SyncEnabled turns
 * the path box and Browse button on only when the shared option is chosen. Accept runs on OK: it
 * normalises and checks the path, asks about paths that look local, offers a copy when the data
 * root changes, and only then saves the settings and closes with OK. Every early return leaves the
 * dialog open and the settings unchanged.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.App.Forms;

/// <summary>Where GST Guard keeps its data: this computer only, or a shared folder for several PCs.</summary>
internal sealed class DataFolderDialog : Form
{
    private readonly AppSettings _settings;
    private readonly RadioButton _local = new() { Text = "This computer only (every Windows user on it shares the data, e.g. on a VM)", AutoSize = true };
    private readonly RadioButton _shared = new() { Text = "A shared folder on the office network (several PCs)", AutoSize = true };
    private readonly TextBox _folder = new() { Width = 380 };
    private readonly Button _browse = Theme.Secondary("Browse…");
    private readonly Label _error = new() { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new Size(500, 0) };

    public DataFolderDialog(AppSettings settings, bool firstRun)
    {
        _settings = settings;
        Theme.StyleDialog(this, firstRun ? "Welcome to GST Guard" : "Data folder");
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var intro = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Text = "Where should GST Guard keep the practice's clients and notices?\n\n"
                 + "If more than one PC will use GST Guard, pick a shared folder on the office network "
                 + "(for example \\\\OFFICE-PC\\GST) and point every PC at the same folder. The data stays "
                 + "in your office; nothing is sent to Evraria."
        };

        _folder.Text = settings.SharedFolder;
        // An empty SharedFolder means local storage, so any non-empty value starts on the shared
        // option.
        _shared.Checked = settings.SharedFolder.Length > 0;
        _local.Checked = !_shared.Checked;
        // Only _local is hooked, because unchecking one of the two radio buttons checks the other
        // and raises this handler either way.
        _local.CheckedChanged += (_, _) => SyncEnabled();
        _browse.Click += (_, _) => Browse();

        var folderRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(22, 0, 0, 0),
            Controls = { _folder, _browse }
        };

        var ok = Theme.Primary(firstRun ? "Start" : "Save");
        var cancel = Theme.Secondary("Cancel");
        // Cancel closes the dialog through its DialogResult. OK has none, so the dialog stays open
        // until Accept sets DialogResult itself.
        cancel.DialogResult = DialogResult.Cancel;
        ok.Click += (_, _) => Accept();
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Controls = { ok, cancel }
        };

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        foreach (var child in new Control[] { intro, _local, _shared, folderRow, _error, buttons })
        {
            // folderRow keeps its 22-pixel left indent so it sits under the shared option. The
            // other controls get even vertical spacing.
            child.Margin = child == folderRow ? folderRow.Margin : new Padding(0, 6, 0, 6);
            layout.Controls.Add(child);
        }
        Controls.Add(layout);

        // Sets the starting enabled state, since the handler only runs on later changes.
        SyncEnabled();
    }

    private void SyncEnabled() => _folder.Enabled = _browse.Enabled = _shared.Checked;

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Pick the shared folder on the office network",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The chosen path goes through ToNetworkPath before it is shown, as Accept also does.
            _folder.Text = SharedFolder.ToNetworkPath(dialog.SelectedPath);
        }
    }

    private void Accept()
    {
        _error.Text = "";
        // The local choice is stored as an empty string, which the constructor reads back as
        // local.
        var folder = _shared.Checked ? SharedFolder.ToNetworkPath(_folder.Text) : "";

        if (_shared.Checked)
        {
            // Check returns a message when the folder can't be used, or null when it can. The
            // message is shown in _error.
            var problem = SharedFolder.Check(folder, _settings.LocalDataDirectory);
            if (problem is not null)
            {
                _error.Text = problem;
                return;
            }
            // A path not starting with \\ is treated as a folder on this PC. Answering No or
            // closing the box returns without saving.
            if (!folder.StartsWith(@"\\") && MessageBox.Show(this,
                    $"{folder} is a folder on this PC, not a network path. Other PCs can only use it if it is shared "
                    + "and they point at its network path (\\\\THIS-PC\\…).\n\nUse it anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }

        // oldPaths come from the settings as still saved. newPaths keep the same local and machine
        // directories and use the new folder, so comparing Root shows whether the data location
        // changes.
        var oldPaths = _settings.CreatePaths();
        var newPaths = new DataPaths(_settings.LocalDataDirectory, folder, _settings.MachineDataDirectory);
        // The copy is offered only once setup is done, the roots differ ignoring case, and the old
        // root exists. On first run nothing is copied.
        if (_settings.SetupDone && !string.Equals(oldPaths.Root, newPaths.Root, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(oldPaths.Root))
        {
            var choice = MessageBox.Show(this,
                $"Copy the clients and notices from\n{oldPaths.Root}\nto\n{newPaths.Root}?\n\n"
                + "Newer files are never overwritten and the client lists are merged.",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel stops without saving. No switches location without copying.
            if (choice == DialogResult.Cancel) return;
            if (choice == DialogResult.Yes)
            {
                try
                {
                    Cursor = Cursors.WaitCursor;
                    newPaths.EnsureRoot();
                    var copied = SharedFolder.CopyData(oldPaths, newPaths);
                    MessageBox.Show(this, $"{copied} file(s) copied.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // If copying fails, the error is shown and nothing is saved, so the old
                    // location stays in use.
                    _error.Text = "Copying failed: " + ex.Message;
                    return;
                }
                finally { Cursor = Cursors.Default; }
            }
        }

        _settings.SharedFolder = folder;
        _settings.SetupDone = true;
        _settings.Save();
        DialogResult = DialogResult.OK;
    }
}
