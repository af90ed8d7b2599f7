/*
 * Tests client document requests end to end against SMTP, IMAP and WhatsApp stubs that write what
 * they receive under Support.StubsState. Office builds a Practice whose settings point mail and
 * WhatsApp at the stubs, with sealed passwords. Client, Notice and Ask add a client, a notice, and
 * a request from the suggested checklist using the office's reminder ladder. The tests drive the
 * reminder, mailbox and digest ticks with chosen times, then read back the stored request or the
 * stub's files to see what was sent, filed or refused.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Requests;
using MimeKit;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Requests;

/// <summary>Requests, reminders, the responses inbox and the digest, against the SMTP, IMAP and
/// WhatsApp stand-ins.</summary>
public sealed class RequestsTests
{
    // The seeded mails in stubs/mail are from this client's contact and about the second GSTIN.
    private const string Gupta = "27AAACG1234F1Z4", Mehta = "24AAFCM5678K1Z0";
    /// <summary>
    /// Local date. Due dates are set relative to it, so the reminder schedules fall around the time
    /// the tests run.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// The default token is one the WhatsApp stub accepts; one test passes another to get the API's
    /// error.
    /// </summary>
    private static Practice Office(string whatsAppToken = "stub-whatsapp-token")
    {
        Support.StartStubs();
        Environment.SetEnvironmentVariable("GSTGUARD_WHATSAPP_URL", Support.WhatsApp);
        var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var s = p.OfficeSettings.Load();
        s.FirmName = "Sharma & Associates";
        // Mail goes to the local SMTP stub. The digest test clears User afterwards.
        s.Smtp = new SmtpSettings { Host = "127.0.0.1", Port = Support.SmtpPort, From = "office@practice.test", User = "office@practice.test", PasswordSealed = p.OfficeSettings.Seal("smtp-password") };
        s.Mailbox = new MailboxSettings { Host = "127.0.0.1", Port = Support.ImapPort, Ssl = false, User = "office@practice.test", PasswordSealed = p.OfficeSettings.Seal("mailbox-password") };
        s.WhatsApp = new WhatsAppSettings { PhoneNumberId = "109876543210", TokenSealed = p.OfficeSettings.Seal(whatsAppToken), Template = "document_request" };
        // Save returns null on success, so this fails the test at once if the settings are
        // refused.
        Assert.Null(p.OfficeSettings.Save(s, "test"));
        return p;
    }

    private static ClientProfile Client(Practice p, string gstin, string name, params ClientContact[] contacts)
    {
        // Add must succeed before Find is used, so a refused client fails here rather than later.
        Assert.True(p.Clients.Add(new ClientProfile { Gstin = gstin, LegalName = name, Contacts = [.. contacts] }, "test").Ok);
        return p.Clients.Find(gstin)!;
    }

    /// <summary>
    /// A parsed ASMT-10 for 40000. The due date may be null, for the refused case.
    /// </summary>
    private static Notice Notice(Practice p, string gstin, string reference, DateOnly? due) =>
        p.Notices.Create(new Notice { Gstin = gstin, FormType = "ASMT-10", ReferenceNo = reference, Status = "parsed", DueDate = due, AmountTax = 40000 }, "test").Notice!;

    /// <summary>The request as NewRequestDialog makes it: the checklist for the notice's form, the office's ladder.</summary>
    private static (ClientRequest? Request, string? Error) Ask(Practice p, Notice n, ClientProfile c, DateTime? nowUtc = null, string note = "") =>
        p.Requests.Create(n, c, Checklist.Suggest(n.FormType, [], "input tax credit").Select(i => new RequestItem { Label = i.Label, Why = i.Why }).ToList(),
            note, p.OfficeSettings.Load().Escalation, true, "test", nowUtc);

    /// <summary>
    /// Reads the request back from disk, so assertions see what was stored, not the object in
    /// memory.
    /// </summary>
    private static ClientRequest Stored(Practice p, ClientRequest r) => p.Requests.ForNotice(r.Gstin, r.NoticeId).Single(x => x.Id == r.Id);

    /// <summary>
    /// Loads every message the SMTP stub saved and keeps those addressed to the given address.
    /// </summary>
    private static List<MimeMessage> MailTo(string address) =>
        Directory.GetFiles(Path.Combine(Support.StubsState, "mail"), "*.eml").Select(f => MimeMessage.Load(f))
            .Where(m => m.To.Mailboxes.Any(a => a.Address == address)).ToList();

    /// <summary>
    /// Matches the raw JSON text, so a hit needs the stub's exact "to" spacing.
    /// </summary>
    private static List<string> WhatsAppTo(string number) =>
        Directory.GetFiles(Path.Combine(Support.StubsState, "whatsapp"), "*.json").Select(File.ReadAllText)
            .Where(j => j.Contains($"\"to\": \"{number}\"")).ToList();

    /// <summary>A UI thread blocked in GetResult: what is posted back to it never runs.</summary>
    private sealed class BlockedUi : SynchronizationContext
    {
        /// <summary>
        /// Dropping every posted callback means any continuation that needs this context never
        /// runs, and a blocking wait on the tick would hang.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void A_request_sent_now_emails_the_contact_who_receives_requests_and_Remind_now_does_not_hang()
    {
        using var p = Office();
        // Only the first contact's first flag is set, and only that contact is emailed, as checked
        // below.
        var c = Client(p, "27AABCA1111A1ZR", "Asha Steel Private Limited",
            new ClientContact("Asha Rao", "Accounts", "asha@ashasteel.test", "", true, false),
            new ClientContact("Vikram Rao", "Director", "vikram@ashasteel.test", "", false, true));

        var undated = Ask(p, Notice(p, c.Gstin, "ZD270000000001A", null), c);
        // A request needs the notice's due date, because the reminder ladder is scheduled from it.
        Assert.Equal((null, "Set the notice's reply due date first."), undated);

        // A notice whose requests file won't parse keeps it: a new request for it is refused.
        var damaged = Notice(p, c.Gstin, "ZD270000000009X", Today.AddDays(20));
        // Overwrites the notice's requests.json with a truncated JSON array.
        var file = Path.Combine(p.Paths.NoticeDir(c.Gstin, damaged.Id), "requests.json");
        File.WriteAllText(file, "[{\"Id\": \"r1\"");
        Assert.Equal((null, "This notice's requests file is damaged, so nothing was changed."), Ask(p, damaged, c));
        // The refused request leaves the damaged file untouched.
        Assert.Equal("[{\"Id\": \"r1\"", File.ReadAllText(file));

        var (r, error) = Ask(p, Notice(p, c.Gstin, "ZD270000000002B", Today.AddDays(20)), c, note: "Include the debit notes from Shree Metals.");
        Assert.Null(error);
        // An email contact gets this four-step ladder.
        Assert.Equal(["initial_email", "t12_email", "t5_call", "t3_partner"], r!.Reminders.Select(x => x.Step));

        // Remind now waits for the tick on the UI thread (RequestDialog): the tick must not need it.
        int handled = -1;
        // A background thread keeps a hung tick from stopping the test process from exiting.
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedUi());
            handled = p.Reminders.TickAsync(DateTime.UtcNow).GetAwaiter().GetResult();
        }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "the reminder tick waits for the UI thread");
        // One reminder, the initial email, is due now, and the tick returns the number it handled.
        Assert.Equal(1, handled);

        var mail = Assert.Single(MailTo("asha@ashasteel.test"));
        Assert.Contains("ZD270000000002B", mail.Subject);
        Assert.Contains("Dear Asha Rao", mail.TextBody);
        Assert.Contains("Purchase invoices for the period in question", mail.TextBody);
        Assert.Contains("Include the debit notes from Shree Metals.", mail.TextBody);
        Assert.Empty(MailTo("vikram@ashasteel.test"));
        // The first step is stored as sent.
        Assert.Equal("sent", Stored(p, r).Reminders[0].Status);
    }

    [Fact]
    public async Task A_due_reminder_is_sent_once_and_marked_and_a_cancelled_request_gets_none()
    {
        using var p = Office();
        // This contact has a phone number and no email, so the ladder uses WhatsApp steps.
        var c = Client(p, "27AABCB2222B1ZI", "Bharat Foods LLP",
            new ClientContact("Bela Shah", "Accounts", "", "98200 11111", true, false));
        var (r, _) = Ask(p, Notice(p, c.Gstin, "ZD270000000003C", Today.AddDays(20)), c, note: "Include the debit notes.");
        var (cancelled, _) = Ask(p, Notice(p, c.Gstin, "ZD270000000004D", Today.AddDays(20)), c);
        // Change runs the given function over all of the notice's requests and returns null on
        // success. Here it cancels the second notice's request.
        Assert.Null(p.Requests.Change(c.Gstin, cancelled!.NoticeId, all => { all[0].Status = "cancelled"; return null; }));

        // Nine days before the due date: the first ask and the t-9 WhatsApp are both due.
        var t9 = r!.Reminders.Single(x => x.Step == "t9_whatsapp").ScheduledForUtc;
        // At the t-9 time both the initial ask and the t-9 step are due. The cancelled request
        // adds nothing.
        Assert.Equal(2, await p.Reminders.TickAsync(t9));
        // A minute later nothing is due, so sent steps are not sent again.
        Assert.Equal(0, await p.Reminders.TickAsync(t9.AddMinutes(1)));

        var stored = Stored(p, r).Reminders;
        // SentAtUtc is the time passed to the tick, not the clock.
        Assert.All(stored.Where(x => x.Step is "initial_whatsapp" or "t9_whatsapp"), x => { Assert.Equal("sent", x.Status); Assert.Equal(t9, x.SentAtUtc); });
        // The stored "98200 11111" is sent as 919820011111: spaces removed and 91 put in front.
        var messages = WhatsAppTo("919820011111");
        Assert.Equal(2, messages.Count);
        // None of the four checklist items has been received.
        Assert.Single(messages, m => m.Contains("reminder: 4 of 4 documents for GST notice ASMT-10 (ZD270000000003C)"));
        // The request's note does not go into the WhatsApp text.
        Assert.DoesNotContain(messages, m => m.Contains("ZD270000000004D") || m.Contains("debit notes"));
        // The cancelled request's steps are left scheduled, not marked sent or failed.
        Assert.All(Stored(p, cancelled).Reminders, x => Assert.Equal("scheduled", x.Status));
    }

    [Fact]
    public async Task WhatsApp_with_a_wrong_token_reports_the_APIs_error()
    {
        using var p = Office(whatsAppToken: "expired-token");
        var c = Client(p, "27AABCC3333C1Z9", "Chetan Motors",
            new ClientContact("Chetan Joshi", "Owner", "", "9820022222", true, false));
        var (r, _) = Ask(p, Notice(p, c.Gstin, "ZD270000000005E", Today.AddDays(20)), c);

        await p.Reminders.TickAsync(DateTime.UtcNow);
        var sent = Stored(p, r!).Reminders.Single(x => x.Step == "initial_whatsapp");
        Assert.Equal("failed", sent.Status);
        // The step's result carries the API's own error, prefixed with the channel name.
        Assert.Contains("WhatsApp: Invalid OAuth access token", sent.Result);
        // The stub recorded no message for this number.
        Assert.Empty(WhatsAppTo("919820022222"));
    }

    [Fact]
    public async Task A_poll_files_the_reply_against_its_request_makes_a_notice_of_a_forwarded_one_and_leaves_strangers_alone()
    {
        // The only test that polls: the seeded mailbox is read once per run.
        using var p = Office();
        var gupta = Client(p, Gupta, "Gupta Traders Private Limited",
            new ClientContact("Ramesh Gupta", "Accounts", "accounts@guptatraders.test", "", true, false));
        var mehta = Client(p, Mehta, "Mehta Textiles Private Limited");
        p.CurrentUser.Email = "priya@practice.test";
        Assert.Null(p.Users.Save(p.CurrentUser, "test"));

        var asmt = Notice(p, Gupta, "ZD271126004512X", Today.AddDays(20));
        // This request was created three days ago.
        var (open, _) = Ask(p, asmt, gupta, nowUtc: DateTime.UtcNow.AddDays(-3));
        var (later, _) = Ask(p, Notice(p, Gupta, "ZD271126009999Z", Today.AddDays(30)), gupta);
        // The second notice's request is cancelled, so a reply can be filed only against the
        // first.
        Assert.Null(p.Requests.Change(Gupta, later!.NoticeId, all => { all[0].Status = "cancelled"; return null; }));

        // The reply can't be filed at first (a file stands where its notice's files go): it stays
        // unread, and the next poll files it.
        var blocked = p.Paths.NoticeFilesDir(Gupta, asmt.Id);
        // A file placed where the notice's files folder goes stops the reply's attachment from
        // being filed.
        File.WriteAllText(blocked, "");
        // The first poll handles two mails and leaves the reply unread. Once the blocking file is
        // gone, the next poll handles the reply, and a third finds nothing.
        Assert.Equal(2, await p.Mailbox.PollAsync());
        File.Delete(blocked);
        Assert.Equal(1, await p.Mailbox.PollAsync());
        Assert.Equal(0, await p.Mailbox.PollAsync());

        var inbox = Assert.Single(Stored(p, open!).Inbox);
        Assert.Equal("purchase-register-2023-24.pdf", inbox.OriginalName);
        Assert.Equal("accounts@guptatraders.test", inbox.From);
        // The filed attachment also appears among the notice's files under the same stored name.
        Assert.Contains(p.Notices.Get(Gupta, asmt.Id)!.Files, f => f.StoredName == inbox.StoredName);
        Assert.Empty(Stored(p, later).Inbox);

        var forwarded = Assert.Single(p.Notices.ListForClient(mehta.Gstin));
        // The forwarded notice is created for the second client, with its source recorded as
        // email.
        Assert.Equal("email", forwarded.Source);
        Assert.Contains(forwarded.Files, f => f.OriginalName == "DRC-01_ZD241226007731Q.pdf");

        // Two notices made by the test plus the one from the forwarded mail.
        Assert.Equal(3, p.Notices.ListAll().Count);
        Assert.Equal(["client_documents", "notices_created", "sender_not_allowed"],
            p.Mailbox.Recent().Select(e => e.Result).OrderBy(x => x));
        // The mail from an address that is not allowed is logged with its sender.
        Assert.Equal("refunds@quick-gst-help.test", p.Mailbox.Recent().Single(e => e.Result == "sender_not_allowed").From);
    }

    [Fact]
    public async Task The_digest_goes_once_a_day_and_not_before_half_past_eight()
    {
        using var p = Office();
        var s = p.OfficeSettings.Load();
        // The digest is still sent with the SMTP user cleared.
        s.Smtp.User = "";
        Assert.Null(p.OfficeSettings.Save(s, "test"));
        p.CurrentUser.Email = "partner@practice.test";
        Assert.Null(p.Users.Save(p.CurrentUser, "test"));
        var c = Client(p, "27AABCD4444D1Z0", "Deepak Agencies");
        // Due in two days, so it falls in the digest's next-three-days group.
        Notice(p, c.Gstin, "ZD270000000006F", Today.AddDays(2));

        // 08:29 local time: nothing is sent. 08:30 sends, 16:29 the same day does not, and 08:31
        // the next day sends again.
        var morning = Today.ToDateTime(new TimeOnly(8, 29));
        Assert.Equal(0, await p.Digest.TickAsync(morning));
        Assert.Empty(MailTo("partner@practice.test"));
        Assert.Equal(1, await p.Digest.TickAsync(morning.AddMinutes(1)));
        Assert.Equal(0, await p.Digest.TickAsync(morning.AddHours(8)));
        var digest = Assert.Single(MailTo("partner@practice.test"));
        Assert.Contains("Due in the next 3 days (1)", digest.TextBody);
        // Each entry shows the client's name, the form and the notice reference.
        Assert.Contains("Deepak Agencies · ASMT-10 ZD270000000006F", digest.TextBody);
        Assert.Equal(1, await p.Digest.TickAsync(morning.AddDays(1).AddMinutes(1)));
    }
}
