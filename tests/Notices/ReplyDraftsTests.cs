/*
 * Tests reading a notice PDF and drafting its reply against the OCR relay stub started by
 * Support.StartStubs. Open creates a notice with two issues and attaches its PDF. It adds one
 * client request with one received and one pending item, and runs an analysis on a fixed date.
 * ReplyDrafts gets all of these, plus an OcrServerDrafts service whose licence token comes from a
 * delegate. The tests then generate drafts and check the version numbers, the checklist on each
 * draft, partner approval, and the Word file written from a draft.
 */
using System.Net.Http;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Notices;

/// <summary>Reading a notice and drafting its reply through the OCR relay stand-in, with the
/// services built as Practice builds them.</summary>
public sealed class ReplyDraftsTests
{
    /// <summary>
    /// The same sample ASMT-10 PDF the notice store tests use. The reader test expects one page and
    /// the figures asserted below.
    /// </summary>
    private static readonly string Pdf = Path.Combine(Support.Root, "tests", "Data", "asmt10-notice.pdf");
    /// <summary>
    /// The notice is created under this GSTIN, and Latest and ForNotice look drafts up by it.
    /// </summary>
    private const string Gstin = "29ABCDE1234F1ZW";

    // A licence in hand, as Program has one after activation; its Token is all the relay calls use.
    private static readonly Licence Licence = new() { Token = "test-token" };

    /// <summary>
    /// Bundles everything a test needs, so Generate passes the same notice, requests and analysis
    /// on every call.
    /// </summary>
    private sealed record Office(ReplyDrafts Drafts, IDraftService DraftService, Notice Notice,
        List<ClientRequest> Requests, NoticeAnalysisResult Analysis);

    private static Office Open()
    {
        // The stubs must be running before Support.OcrRelay is read and the relay URL is put into
        // settings.
        Support.StartStubs();
        var settings = AppSettings.Load(Support.TempDir());
        settings.OcrRelayUrl = Support.OcrRelay;
        var log = Logger.None;
        var paths = settings.CreatePaths();
        // One LeaseLock instance is passed to the notice store, the risk radar and ReplyDrafts, so
        // all of them take leases under the same machine identity.
        var locks = new LeaseLock(paths, MachineIdentity.Load(paths), log, settings.LeaseSeconds, settings.HeartbeatSeconds);
        var notices = new NoticeStore(paths, locks, log);
        var returns = new ReturnsStore(paths, log);

        // Issue amounts 120000 + 45500 add up to the notice's 165500. Only issue 1 has a position
        // ("contest"), which the generate test relies on.
        var created = notices.Create(new Notice
        {
            Gstin = Gstin, FormType = "ASMT-10", ReferenceNo = "ZD2903250012345", FinancialYear = "2023-24",
            AmountTax = 165500,
            Issues =
            [
                new() { Seq = 1, Description = "Excess ITC claimed in GSTR-3B over GSTR-2B", AmountTax = 120000, Position = "contest" },
                new() { Seq = 2, Description = "Outward supplies in GSTR-1 exceed GSTR-3B", AmountTax = 45500 },
            ],
        }, "staff");
        Assert.True(created.Ok, created.Message);
        // The notice returned by AddFile, which carries the attached PDF and the newer version, is
        // the one the tests work with.
        var filed = notices.AddFile(created.Notice!, Pdf, "notice", "staff");
        Assert.True(filed.Ok, filed.Message);
        var n = filed.Notice!;
        // Request items refer to issues by IssueSeq. Issue 1's register is received and issue 2's
        // item has no status, which gives the 2 total, 1 received, 1 pending expected later.
        List<ClientRequest> requests =
        [
            new() { Items = [new() { IssueSeq = 1, Label = "Purchase register", Status = "received" },
                             new() { IssueSeq = 2, Label = "GSTR-1 reconciliation" }] },
        ];
        // A fixed date makes the analysis independent of the day the tests run.
        var analysis = NoticeAnalysis.Analyse(n, new RiskRadar(paths, locks, returns, log), returns,
            new PurchaseRecon(paths, returns, log), requests, new DateOnly(2025, 4, 1));
        return new(new ReplyDrafts(paths, locks, notices, log),
            new OcrServerDrafts(settings.OcrRelayUrl, () => Licence?.Token), n, requests, analysis);
    }

