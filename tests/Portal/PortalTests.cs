/*
 * Tests the GST portal jobs against the portal stub: signing in with a captcha and importing
 * notices with their PDFs. It also checks that an ended session is reported, and that returns are
 * synced into the returns store, where the risk radar raises risks. The constructor wires every
 * store to one temporary data folder, so each test starts empty. PortalSessions hands out a client
 * per GSTIN, and the fetcher and the sync take that client as an argument rather than holding one.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Tests.Portal;

/// <summary>
/// The portal jobs against the stand-in (stubs/portal.py and its taxpayers in stubs/portal/), with the
/// notice fetcher and returns sync built as Practice builds them.
/// </summary>
public sealed class PortalTests
{
    private const string Trader = "27AAPFU0939F1ZV";   // monthly filer, one new and one old notice
    private const string Castings = "29AAGCR4375J1ZU"; // quarterly filer, registration notice and more

    private readonly ILogger _log = Serilog.Core.Logger.None;
    private readonly NoticeStore _notices;
    private readonly NoticeFetcher _fetcher;
    private readonly ReturnsStore _returns;
    private readonly RiskRadar _risks;
    private readonly ReturnsSync _sync;
    private readonly PortalSessions _sessions;

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so this runs before every test.
    /// </summary>
    public PortalTests()
    {
        Support.StartStubs();
        // Set to the stub's address before any portal client is created.
        Environment.SetEnvironmentVariable("GSTGUARD_PORTAL_URL", Support.Portal);
        var settings = AppSettings.Load(Support.TempDir());
        var paths = settings.CreatePaths();
        var identity = MachineIdentity.Load(paths);
        var locks = new LeaseLock(paths, identity, _log, settings.LeaseSeconds, settings.HeartbeatSeconds);
        var audit = new AuditLog(paths, identity, _log);
        _notices = new NoticeStore(paths, locks, _log);
        // The factory lets PortalSessions create a client the first time a GSTIN asks for one.
        _sessions = new PortalSessions(() => new GstPortalClient(_log));
        _fetcher = new NoticeFetcher(paths, locks, _notices, audit, _log);
        _returns = new ReturnsStore(paths, _log);
        _risks = new RiskRadar(paths, locks, _returns, _log);
        // The sync gets the risk radar, so storing returns can raise risks, as the returns test
        // checks.
        _sync = new ReturnsSync(_returns, _risks, locks, audit, _log);
    }

    /// <summary>Fetches a captcha and answers it with the text the stand-in drew, as a person reading the image.</summary>
    private static async Task<PortalLoginResult> SignIn(GstPortalClient portal, string user, string password, string? captcha = null)
    {
        // Fetching a captcha makes the stub write the text it drew to portal-captcha.txt. Reading
        // the file afterwards gets the current answer.
        await portal.GetCaptchaAsync();
        var shown = File.ReadAllText(Path.Combine(Support.StubsState, "portal-captcha.txt"));
        // A captcha passed in replaces the drawn text, which lets a test send a wrong one.
        return await portal.LoginAsync(user, password, captcha ?? shown);
    }

    [Fact]
    public async Task Check_imports_the_new_notice_with_its_pdf_closes_the_old_one_and_then_imports_nothing()
    {
        var portal = _sessions.Get(Trader);
        Assert.True((await SignIn(portal, "udaytraders", "Uday@2025")).Ok);
        // Live returns the same client once its sign-in has succeeded.
        Assert.Same(portal, _sessions.Live(Trader));

        var first = await _fetcher.CheckAsync(Trader, portal, "tester");
        // Two notices found: the new one imported and the old one added already closed.
        Assert.Equal(("ok", 2, 1, 1), (first.Status, first.Found, first.Imported, first.AddedClosed));
        var all = _notices.ListForClient(Trader);
        var fresh = Assert.Single(all, n => n.Status == "received");
        Assert.Equal(("DRC-01A", "ZD270226012345K", 37500m), (fresh.FormType, fresh.ReferenceNo, fresh.AmountTax));
        var pdf = Assert.Single(fresh.Files, f => f.Kind == "notice");
        Assert.Equal("ZD270226012345K.pdf", pdf.OriginalName);
        // A real PDF body was downloaded, not an empty or error response.
        Assert.True(pdf.SizeBytes > 200);
        var old = Assert.Single(all, n => n.Status == "closed");
        Assert.Equal("ASMT-10", old.FormType);
        // The old notice is closed with an outcome that states its age.
        Assert.Contains("more than 90 days", old.Outcome);

        var second = await _fetcher.CheckAsync(Trader, portal, "tester");
        // A second check finds the same two notices and skips both, so already-stored notices are
        // recognised and not imported again.
        Assert.Equal((2, 0, 0, 2), (second.Found, second.Imported, second.AddedClosed, second.Skipped));
        Assert.Equal(2, _notices.ListForClient(Trader).Count);
        // Each check is kept in the history, one per run.
        Assert.Equal(2, _fetcher.Checks(Trader).Count);
    }

    [Fact]
    public async Task Check_brings_a_registration_notice_with_its_attachment_and_a_defaulter_notice_with_its_period()
    {
        var portal = _sessions.Get(Castings);
        Assert.True((await SignIn(portal, "ravicastings", "Ravi#2024")).Ok);

        var check = await _fetcher.CheckAsync(Castings, portal, "tester");
        // The case folder on the portal is a note, so the check is partial.
        Assert.Equal(("partial", 3, 2, 1), (check.Status, check.Found, check.Imported, check.AddedClosed));
        Assert.Contains(NoticeEndpoints.CaseFolderNote, check.Notes);
        var all = _notices.ListForClient(Castings);
        var reg = Assert.Single(all, n => n.FormType == "REG-17");
        // The notice PDF comes first, then the attachment under its original name.
        Assert.Equal(["notice", "attachment"], reg.Files.Select(f => f.Kind));
        Assert.Equal("Grounds for cancellation.pdf", reg.Files[1].OriginalName);
        var defaulter = Assert.Single(all, n => n.FormType == "GSTR-3A");
        // Periods are month and year as MMYYYY, as the returns test's keys show.
        Assert.Equal("032026", defaulter.TaxPeriod);
        Assert.StartsWith("Notice to return defaulter u/s 46: GSTR-3B for 032026", defaulter.Summary);
        Assert.Contains("For information", Assert.Single(all, n => n.Status == "closed").Outcome);
    }

    [Fact]
    public async Task A_wrong_captcha_and_a_wrong_password_are_refused_as_such()
    {
        var portal = _sessions.Get(Trader);
        var captcha = await SignIn(portal, "udaytraders", "Uday@2025", captcha: "WRONG1");
        Assert.Equal(PortalLoginStatus.InvalidCaptcha, captcha.Status);
        var password = await SignIn(portal, "udaytraders", "not-it");
        Assert.Equal(PortalLoginStatus.InvalidCredentials, password.Status);
        // After the failed sign-ins the client is not logged in and no live session is registered.
        Assert.False(portal.IsLoggedIn);
        Assert.Null(_sessions.Live(Trader));
    }

    [Fact]
    public async Task A_session_ended_by_a_sign_in_elsewhere_surfaces_and_the_check_records_it()
    {
        var portal = _sessions.Get(Trader);
        Assert.True((await SignIn(portal, "udaytraders", "Uday@2025")).Ok);
        // A second client signing into the same account ends the first client's session on the
        // stub.
        using (var elsewhere = new GstPortalClient(_log))
            Assert.True((await SignIn(elsewhere, "udaytraders", "Uday@2025")).Ok);

        // The first call on the ended session throws and marks the client as logged out.
        await Assert.ThrowsAsync<PortalSessionExpiredException>(() => NoticeEndpoints.SignedInGstinAsync(portal));
        Assert.False(portal.IsLoggedIn);
        // The check records the ended session as a status instead of throwing, and LastCheck
        // returns that record.
        var check = await _fetcher.CheckAsync(Trader, portal, "tester");
        Assert.Equal("session_expired", check.Status);
        Assert.Equal("session_expired", _fetcher.LastCheck(Trader)!.Status);
        var runs = await _sync.SyncRecentAsync(Trader, portal, "tester");
        // SyncRecentAsync returns one run, which carries the same status.
        Assert.Equal("session_expired", Assert.Single(runs).Status);
    }

    [Fact]
    public async Task Returns_sync_stores_the_months_and_raises_a_risk_where_3b_claims_more_than_2b()
    {
        var portal = _sessions.Get(Trader);
        Assert.True((await SignIn(portal, "udaytraders", "Uday@2025")).Ok);

        var rec = await _sync.SyncAsync(Trader, "2025-26", portal, "tester");
        // A monthly filer has 12 periods in financial year 2025-26.
        Assert.Equal(("ok", 12), (rec.Status, rec.Periods));
        var months = _returns.Load(Trader, "2025-26");
        Assert.Equal(12, months.Count);
        // February 2026 holds every return kind the store knows.
        Assert.Equal(ReturnsStore.Kinds.OrderBy(k => k), months["022026"].Keys.OrderBy(k => k));
        Assert.Single(_returns.Syncs(Trader));
        var risk = Assert.Single(_risks.List(Trader));
        Assert.Equal("itc_excess", risk.Kind);
        var month = Assert.Single(risk.Months);
        // February 2026: GSTR-3B claims 90000 against 52500 in GSTR-2B, an excess of 37500.
        Assert.Equal(("022026", 90000m, 52500m), (month.Period, month.A, month.B));
        // The year as the Returns page shows it: each month's tax paid from ITC and in cash.
        var year = YearSummary.Build(_returns, Trader, "2025-26", DateOnly.FromDateTime(DateTime.Today));
        // Tax paid from ITC 166000 plus cash 113000 gives the liability of 279000.
        Assert.Equal((279000m, 166000m, 113000m), (year.Liability, year.PaidFromItc, year.PaidInCash));
        // The three months with a GSTR-3B paid 50000 + 18000 + 45000 in cash, the year's 113000.
        Assert.Equal([50000m, 18000m, 45000m], year.Months.Where(m => m.Has3B).Select(m => m.PaidInCash));

        // A quarterly filer: returns are read for quarter-end months only, through the quarterly GSTR-2B,
        // and the quarter whose GSTR-3B is not filed is overdue.
        var castings = _sessions.Get(Castings);
        Assert.True((await SignIn(castings, "ravicastings", "Ravi#2024")).Ok);
        Assert.Equal("ok", (await _sync.SyncAsync(Castings, "2025-26", castings, "tester")).Status);
        var quarter = _returns.Load(Castings, "2025-26");
        // December 2025 ends a quarter, so its returns are read.
        Assert.Equal(["gstr2b", "gstr3b", "gstr3b_auto", "rolestatus"], quarter["122025"].Keys.OrderBy(k => k));
        // November 2025 does not end a quarter, so only its role status is stored.
        Assert.Equal(["rolestatus"], quarter["112025"].Keys);
        var overdue = Assert.Single(_risks.List(Castings));
        // The quarter ending March 2026 has no GSTR-3B filed, which raises a not_filed risk for
        // that period.
        Assert.Equal(("not_filed", "032026", "GSTR-3B"), (overdue.Kind, overdue.Months.Single().Period, overdue.Months.Single().Return));
    }
}
