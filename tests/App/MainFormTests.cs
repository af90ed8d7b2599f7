/*
 * The tests drive the main window and its dialogs on a Practice over a temporary data folder,
 * reaching private fields and methods by reflection. WithWindow builds the settings, the Practice
 * and the form on an STA thread. It runs the seed action before the window exists and the test
 * action once it is shown, then throws any failure again on the test thread. Queued lets an async
 * dialog method finish by running its posted continuations on the test thread. Modal dialogs are
 * handled by a WinForms timer that waits for the dialog, fills it in and accepts it, while the
 * call that opened it blocks.
 */
using System.Reflection;
using System.Windows.Forms;
using Evraria.GstGuard.App.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Tests.Returns;

namespace Evraria.GstGuard.Tests.App;

/// <summary>The main window on a Practice over a temporary data folder, run under Xvfb.</summary>
public sealed class MainFormTests
{
    /// <summary>
    /// Two client GSTINs. The grid helpers return row tags, which the tests compare with these
    /// strings.
    /// </summary>
    private const string Acme = "27AAPFU0939F1ZV", Bright = "29AAGCB7383J1Z4";

    /// <summary>Builds a Practice and the window on a dedicated STA thread, shows it, runs the test, closes it.</summary>
    private static void WithWindow(Action<Practice> seed, Action<MainForm, Practice> test, Licence? licence = null)
    {
        // An exception left unhandled on the worker thread would end the test process, so it is
        // stored here and thrown again after Join.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                // Each run gets a fresh temporary folder, so tests never see one another's
                // clients, notices or settings.
                var settings = AppSettings.Load(Support.TempDir());
                // The update check, 8 s after Shown, finds nothing listening here.
                settings.LicenceServerUrl = "http://127.0.0.1:1";
                settings.OcrRelayUrl = Support.OcrRelay;
                // Declared before the form, so it is disposed after the form when the lambda ends.
                using var p = new Practice(settings, Serilog.Core.Logger.None, null, licence);
                seed(p);
                using var form = new MainForm(p);
                form.Show();
                // Pumps the pending window messages so the form's load and show handlers run
                // before the test inspects controls.
                Application.DoEvents();
                test(form, p);
                form.Close();
            }
            catch (Exception ex) { failure = ex; }
        });
        // WinForms controls and common dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // The original exception is kept as the inner exception, so its stack trace shows in the
        // test failure.
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    /// <summary>A UI thread's context that hands each posted continuation to the test to run.</summary>
    internal sealed class Queued(System.Collections.Concurrent.BlockingCollection<Action> posted) : SynchronizationContext
    {
        /// <summary>
        /// Post queues the callback instead of running it, so continuations run only when Run's
        /// loop takes them.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => posted.Add(() => d(state));

        /// <summary>Calls a dialog's async method on this thread and runs what it posts back here
        /// until it ends: Mono posts await continuations to the first test's UI thread. A control
        /// the method shows for the first time would install that context again, hence AutoInstall.</summary>
        public static void Run(Form dialog, string method, Action? then = null)
        {
            var posted = new System.Collections.Concurrent.BlockingCollection<Action>();
            // The current context is kept so it can be restored once the method has returned at
            // its first pending await.
            var ui = Current;
            SetSynchronizationContext(new Queued(posted));
            // With AutoInstall off, a control created during the synchronous part of the method
            // cannot replace the Queued context that its awaits capture.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var task = (Task)dialog.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, [])!;
            WindowsFormsSynchronizationContext.AutoInstall = true;
            SetSynchronizationContext(ui);
            // The optional action runs after the method has started and before any continuation is
            // pumped. The loop then stops when the task completes, or when 10 seconds pass with
            // nothing posted.
            then?.Invoke();
            while (!task.IsCompleted && posted.TryTake(out var next, 10000)) next();
        }
    }

    /// <summary>
    /// Reads a private instance field by name. A name that does not match makes GetField return
    /// null, and the cast then throws.
    /// </summary>
    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static object? Call(MainForm form, string name, params object[] args)
    {
        // Reflection wraps the method's exception in TargetInvocationException, and unwrapping it
        // lets assertions and failures see the real one.
        try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    private static void Go(MainForm form, string page)
    {
        Call(form, "Go", page);
        // Lets the page switch lay out and show before the test checks visibility.
        Application.DoEvents();
    }

    /// <summary>
    /// Depth-first, each control before its children, through the whole control tree.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>
    /// Only visible rows count, so rows hidden by a filter drop out. Each row's Tag is expected to
    /// be a string key.
    /// </summary>
    private static List<string> Keys(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (string)r.Tag!).ToList();

    /// <summary>
    /// The Add result is asserted, so a seed that fails stops the test here and not at a later,
    /// less clear check.
    /// </summary>
    private static void AddClient(Practice p, string gstin, string name) =>
        Assert.True(p.Clients.Add(new ClientProfile { Gstin = gstin, LegalName = name }, "me").Ok);

    /// <summary>
    /// Issued three days ago and due in twenty, so the notice is still open and not yet overdue.
    /// </summary>
    private static Notice AddNotice(Practice p) => p.Notices.Create(new Notice
    {
        Gstin = Acme, FormType = "ASMT-10", ReferenceNo = "ZD2703260001",
        IssueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(-3)),
        DueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(20)), AmountTax = 125000
    }, "me").Notice!;

    [Fact]
    public void Every_page_in_the_navigation_shows_with_a_client_a_notice_and_a_request()
    {
        WithWindow(p =>
        {
            AddClient(p, Acme, "Acme Traders");
            var n = AddNotice(p);
            var (request, error) = p.Requests.Create(n, p.Clients.Find(Acme)!,
                [new RequestItem { Label = "Purchase register" }], "", EscalationStep.Default(), false, "me");
            Assert.Null(error);
        }, (form, p) =>
        {
            var pages = Field<Dictionary<string, Control>>(form, "_pages");
            // Each page must become visible when navigated to, and its key is the assertion
            // message when one does not.
            foreach (var key in pages.Keys.ToList())
            {
                Go(form, key);
                Assert.True(pages[key].Visible, key);
            }
            // The dashboard, notices and requests show what was added.
            Go(form, "dash");
            Assert.Equal(new[] { Acme }, Keys(Field<DataGridView>(form, "_portalGrid")));
            Assert.Single(Keys(Field<DataGridView>(form, "_noticeGrid")));
            Assert.Single(Keys(Field<DataGridView>(form, "_requestGrid")));
            // One notice was seeded, so the notices entry in the navigation shows a badge of "1".
            Assert.Equal("1", Field<Dictionary<string, NavItem>>(form, "_nav")["notices"].Badge);
            // The cockpit of a picked client.
            Call(form, "PickClient", Acme);
            Go(form, "returns");
            Assert.True(Field<TabControl>(form, "_cockpit").Visible);

            // The rail's help entry opens the help centre at the current page's topic.
            Go(form, "help");
            var help = Application.OpenForms.OfType<HelpForm>().Single();
            var tree = (TreeView)typeof(HelpForm).GetField("_tree", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(help)!;
            Assert.Equal("returns", tree.SelectedNode.Tag);
            help.Close();

            // The toggle narrows the rail to its glyphs, and the choice is kept in the settings.
            var toggle = Descendants(form).OfType<UiKit.SideToggle>().Single();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(toggle, [EventArgs.Empty]);
            // The rail is the toggle's grandparent, and collapsed it is 56 pixels wide.
            Assert.Equal(56, toggle.Parent!.Parent!.Width);
            // The settings are loaded again from disk, which proves the collapsed choice was saved
            // and not only held in memory.
            Assert.True(AppSettings.Load(p.Settings.LocalDataDirectory).SidebarCollapsed);

            // Two notices of one client to confirm: two rows with one title, each opening its own notice.
            var parsed = new[] { "ZD2703260002", "ZD2703260003" }.Select(reference => p.Notices.Create(new Notice
                { Gstin = Acme, FormType = "ASMT-10", ReferenceNo = reference, Status = "parsed" }, "me").Notice!.Id).ToList();
            // The two parsed notices were created after the window opened, so a refresh is needed
            // before the review list holds them.
            Call(form, "RefreshAll");
            Go(form, "review");
            var review = Field<List<Evraria.GstGuard.Core.DashItem>>(form, "_reviewItems");
            Assert.Equal(review.Select(i => i.Target), Keys(Field<DataGridView>(form, "_reviewGrid")));
            // Each target has the form "notice:GSTIN/id". Both sides are sorted because the order
            // between the two notices is not fixed.
            Assert.Equal(parsed.Select(id => $"notice:{Acme}/{id}").OrderBy(t => t), review.Where(i => i.Title == "Confirm the notice · Acme Traders").Select(i => i.Target).OrderBy(t => t));
        });
    }

    [Fact]
    public void Clients_page_lists_an_added_client_and_hides_an_archived_one()
    {
        WithWindow(p =>
        {
            AddClient(p, Acme, "Acme Traders");
            AddClient(p, Bright, "Bright Foods");
            // The archived client is seeded before the window opens, so the first fill of the grid
            // must already leave it out.
            Assert.True(p.Clients.SetArchived(Bright, true, "me").Ok);
        }, (form, p) =>
        {
            Go(form, "clients");
            var grid = Field<DataGridView>(form, "_clientGrid");
            Assert.Equal(new[] { Acme }, Keys(grid));
            // The clients badge counts only Acme, since Bright is archived.
            Assert.Equal("1", Field<Dictionary<string, NavItem>>(form, "_nav")["clients"].Badge);

            // A client added while the window is open shows on the next refresh; archived ones on request.
            AddClient(p, "29ABCDE1234F1ZW", "Canara Mills");
            Call(form, "RefreshAll");
            Assert.Equal(new[] { Acme, "29ABCDE1234F1ZW" }, Keys(grid).OrderBy(k => k).ToList());
            // Ticking the box refilters the grid at once; the next assertion runs without a
            // refresh.
            Field<CheckBox>(form, "_showArchived").Checked = true;
            Assert.Contains(Bright, Keys(grid));
            // A row that isn't one, such as the header's, gets an empty menu.
            using var none = (ContextMenuStrip)Call(form, "ClientMenu", -1)!;
            Assert.Empty(none.Items);
        });
    }

    /// <summary>Adds a notice for Acme through its dialog: the dialog is modal, so it is filled in
    /// by <paramref name="fill"/> and saved once it is open, as a person would.</summary>
    private static bool AddThroughDialog(MainForm form, Practice p, Action<NoticeDialog> fill)
    {
        // The timer ticks on the UI thread through the modal dialog's own message loop and polls
        // every 50 ms until the dialog is open.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<NoticeDialog>().FirstOrDefault() is not { } d) return;
            // Stopping first makes the fill and accept run once, even if a later tick would
            // otherwise find the dialog again.
            timer.Stop();
            fill(d);
            typeof(NoticeDialog).GetMethod("Accept", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(d, []);
        };
        timer.Start();
        // AddNew blocks until the dialog closes and returns whether it was accepted.
        return NoticeDialog.AddNew(form, p, Acme);
    }

    private static T Of<T>(NoticeDialog d, string name) =>
        (T)typeof(NoticeDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!;

    /// <summary>
    /// Setting the attachment path directly skips the file picker.
    /// </summary>
    private static void Attach(NoticeDialog d, string path) =>
        typeof(NoticeDialog).GetField("_attachPath", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(d, path);

    [Fact]
    public void A_notice_added_with_its_pdf_and_no_due_date_gets_the_forms_typical_days()
    {
        WithWindow(p => AddClient(p, Acme, "Acme Traders"), (form, p) =>
        {
            // These values are captured inside the dialog and compared only after AddThroughDialog
            // has returned.
            string? before = null;
            (string Line, string Error) afterRead = default;
            Assert.True(AddThroughDialog(form, p, d =>
            {
                var forms = Of<ComboBox>(d, "_form");
                forms.SelectedItem = forms.Items.Cast<Item>().Single(i => i.Code == "ASMT-10");
                Of<TextBox>(d, "_reference").Text = "ZD270326000111";
                // The due date picker is left unchecked, so the due date must be derived from this
                // issue date.
                Of<DateTimePicker>(d, "_issued").Value = new DateTime(2026, 4, 10);
                Attach(d, Path.Combine(Support.Root, "tests", "Data", "asmt10-notice.pdf"));
                // Reading needs a licence, which this PC has not: the read fails and the line goes back.
                before = Of<Label>(d, "_attachment").Text;
                Queued.Run(d, "ReadWithAiAsync");
                afterRead = (Of<Label>(d, "_attachment").Text, Of<Label>(d, "_error").Text);
            }));
            Assert.Equal((before, "Reading notices needs an active GST Guard licence on this PC."), afterRead);

            var n = Assert.Single(p.Notices.ListForClient(Acme));
            // The issue date of 10 April 2026 gives a due date of 10 May 2026, the form's typical
            // days added, with the source marked "computed".
            Assert.Equal((new DateOnly(2026, 5, 10), "computed"), (n.DueDate!.Value, n.DueDateSource));
            // The attached PDF is stored with the notice as one file of kind "notice".
            Assert.Equal("notice", Assert.Single(n.Files).Kind);
        });
    }

    /// <summary>A one-page PDF whose text layer is the lines, for the OCR relay stand-in to read.</summary>
    private static string TextPdf(params string[] lines)
    {
        // A PDF text block: font F1 at 11 points, starting at 50,790 with a 16-point leading. Each
        // line is shown with Tj, and T* moves to the next line.
        var text = "BT /F1 11 Tf 50 790 Td 16 TL " + string.Join(" ", lines.Select(l => $"({l}) Tj T*")) + " ET";
        var path = Path.Combine(Support.TempDir(), "notice.pdf");
        // Catalog, page tree, one A4 page, a Helvetica font and the content stream. The stream
        // Length counts characters, which equals bytes for ASCII lines.
        File.WriteAllText(path, "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n"
            + "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n"
            + "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj\n"
            + "4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\n"
            + $"5 0 obj << /Length {text.Length} >> stream\n{text}\nendstream endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
        return path;
    }

    [Fact]
    public void A_due_date_entered_by_hand_stays_when_the_notice_read_has_none()
    {
        // The stubs must be running before the dialog reads the scan.
        Support.StartStubs();
        var scan = TextPdf("FORM GST ASMT-10", "GSTIN: " + Acme);
        WithWindow(p => AddClient(p, Acme, "Acme Traders"), (form, p) =>
        {
            Assert.True(AddThroughDialog(form, p, d =>
            {
                var due = Of<DateTimePicker>(d, "_due");
                due.Value = DateTime.Today.AddDays(20);
                // A checked picker marks the due date as entered by hand.
                due.Checked = true;
                Attach(d, scan);
                Queued.Run(d, "ReadWithAiAsync");
                // With a licence token the read succeeds, unlike the unlicensed test above.
                Assert.StartsWith("Read 1 page(s)", Of<Label>(d, "_attachment").Text);
            }));
            var n = Assert.Single(p.Notices.ListForClient(Acme));
            // The form type comes from the scan's text, while the hand-entered due date and its
            // "manual" source stay.
            Assert.Equal(("ASMT-10", DateOnly.FromDateTime(DateTime.Today.AddDays(20)), "manual"), (n.FormType, n.DueDate!.Value, n.DueDateSource));
        }, new Licence { Token = "test-token" });
    }

    [Fact]
    public void A_completed_request_opens_again_with_its_reminders_still_ahead_when_an_item_is_set_back()
    {
        ClientRequest? r = null;
        WithWindow(p =>
        {
            AddClient(p, Acme, "Acme Traders");
            r = p.Requests.Create(AddNotice(p), p.Clients.Find(Acme)!, [new RequestItem { Label = "Purchase register" }],
                "", EscalationStep.Default(), true, "me").request;
        }, (form, p) =>
        {
            // Shown without being modal, so the test keeps control and can call its menus.
            using var d = new RequestDialog(p, Acme, r!.NoticeId, r.Id);
            d.Show();
            void Set(string label)
            {
                // The item menu is built for the first item row, and the click goes through the
                // menu item as a user's would.
                using var menu = (ContextMenuStrip)typeof(RequestDialog).GetMethod("ItemMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(d, [0])!;
                menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == label).PerformClick();
            }
            // Read again from the store on each call, so the assertions see what was saved and not
            // the dialog's copy.
            ClientRequest Stored() => p.Requests.ForNotice(Acme, r.NoticeId).Single();

            Set("Accept: document is fine");
            Assert.Equal("complete", Stored().Status);
            // Accepting the only item completes the request and leaves no reminder scheduled.
            Assert.DoesNotContain(Stored().Reminders, x => x.Status == "scheduled");
            Set("Back to pending");
            // The reminders of the request as first created, limited to those still in the future,
            // are the ones expected to come back.
            var ahead = r.Reminders.Where(x => x.ScheduledForUtc > DateTime.UtcNow).Select(x => x.Id).ToList();
            Assert.NotEmpty(ahead);
            Assert.Equal("open", Stored().Status);
            // Exactly those reminders, in the same order, are scheduled again once the request
            // reopens.
            Assert.Equal(ahead, Stored().Reminders.Where(x => x.Status == "scheduled").Select(x => x.Id));
        });
    }

    [Fact]
    public void Purchases_vs_2b_exports_every_line_with_one_byte_order_mark()
    {
        WithWindow(p =>
        {
            AddClient(p, ReconTests.Client, "Kaveri Steels");
            ReconTests.StoreSyncedMonths(p.Returns, ".gstr2b");
            p.Recon.Upload(ReconTests.Client, ReconTests.Fy, Path.Combine(Support.Root, "tests", "Data", "register.csv"), "me");
        }, (form, p) =>
        {
            // The financial year is set before picking the client, so the recon page opens on the
            // year whose months were stored.
            typeof(MainForm).GetField("_rFy", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, ReconTests.Fy);
            Call(form, "PickClient", ReconTests.Client);
            Go(form, "recon");
            // Mono's Save dialog is a form of its own: the file name is typed in and Save clicked.
            var file = Path.Combine(Support.TempDir(), "recon.csv");
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save As") is not { } d) return;
                timer.Stop();
                // The file name box is the combo whose text ends in ".csv" and is not the type
                // filter starting with "CSV".
                Descendants(d).OfType<ComboBox>().Single(c => c.Text.EndsWith(".csv") && !c.Text.StartsWith("CSV")).Text = file;
                Descendants(d).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            };
            timer.Start();
            // ExportRecon blocks while the Save As dialog runs, and the timer above fills it in
            // and clicks Save.
            Call(form, "ExportRecon");

            var bytes = File.ReadAllBytes(file);
            // The UTF-8 byte order mark EF BB BF appears once, followed directly by the header's
            // first character.
            Assert.Equal([0xEF, 0xBB, 0xBF, (byte)'R'], bytes.Take(4));
            Assert.Equal(5, File.ReadAllLines(file).Length);
        });
    }

    [Fact]
    public void A_notice_status_changed_from_its_menu_is_saved_and_audited()
    {
        Notice? notice = null;
        WithWindow(p => { AddClient(p, Acme, "Acme Traders"); notice = AddNotice(p); }, (form, p) =>
        {
            Go(form, "notices");
            ToolStripMenuItem Status(string label)
            {
                // The menu is built for the first notice row, the only one seeded.
                using var menu = (ContextMenuStrip)Call(form, "NoticeMenu", 0)!;
                var change = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Change status");
                return change.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == label);
            }
            // Counts this month's notice status entries in the audit log.
            int Audited() => p.Audit.ReadMonth(DateTime.Now.Year, DateTime.Now.Month).Count(e => e.Action == "notice.status");

            // The current status is ticked, and picking it writes nothing.
            var current = Status(NoticeStatus.Label("received"));
            Assert.True(current.Checked);
            current.PerformClick();
            // Clicking the status already set leaves the audit count at zero.
            Assert.Equal(0, Audited());

            Status(NoticeStatus.Label("preparing")).PerformClick();
            Assert.Equal("preparing", p.Notices.Get(Acme, notice!.Id)!.Status);
            var entry = p.Audit.ReadMonth(DateTime.Now.Year, DateTime.Now.Month).Single(e => e.Action == "notice.status");
            // The details record the old and new status joined by an arrow.
            Assert.Equal("received → preparing", entry.Details);
            Assert.Equal(notice.Id, entry.EntityId);
        });
    }

    [Fact]
    public void Audit_page_pages_a_long_month_and_finds_an_entry_by_search()
    {
        WithWindow(p =>
        {
            // 55 entries plus one more below make 56 in the month.
            for (int i = 0; i < 55; i++) p.Audit.Write("me", "client.edit", "client", Acme, "entry " + i);
            p.Audit.Write("asha", "notice.status", "notice", "n-1", "received → filed");
        }, (form, p) =>
        {
            Go(form, "audit");
            var grid = Field<DataGridView>(form, "_auditGrid");
            var pager = Field<Pager>(form, "_auditPager");
            // The first page holds 50 rows, and the pager shows because there is more.
            Assert.Equal(50, grid.Rows.Count);
            Assert.True(pager.Visible);

            var next = pager.Controls[0].Controls.OfType<Button>().Single(b => b.Text.StartsWith("Next"));
            next.PerformClick();
            // The second page holds the remaining 6, since 56 - 50 = 6.
            Assert.Equal(6, grid.Rows.Count);
            Assert.Equal(50, pager.Skip);

            // A search goes back to the first page of what it finds.
            Field<TextBox>(form, "_auditSearch").Text = "asha";
            // Typing a search puts the pager back to the first page at once.
            Assert.Equal(0, pager.Skip);
            // One match fits on a page, so the pager is hidden.
            Assert.False(pager.Visible);
            Assert.Equal("received → filed", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["details"].Value);
        });
    }
}