    /// <summary>
    /// Every draft uses the same firm name, an empty second text argument and user "staff". Any
    /// service passed in replaces the default relay-backed one.
    /// </summary>
    private static Task<ReplyDraft> Generate(Office o, IDraftService? service = null)
        => o.Drafts.GenerateAsync(o.Notice, "Shree Ganesh Traders", "", o.Requests, o.Analysis,
            service ?? o.DraftService, "staff");

    [Fact]
    public void Reader_fills_the_fields_from_a_text_pdf_and_needs_the_licence()
    {
        Support.StartStubs();
        // The token delegate is read when Read runs, so the licence can change after the reader is
        // built.
        var read = new NoticeReader(Support.OcrRelay, () => Licence?.Token).Read(Pdf);
        Assert.True(read.Ok, read.Message);
        var r = read.Reading!;
        Assert.True(r.IsGstNotice);
        Assert.Equal(Gstin, r.Gstin);
        Assert.Equal("ZD2903250012345", r.ReferenceNo);
        Assert.Equal("ASMT-10", r.FormType);
        Assert.Equal(new DateOnly(2025, 3, 15), r.IssueDate);
        Assert.Equal(new DateOnly(2025, 4, 14), r.DueDate);
        // The amounts must come back as numbers, one per issue and in issue order.
        Assert.Equal([120000m, 45500m], r.Issues.Select(i => i.AmountTax));
        Assert.Equal(1, r.Pages);

        // Without a licence it refuses before calling out: nothing listens on port 9.
        Licence? none = null;
        var refused = new NoticeReader("http://127.0.0.1:9", () => none?.Token).Read(Pdf);
        Assert.False(refused.Ok);
        // The refusal message names the licence.
        Assert.Contains("licence", refused.Message);

        // An answer with an amount as text, or a name as a number, is a failed read, not a crash.
        var odd = new NoticeReader(Support.OcrRelay, () => Licence?.Token,
            new Answer("""{"success":true,"data":{"officer":7,"amount_tax":"1,20,000"}}""")).Read(Pdf);
        // The third constructor argument replaces the HTTP handler, so this read gets Answer's
        // fixed JSON and never reaches the relay.
        Assert.False(odd.Ok);
    }

