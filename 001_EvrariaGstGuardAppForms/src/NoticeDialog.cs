/*
 * Runs one modal WinForms dialog that adds a new notice or edits a stored one. AddNew builds a
 * fresh Notice, while Edit first takes the editing lease and re-reads the notice. The constructor
 * then lays out the controls and fills them from that single Notice instance. An AI reading of an
 * attached document writes into the controls and straight into a few notice properties. Accept
 * copies every control back into the same instance, creates or saves it with the lease, writes
 * audit entries and stores any pending document. The lease is released when the form closes.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// One dialog for adding and editing a notice, with its documents attached. A bad date on a notice
/// is shown, not thrown away.
/// </summary>
internal sealed class NoticeDialog : Form
{
    /// <summary>An amount box for whole rupees, with thousands grouped.</summary>
    private static NumericUpDown Amount()
    {
        // Minimum stays at the NumericUpDown default of 0, so the box takes whole amounts from 0
        // to 999,999,999,999, shown with grouping separators.
        var n = new NumericUpDown { Width = 150, Maximum = 999999999999m, DecimalPlaces = 0, ThousandsSeparator = true };
        n.TextAlign = HorizontalAlignment.Right;
        return n;
    }

    private readonly Practice _practice;
    /// <summary>
    /// The single working copy that Fill reads from and that the AI reading and Accept write into
    /// in place.
    /// </summary>
    private readonly Notice _notice;
    private readonly bool _isNew;
    /// <summary>
    /// Null for a new notice. Otherwise it is the lease taken in Edit, passed to Save and AddFile,
    /// and disposed when the form closes.
    /// </summary>
    private readonly LeaseLockHandle? _held;

    private readonly ComboBox _client = new() { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _form = new() { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _status = new() { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _reference = new() { Width = 240 };
    private readonly TextBox _din = new() { Width = 240 };
    /// <summary>
    /// ShowCheckBox turns the picker into a nullable date through SetDate and GetDate, so an
    /// unticked box stands for no date.
    /// </summary>
    private readonly DateTimePicker _issued = new() { Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", ShowCheckBox = true };
    private readonly DateTimePicker _due = new() { Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", ShowCheckBox = true };
    private readonly Label _dueNote = new() { AutoSize = true, ForeColor = Theme.Gold };
    private readonly TextBox _section = new() { Width = 240 };
    private readonly TextBox _taxPeriod = new() { Width = 240 };
    private readonly TextBox _fy = new() { Width = 120 };
    private readonly TextBox _officer = new() { Width = 360 };
    private readonly TextBox _owner = new() { Width = 240 };
    private readonly NumericUpDown _tax = Amount();
    private readonly NumericUpDown _interest = Amount();
    private readonly NumericUpDown _penalty = Amount();
    private readonly TextBox _arn = new() { Width = 240 };
    private readonly DateTimePicker _filedOn = new() { Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", ShowCheckBox = true };
    private readonly TextBox _summary = new() { Width = 360, Height = 70, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _attachment = new() { AutoSize = true, ForeColor = Theme.Muted };
    private readonly Label _portalNotes = new()
    {
        AutoSize = true,
        ForeColor = Theme.Gold,
        MaximumSize = new Size(760, 0),
        Visible = false,
        Margin = new Padding(3, 0, 3, 8)
    };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Theme.Danger, MaximumSize = new Size(560, 0) };
    /// <summary>
    /// A file picked in this dialog but not stored yet. Accept adds it only after the notice itself
    /// has saved.
    /// </summary>
    private string? _attachPath;
    private readonly Button _read;
    /// <summary>
    /// The background colour for fields that the reading marks uncertain or that differ from the
    /// portal.
    /// </summary>
    private static readonly Color Uncertain = ColorTranslator.FromHtml("#fbf3df");

    private NoticeDialog(Practice practice, Notice notice, bool isNew, LeaseLockHandle? held)
    {
        _practice = practice;
        _notice = notice;
        _isNew = isNew;
        _held = held;
        _read = Theme.Secondary("Read with AI");

        // Trim drops the trailing space when the reference number is empty.
        Theme.StyleDialog(this, isNew ? "Add notice" : $"Notice {notice.FormType} {notice.ReferenceNo}".Trim());
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // Build must run first, because Fill selects items in the combo boxes that Build
        // populates. The handlers Build wires also fire while Fill sets values.
        Build();
        Fill(notice);

        // This releases the lease however the dialog closes, whether by save, cancel or the
        // window's close box.
        FormClosed += (_, _) => _held?.Dispose();
    }

    /// <summary>
    /// Shows the dialog to add a notice for the given client. Returns true when a notice was saved.
    /// </summary>
    public static bool AddNew(IWin32Window owner, Practice practice, string? gstin)
    {
        // The client box lists only active clients, so with none the notice could not be given a
        // client.
        if (practice.Clients.Active.Count == 0)
        {
            MessageBox.Show(owner, "Add the client first (Clients tab), then record its notice.", "GST Guard by Evraria");
            return false;
        }

        // The GSTIN becomes "" when none is passed. Pick then finds no match and leaves the client
        // box unselected instead of picking the first client.
        var notice = new Notice { Gstin = gstin ?? "", IssueDate = DateOnly.FromDateTime(DateTime.Today) };
        // A notice not yet stored has nothing to lock, so no lease is passed.
        using var dialog = new NoticeDialog(practice, notice, true, null);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Opens a notice for editing and takes the editing lease on it. A second person gets a message
    /// naming the holder instead of a silent overwrite.
    /// </summary>
    public static bool Edit(IWin32Window owner, Practice practice, Notice notice)
    {
        var held = practice.Notices.BeginEdit(notice);
        // Busy names the current holder. Any other failure is shown as an unreachable data
        // folder.
        if (!held.Acquired)
        {
            MessageBox.Show(owner,
                held.Outcome == LockOutcome.Busy
                    ? $"This notice is open on {held.Holder?.MachineName} by {held.Holder?.UserName}. Try again when they have closed it."
                    : "The shared data folder can't be reached. Check the office network and try again.",
                "GST Guard by Evraria", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // The dialog edits the copy fetched after the lease is held, not the instance the caller
        // passed in.
        var current = practice.Notices.Get(notice.Gstin, notice.Id);
        if (current is null)
        {
            // No dialog will be created to dispose the lease, so it is released here.
            held.Handle.Dispose();
            MessageBox.Show(owner, "This notice no longer exists on the data folder.", "GST Guard by Evraria");
            return false;
        }

        // Ownership of the lease passes to the dialog, which disposes it in its FormClosed
        // handler.
        using var dialog = new NoticeDialog(practice, current, false, held.Handle);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private void Build()
    {
        // Each item keeps the GSTIN as its code, which Pick and Accept use, and shows the legal
        // name beside it.
        foreach (var client in _practice.Clients.Active)
            _client.Items.Add(new Item(client.Gstin, $"{client.LegalName} · {client.Gstin}"));

        foreach (var type in NoticeTypes.All)
            _form.Items.Add(new Item(type.Code, $"{type.Code} · {type.Name}"));

        foreach (var (code, label) in NoticeStatus.All)
            _status.Items.Add(new Item(code, label));

        // These are wired before Fill runs, so filling the form and issue and due dates already
        // refreshes the due-date note.
        _form.SelectedIndexChanged += (_, _) => OnFormChanged();
        _issued.ValueChanged += (_, _) => ShowDueNote();
        _due.ValueChanged += (_, _) => ShowDueNote();

        // Fields lays out each caption and control side by side, one pair per row, so the order
        // here is the order on screen.
        var left = Fields(
            ("Client", _client),
            ("Notice form", _form),
            ("Reference no.", _reference),
            ("DIN", _din),
            ("Issue date", _issued),
            ("Due date", Pair(_due, _dueNote)),
            ("Section", _section),
            ("Tax period", _taxPeriod),
            ("Financial year", _fy),
            ("Officer", _officer));

        var right = Fields(
            ("Status", _status),
            ("Handled by", _owner),
            ("Tax (₹)", _tax),
            ("Interest (₹)", _interest),
            ("Penalty (₹)", _penalty),
            ("Reply ARN", _arn),
            ("Reply filed on", _filedOn),
            ("Summary", _summary));

        var columns = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        right.Margin = new Padding(24, 0, 0, 0);
        columns.Controls.AddRange([left, right]);

        var attach = Theme.Secondary(_isNew ? "Attach notice PDF…" : "Add document…");
        attach.Click += (_, _) => PickAttachment();
        _read.Click += async (_, _) => await ReadWithAiAsync();

        var attachStrip = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        attachStrip.Controls.AddRange([attach, _read, _attachment]);

        var save = Theme.Primary(_isNew ? "Add notice" : "Save");
        var cancel = Theme.Secondary(_isNew ? "Cancel" : "Close");
        // Only Cancel closes by itself. Save has no DialogResult, so the dialog stays open to show
        // errors until Accept sets OK.
        cancel.DialogResult = DialogResult.Cancel;

        save.Click += (_, _) => Accept();
        AcceptButton = save;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([save, cancel]);

        var shell = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        // The rows stack top to bottom in the order added: the portal banner, the two field
        // columns, the document strip, the error line, then the buttons.
        shell.Controls.Add(_portalNotes);
        shell.Controls.Add(columns);
        shell.Controls.Add(attachStrip);
        shell.Controls.Add(_error);
        shell.Controls.Add(buttons);
        Controls.Add(shell);
    }

    /// <summary>
    /// Each caption is added before its control, so a two-column table fills one label and control
    /// pair per row.
    /// </summary>
    private static TableLayoutPanel Fields(params (string Label, Control Control)[] rows)
    {
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        foreach (var (label, control) in rows)
        {
            table.Controls.Add(Theme.Caption(label));
            table.Controls.Add(control);
        }
        return table;
    }

    // The due date and its note share one row, so the row is a single control to label.
    private static Control Pair(Control a, Control b)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange([a, b]);
        return row;
    }

    private void Fill(Notice n)
    {
        Pick(_client, n.Gstin);
        // An existing notice keeps its client. Only a new one can choose.
        _client.Enabled = _isNew;
        Pick(_form, n.FormType);
        Pick(_status, n.Status);

        _reference.Text = n.ReferenceNo;
        _din.Text = n.Din;
        SetDate(_issued, n.IssueDate);
        SetDate(_due, n.DueDate);
        _section.Text = n.Section;
        _taxPeriod.Text = n.TaxPeriod;
        _fy.Text = n.FinancialYear;
        _officer.Text = n.Officer;
        // The current actor becomes the handler only for a new notice with no owner. An edited
        // notice shows its stored owner even when that is empty.
        _owner.Text = string.IsNullOrEmpty(n.Owner) && _isNew ? _practice.Actor ?? "" : n.Owner;

        _tax.Value = n.AmountTax;
        _interest.Value = n.AmountInterest;
        _penalty.Value = n.AmountPenalty;
        _arn.Text = n.ReplyArn;
        SetDate(_filedOn, n.ReplyFiledOn);
        _summary.Text = n.Summary;

        // Portal notices get a banner with their portal reference and one bullet per portal note.
        // For example, two notes show as two "• " lines under the reference.
        if (n.Source == "portal")
        {
            _portalNotes.Text = "From the GST portal (ref. " + n.PortalRef + ")." +
                (n.PortalNotes.Count > 0 ? "\n• " + string.Join("\n• ", n.PortalNotes) : "");
            _portalNotes.Visible = true;
        }

        _attachment.Text = n.Files.Count == 0
            ? "No documents yet."
            : $"{n.Files.Count} document(s): " + string.Join(", ", n.Files.Select(f => f.OriginalName));

        // Reading stays off until there is a pending file or a stored document to read.
        _read.Enabled = DocumentToRead() is not null;
        ShowDueNote();
    }

    private void OnFormChanged()
    {
        var type = NoticeTypes.Find(((Item?)_form.SelectedItem)?.Code);

        // A new notice takes the section of the chosen form type only while the section box is
        // empty, so text already typed is kept.
        if (type is not null && _isNew && string.IsNullOrWhiteSpace(_section.Text))
            _section.Text = type.Section;

        ShowDueNote();
    }

    /// <summary>
    /// Explains the due date: the default period saving will use when no due date is entered, or
    /// that a computed date needs checking against the notice.
    /// </summary>
    private void ShowDueNote()
    {
        var type = NoticeTypes.Find(((Item?)_form.SelectedItem)?.Code);

        _dueNote.Text = !_due.Checked && _issued.Checked && type is not null
            ? $"Not on the notice? Saving uses {type.TypicalDays} days (verify)."
            : _notice.DueDateSource == "computed" && _due.Checked
                ? "Computed, verify against the notice."
                : "";
    }

    /// <summary>
    /// Only one pending file is held. Picking again replaces the previous choice.
    /// </summary>
    private void PickAttachment()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "PDF and images|*.pdf;*.jpg;*.jpeg;*.png|All files|*.*"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        _attachPath = dialog.FileName;
        _attachment.Text = "To add on save: " + Path.GetFileName(dialog.FileName);
        _read.Enabled = true;
    }

    /// <summary>
    /// The document to read: the file picked in this dialog, else the saved notice PDF, falling
    /// back to the first saved document.
    /// </summary>
    private string? DocumentToRead()
    {
        if (_attachPath is not null)
            return _attachPath;

        // A stored file of kind "notice" is preferred. The first stored file is used only when
        // none has that kind.
        var file = _notice.Files.FirstOrDefault(f => f.Kind == "notice") ?? _notice.Files.FirstOrDefault();
        return file is null ? null : _practice.Notices.FilePath(_notice, file);
    }

    /// <summary>
    /// Reads the notice document on a worker thread and offers the reading in the fields. Nothing
    /// is saved: the user checks what was read, fixes it, and saves.
    /// </summary>
    private async Task ReadWithAiAsync()
    {
        var path = DocumentToRead();
        if (path is null)
        {
            _error.Text = "Attach the notice PDF or photo first.";
            return;
        }

        _error.Text = "";
        _read.Enabled = false;
        UseWaitCursor = true;
        var shown = _attachment.Text;
        _attachment.Text = "Reading the notice…";

        try
        {
            // The read runs off the UI thread. The code after the await resumes on the WinForms UI
            // thread, where it updates the controls.
            var read = await Task.Run(() => _practice.NoticeReader.Read(path));
            if (!read.Ok || read.Reading is null)
            {
                _error.Text = read.Message;
                return;
            }

            var reading = read.Reading;
            if (!reading.IsGstNotice)
            {
                _error.Text = "This doesn't look like a GST notice or order. Check the file, or enter the fields by hand.";
                return;
            }

            // Say so when the notice is addressed to someone other than this client.
            var remarks = "";
            if (reading.Gstin.Length > 0)
            {
                // The GSTIN read from the document is kept on the notice whether or not it matches
                // the client.
                _notice.GstinOnNotice = reading.Gstin;

                // Only a new notice can switch client, and only to a client that is not archived.
                // An edited notice just gets a remark when the GSTIN differs.
                var found = _isNew ? _practice.Clients.Find(reading.Gstin) : null;
                if (found is not null && !found.Archived)
                    Pick(_client, reading.Gstin);
                else if (_isNew)
                    remarks = " The GSTIN on the notice (" + reading.Gstin
                        + (reading.TaxpayerName.Length > 0 ? ", " + reading.TaxpayerName : "") + ") is not a client yet: add it on the Clients tab.";
                else if (reading.Gstin != _notice.Gstin)
                    remarks = " Note: the notice is addressed to " + reading.Gstin + ", not this client.";
            }

            // For a notice taken from the GST portal, the portal's values are kept and the fields
            // where the document differs are named.
            var fromPortal = _notice.Source == "portal";
            var differs = new HashSet<string>();

            // A portal notice keeps its form type unless it is "OTHER". For example, if the portal
            // says form A and the document reads form B, the box still shows A and "form_type" is
            // flagged.
            var known = fromPortal && _notice.FormType != "OTHER";
            if (known && reading.FormType != _notice.FormType)
                differs.Add("form_type");
            if (!known)
                Pick(_form, reading.FormType);

            if (fromPortal && _notice.ReferenceNo.Length > 0)
            {
                // Reference numbers are compared ignoring case, so a difference only in upper or
                // lower case is not flagged.
                if (reading.ReferenceNo.Length > 0 && !reading.ReferenceNo.Equals(_notice.ReferenceNo, StringComparison.OrdinalIgnoreCase))
                    differs.Add("reference_no");
            }
            else if (reading.ReferenceNo.Length > 0)
                _reference.Text = reading.ReferenceNo;

            // The DIN is taken from the document whenever one is read, even for portal notices.
            if (reading.Din.Length > 0)
                _din.Text = reading.Din;

            if (fromPortal && _notice.IssueDate is not null)
            {
                // The portal's issue date is kept. A different date read from the document is only
                // flagged.
                if (reading.IssueDate is not null && reading.IssueDate != _notice.IssueDate)
                    differs.Add("issue_date");
            }
            else if (reading.IssueDate is not null)
                SetDate(_issued, reading.IssueDate);

            // A portal due date is kept only while its source is still "portal". A date entered by
            // hand or computed gives way to the one read from the document. With none read, a date
            // entered by hand (saved so, or changed in this dialog) stays; any other is cleared.
            if (fromPortal && _notice.DueDateSource == "portal" && _notice.DueDate is not null)
            {
                if (reading.DueDate is not null && reading.DueDate != _notice.DueDate)
                    differs.Add("due_date");
            }
            else if (reading.DueDate is not null)
            {
                SetDate(_due, reading.DueDate);
                // Updating the notice here means Accept sees the entered date equal to the stored
                // one, so the source stays "notice" instead of becoming "manual".
                _notice.DueDate = reading.DueDate;
                _notice.DueDateSource = "notice";
            }
            else if (_notice.DueDateSource != "manual" && GetDate(_due) == _notice.DueDate)
                _due.Checked = false;

            // Unlike the reference and DIN, these four boxes are overwritten even when the
            // document gave an empty value.
            _section.Text = reading.Section;
            _taxPeriod.Text = reading.TaxPeriod;
            _fy.Text = reading.FinancialYear;
            _officer.Text = reading.Officer;

            // A figure that does not fit the box is capped at its maximum.
            _tax.Value = Math.Min(_tax.Maximum, reading.AmountTax);
            _interest.Value = Math.Min(_interest.Maximum, reading.AmountInterest);
            _penalty.Value = Math.Min(_penalty.Maximum, reading.AmountPenalty);

            var summary = reading.Summary;
            // Time-limit wording that could not be turned into a date is kept in the summary so it
            // is not lost.
            if (reading.DueDate is null && reading.DueDateText.Length > 0)
                summary += "\r\nTime limit on the notice: \"" + reading.DueDateText + "\".";
            if (reading.DocumentsRequested.Count > 0)
                summary += "\r\nDocuments asked for: " + string.Join("; ", reading.DocumentsRequested) + ".";
            _summary.Text = summary.Trim();

            // The issues have no control of their own. They go straight onto the notice and are
            // stored when it saves.
            _notice.Issues = reading.Issues;

            // Only a notice still at "received" moves to "parsed". Any later status is left as it
            // is.
            if (_status.SelectedItem is Item currentStatus && currentStatus.Code == "received")
                Pick(_status, "parsed");

            // The keys are the names used in the reading's Uncertain list and in the differs set.
            var fields = new Dictionary<string, Control>
            {
                ["form_type"] = _form, ["reference_no"] = _reference, ["din"] = _din, ["issue_date"] = _issued,
                ["due_date"] = _due, ["section"] = _section, ["tax_period"] = _taxPeriod,
                ["financial_year"] = _fy, ["officer"] = _officer, ["amount_tax"] = _tax,
                ["amount_interest"] = _interest, ["amount_penalty"] = _penalty,
                ["gstin"] = _client, ["summary"] = _summary
            };
            foreach (var (name, control) in fields)
                control.BackColor = reading.Uncertain.Contains(name) || differs.Contains(name) ? Uncertain : SystemColors.Window;

            if (differs.Count > 0)
                remarks += " The notice differs from the GST portal on: " + string.Join(", ", differs.Select(d => d.Replace('_', ' '))) + ". The portal's values are kept; check them against the document.";

            _attachment.Text = $"Read {reading.Pages} page(s): {reading.Issues.Count} issue(s). Check every field, especially the shaded ones, then Save."
                + (read.QuotaLimit is int limit ? $" ({read.QuotaUsed} of {limit} pages used this month.)" : "");

            if (remarks.Length > 0)
                _error.Text = remarks.Trim();

            // A new notice has no id yet, so the audit entry records "(new)".
            _practice.Audit.Write(_practice.Actor, "notice.read", "notice", _isNew ? "(new)" : _notice.Id, $"{reading.FormType} {reading.Pages} page(s)");
        }
        finally
        {
            // Runs on every exit, including the early returns, so the button and cursor are always
            // restored, and after a failed read the line shows what it showed before.
            _read.Enabled = true;
            UseWaitCursor = false;
            // Only the progress message is replaced. A successful read has already put its summary
            // there, and that text is kept.
            if (_attachment.Text == "Reading the notice…") _attachment.Text = shown;
        }
    }

    /// <summary>
    /// Copies every control into the working notice before storing it. On failure the dialog stays
    /// open with the message.
    /// </summary>
    private void Accept()
    {
        _error.Text = "";

        var n = _notice;
        n.Gstin = ((Item?)_client.SelectedItem)?.Code ?? "";
        n.FormType = ((Item?)_form.SelectedItem)?.Code ?? "";
        var oldStatus = n.Status;
        // A notice with no status selected is stored as "received".
        n.Status = ((Item?)_status.SelectedItem)?.Code ?? "received";
        n.ReferenceNo = _reference.Text.Trim();
        n.Din = _din.Text.Trim();
        n.IssueDate = GetDate(_issued);

        var entered = GetDate(_due);
        var type = NoticeTypes.Find(n.FormType);

        // When no due date is ticked but the issue date and form type are known, the due date is
        // computed. For example, 10-01 plus 30 typical days gives 09-02, with source "computed".
        if (entered is null && n.IssueDate is { } issued && type is not null)
        {
            n.DueDate = issued.AddDays(type.TypicalDays);
            n.DueDateSource = "computed";
        }
        else
        {
            // The source becomes "manual" only when the entered date differs from the stored one.
            // An unchanged portal, notice or computed date keeps its source.
            if (entered != n.DueDate)
                n.DueDateSource = "manual";
            n.DueDate = entered;
        }

        n.Section = _section.Text.Trim();
        n.TaxPeriod = _taxPeriod.Text.Trim();
        n.FinancialYear = _fy.Text.Trim();
        n.Officer = _officer.Text.Trim();
        n.Owner = _owner.Text.Trim();
        n.AmountTax = _tax.Value;
        n.AmountInterest = _interest.Value;
        n.AmountPenalty = _penalty.Value;
        n.ReplyArn = _arn.Text.Trim();
        n.ReplyFiledOn = GetDate(_filedOn);
        n.Summary = _summary.Text.Trim();

        // A new notice is created. An existing one is saved under the lease taken in Edit.
        var result = _isNew ? _practice.Notices.Create(n, _practice.Actor) : _practice.Notices.Save(n, _practice.Actor, _held);
        if (!result.Ok)
        {
            _error.Text = result.Message;
            return;
        }

        var saved = result.Notice!;
        _practice.Audit.Write(_practice.Actor, _isNew ? "notice.create" : "notice.edit", "notice", saved.Id,
            $"{saved.Gstin} {saved.FormType} {saved.ReferenceNo}" + (oldStatus != saved.Status && !_isNew ? " status " + oldStatus + " → " + saved.Status : ""));

        if (_attachPath is not null)
        {
            // The pending file is stored as the "notice" document for a new notice and as an
            // "attachment" otherwise.
            var added = _practice.Notices.AddFile(saved, _attachPath, _isNew ? "notice" : "attachment", _practice.Actor, _held);
            if (!added.Ok)
                MessageBox.Show(this, "The notice was saved, but the document wasn't added: " + added.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                _practice.Audit.Write(_practice.Actor, "notice.file", "notice", saved.Id, Path.GetFileName(_attachPath));
        }

        // Setting DialogResult closes the modal dialog and makes AddNew or Edit return true.
        DialogResult = DialogResult.OK;
    }

    private static void Pick(ComboBox box, string? code)
    {
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (((Item)box.Items[i]).Code == code)
            {
                box.SelectedIndex = i;
                return;
            }
        }

        // With no match, the box is cleared to -1. The one exception is a null code with items
        // present, which selects the first item. For example, Pick(_client, "") clears the
        // selection.
        box.SelectedIndex = box.Items.Count > 0 && code is null ? 0 : -1;
    }

    /// <summary>A checkbox-shaped nullable date picker: unchecked means the date is unknown, not today.</summary>
    private static void SetDate(DateTimePicker p, DateOnly? d)
    {
        // An unticked picker still holds today's date, so ticking it starts from today instead of
        // an old value.
        p.Value = d?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;
        p.Checked = d is not null;
    }

    /// <summary>
    /// Only the date part is kept, and an unticked box gives null.
    /// </summary>
    private static DateOnly? GetDate(DateTimePicker p) => p.Checked ? DateOnly.FromDateTime(p.Value) : null;
}
