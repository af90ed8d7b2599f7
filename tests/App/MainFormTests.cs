using System.Reflection;
using System.Windows.Forms;
using Evraria.GstGuard.App.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Tests.Returns;

namespace Evraria.GstGuard.Tests.App;

/// <summary>The main window on a Practice over a temporary data folder, run under Xvfb.</summary>
public sealed class MainFormTests
{
    private const string Acme = "27AAPFU0939F1ZV", Bright = "29AAGCB7383J1Z4";

    /// <summary>Builds a Practice and the window on a dedicated STA thread, shows it, runs the test, closes it.</summary>
    private static void WithWindow(Action<Practice> seed, Action<MainForm, Practice> test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                var settings = AppSettings.Load(Support.TempDir());
                // The update check, 8 s after Shown, finds nothing listening here.
                settings.LicenceServerUrl = "http://127.0.0.1:1";
                using var p = new Practice(settings, Serilog.Core.Logger.None);
                seed(p);
                using var form = new MainForm(p);
                form.Show();
                Application.DoEvents();
                test(form, p);
                form.Close();
            }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    /// <summary>A UI thread's context that hands each posted continuation to the test to run.</summary>
    private sealed class Queued(System.Collections.Concurrent.BlockingCollection<Action> posted) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => posted.Add(() => d(state));
    }

    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static object? Call(MainForm form, string name, params object[] args)
    {
        try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    private static void Go(MainForm form, string page)
    {
        Call(form, "Go", page);
        Application.DoEvents();
    }

    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    private static List<string> Keys(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (string)r.Tag!).ToList();

    private static void AddClient(Practice p, string gstin, string name) =>
        Assert.True(p.Clients.Add(new ClientProfile { Gstin = gstin, LegalName = name }, "me").Ok);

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
            Assert.Equal(56, toggle.Parent!.Parent!.Width);
            Assert.True(AppSettings.Load(p.Settings.LocalDataDirectory).SidebarCollapsed);

            // Two notices of one client to confirm: two rows with one title, each opening its own notice.
            var parsed = new[] { "ZD2703260002", "ZD2703260003" }.Select(reference => p.Notices.Create(new Notice
                { Gstin = Acme, FormType = "ASMT-10", ReferenceNo = reference, Status = "parsed" }, "me").Notice!.Id).ToList();
            Call(form, "RefreshAll");
            Go(form, "review");
            var review = Field<List<Evraria.GstGuard.Core.DashItem>>(form, "_reviewItems");
            Assert.Equal(review.Select(i => i.Target), Keys(Field<DataGridView>(form, "_reviewGrid")));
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
            Assert.True(p.Clients.SetArchived(Bright, true, "me").Ok);
        }, (form, p) =>
        {
            Go(form, "clients");
            var grid = Field<DataGridView>(form, "_clientGrid");
            Assert.Equal(new[] { Acme }, Keys(grid));
            Assert.Equal("1", Field<Dictionary<string, NavItem>>(form, "_nav")["clients"].Badge);

            // A client added while the window is open shows on the next refresh; archived ones on request.
            AddClient(p, "29ABCDE1234F1ZW", "Canara Mills");
            Call(form, "RefreshAll");
            Assert.Equal(new[] { Acme, "29ABCDE1234F1ZW" }, Keys(grid).OrderBy(k => k).ToList());
            Field<CheckBox>(form, "_showArchived").Checked = true;
            Assert.Contains(Bright, Keys(grid));
        });
    }

    [Fact]
    public void A_notice_added_with_its_pdf_and_no_due_date_gets_the_forms_typical_days()
    {
        WithWindow(p => AddClient(p, Acme, "Acme Traders"), (form, p) =>
        {
            // The dialog is modal: it is filled in and saved once it is open, as a person would.
            string? before = null;
            (string Line, string Error) afterRead = default;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<NoticeDialog>().FirstOrDefault() is not { } d) return;
                timer.Stop();
                T F<T>(string name) => (T)typeof(NoticeDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!;
                var forms = F<ComboBox>("_form");
                forms.SelectedItem = forms.Items.Cast<Item>().Single(i => i.Code == "ASMT-10");
                F<TextBox>("_reference").Text = "ZD270326000111";
                F<DateTimePicker>("_issued").Value = new DateTime(2026, 4, 10);
                typeof(NoticeDialog).GetField("_attachPath", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .SetValue(d, Path.Combine(Support.Root, "tests", "Data", "asmt10-notice.pdf"));
                // Reading needs a licence, which this PC has not: the read fails and the line goes back.
                var line = F<Label>("_attachment");
                before = line.Text;
                // Mono posts await continuations to the first test's UI thread: here they are run on this one.
                var posted = new System.Collections.Concurrent.BlockingCollection<Action>();
                var ui = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new Queued(posted));
                var read = (Task)typeof(NoticeDialog).GetMethod("ReadWithAiAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(d, [])!;
                SynchronizationContext.SetSynchronizationContext(ui);
                while (!read.IsCompleted && posted.TryTake(out var next, 10000)) next();
                afterRead = (line.Text, F<Label>("_error").Text);
                typeof(NoticeDialog).GetMethod("Accept", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(d, []);
            };
            timer.Start();
            Assert.True(NoticeDialog.AddNew(form, p, Acme));
            Assert.Equal((before, "Reading notices needs an active GST Guard licence on this PC."), afterRead);

            var n = Assert.Single(p.Notices.ListForClient(Acme));
            Assert.Equal((new DateOnly(2026, 5, 10), "computed"), (n.DueDate!.Value, n.DueDateSource));
            Assert.Equal("notice", Assert.Single(n.Files).Kind);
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
                Descendants(d).OfType<ComboBox>().Single(c => c.Text.EndsWith(".csv") && !c.Text.StartsWith("CSV")).Text = file;
                Descendants(d).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            };
            timer.Start();
            Call(form, "ExportRecon");

            var bytes = File.ReadAllBytes(file);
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
                using var menu = (ContextMenuStrip)Call(form, "NoticeMenu", 0)!;
                var change = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Change status");
                return change.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == label);
            }
            int Audited() => p.Audit.ReadMonth(DateTime.Now.Year, DateTime.Now.Month).Count(e => e.Action == "notice.status");

            // The current status is ticked, and picking it writes nothing.
            var current = Status(NoticeStatus.Label("received"));
            Assert.True(current.Checked);
            current.PerformClick();
            Assert.Equal(0, Audited());

            Status(NoticeStatus.Label("preparing")).PerformClick();
            Assert.Equal("preparing", p.Notices.Get(Acme, notice!.Id)!.Status);
            var entry = p.Audit.ReadMonth(DateTime.Now.Year, DateTime.Now.Month).Single(e => e.Action == "notice.status");
            Assert.Equal("received → preparing", entry.Details);
            Assert.Equal(notice.Id, entry.EntityId);
        });
    }

    [Fact]
    public void Audit_page_pages_a_long_month_and_finds_an_entry_by_search()
    {
        WithWindow(p =>
        {
            for (int i = 0; i < 55; i++) p.Audit.Write("me", "client.edit", "client", Acme, "entry " + i);
            p.Audit.Write("asha", "notice.status", "notice", "n-1", "received → filed");
        }, (form, p) =>
        {
            Go(form, "audit");
            var grid = Field<DataGridView>(form, "_auditGrid");
            var pager = Field<Pager>(form, "_auditPager");
            Assert.Equal(50, grid.Rows.Count);
            Assert.True(pager.Visible);

            var next = pager.Controls[0].Controls.OfType<Button>().Single(b => b.Text.StartsWith("Next"));
            next.PerformClick();
            Assert.Equal(6, grid.Rows.Count);
            Assert.Equal(50, pager.Skip);

            // A search goes back to the first page of what it finds.
            Field<TextBox>(form, "_auditSearch").Text = "asha";
            Assert.Equal(0, pager.Skip);
            Assert.False(pager.Visible);
            Assert.Equal("received → filed", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["details"].Value);
        });
    }
}