    /// <summary>A relay whose every answer is the given JSON.</summary>
    private sealed class Answer(string json) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with status 200 and the same body, whatever the URL or method.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Fact]
    public async Task Generate_writes_one_section_per_issue_and_numbers_the_versions()
    {
        var o = Open();
        var first = await Generate(o);
        Assert.Equal(("draft", 1), (first.Status, first.Version));
        // An ASMT-10 notice gets an ASMT-11 reply.
        Assert.Equal("ASMT-11", first.ReplyForm);
        Assert.NotEmpty(first.Model);
        // One section per issue, numbered as the issues are. The next line requires at least one
        // more section that belongs to no issue.
        Assert.Equal([1, 2], first.Sections.Where(s => s.Issue is not null).Select(s => s.Issue!.Value));
        Assert.Contains(first.Sections, s => s.Issue is null);
        // The received register is cited for issue 1; issue 2 has no position and its document is pending.
        Assert.Equal(["E1"], first.Sections.Single(s => s.Issue == 1).Evidence);
        // Issue 2 has no position and its only document is pending, so nothing is cited for it.
        Assert.Equal([2], first.Checks.UncitedIssues);
        // The two request items make 2 annexures: issue 1's received and issue 2's pending.
        Assert.Equal((2, 1, 1), (first.Checks.AnnexuresTotal, first.Checks.AnnexuresReceived, first.Checks.AnnexuresPending));
        Assert.True(first.Checks.FiguresOk && first.Checks.CoverageOk);
        Assert.Contains(first.OpenPoints, p => p.StartsWith("Issue 2"));

        var second = await Generate(o);
        // Each generate adds a new version instead of replacing the last, and Latest returns the
        // highest.
        Assert.Equal(2, second.Version);
        Assert.Equal(2, o.Drafts.Latest(Gstin, o.Notice.Id)!.Version);

        // A refused call is kept as a failed version with its error.
        var failed = await Generate(o, new OcrServerDrafts(Support.OcrRelay, () => null!));
        // A delegate returning no token makes the service refuse the call. The failed attempt
        // still takes the next number, 3.
        Assert.Equal(("failed", 3), (failed.Status, failed.Version));
        Assert.Contains("licence", failed.Error);
        // ForNotice lists every version of the notice oldest first, failures included.
        Assert.Equal(["draft", "draft", "failed"], o.Drafts.ForNotice(Gstin, o.Notice.Id).Select(d => d.Status));
    }

    [Fact]
    public async Task Only_a_partner_approves_and_an_edit_or_open_problem_stands_in_the_way()
    {
        var o = Open();
        var d = await Generate(o);
        // Single works only while one draft exists, so the edits below must change the draft in
        // place rather than add versions.
        string Status() => o.Drafts.ForNotice(Gstin, o.Notice.Id).Single().Status;

        // SetStatus returns null on success and a message on refusal. A non-partner's approval is
        // refused and the status stays draft.
        Assert.NotNull(o.Drafts.SetStatus(o.Notice, d.Id, "approved", "", isPartner: false, false, "staff"));
        Assert.Equal("draft", Status());
        Assert.Null(o.Drafts.SetStatus(o.Notice, d.Id, "approved", "", isPartner: true, false, "partner"));
        Assert.Equal("approved", Status());

        // An edit clears the approval; a figure from nowhere is a problem on the checklist.
        Assert.Null(o.Drafts.EditSection(o.Notice, d.Id, "issue-1", " The correct figure is ₹9,99,999. ", o.Analysis, "staff"));
        var edited = o.Drafts.Latest(Gstin, o.Notice.Id)!;
        Assert.Equal(("draft", ""), (edited.Status, edited.ApprovedBy));
        var section = edited.Sections.Single(s => s.Key == "issue-1");
        // An edited section is marked as the team's work and records who edited it.
        Assert.Equal(("team", "staff", "The correct figure is ₹9,99,999."), (section.Origin, section.EditedBy, section.Text));
        // ₹9,99,999 appears nowhere in the notice or the analysis, so the check lists it as
        // unknown.
        Assert.Equal(["₹9,99,999"], edited.Checks.UnknownFigures);

        // While the unknown figure stands, a partner can't approve without overriding the checks.
        // The next line shows that an override with a blank reason is refused too.
        Assert.NotNull(o.Drafts.SetStatus(o.Notice, d.Id, "approved", "", true, false, "partner"));
        Assert.NotNull(o.Drafts.SetStatus(o.Notice, d.Id, "approved", " ", true, overrideChecks: true, "partner"));
        Assert.Equal("draft", Status());
        // An override with a real reason is accepted.
        Assert.Null(o.Drafts.SetStatus(o.Notice, d.Id, "approved", "Figure agreed with the client", true, true, "partner"));
        Assert.Equal("approved", Status());

        // A figure the notice gives, in lakh, is known.
        Assert.Null(o.Drafts.EditSection(o.Notice, d.Id, "issue-1", "ITC of ₹1.20 lakh is disputed.", o.Analysis, "staff"));
        Assert.True(o.Drafts.Latest(Gstin, o.Notice.Id)!.Checks.FiguresOk);
    }

    [Fact]
    public async Task WriteDocx_writes_a_valid_package_with_the_sections_text()
    {
        var d = await Generate(Open());
        var path = Path.Combine(Support.TempDir(), "reply.docx");
        // WriteDocx is static and needs only the draft and an output path.
        ReplyDrafts.WriteDocx(d, path);
        using var doc = WordprocessingDocument.Open(path, false);
        // The OpenXML SDK validator must report no schema errors in the written package.
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        // InnerText joins all of the body's text, so each title and section text is found as a
        // substring.
        var text = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.All(d.Sections, s => Assert.Contains(s.Title, text));
        Assert.All(d.Sections, s => Assert.Contains(s.Text, text));
    }
}
