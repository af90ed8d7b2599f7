using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// Reply drafts, every version of them. One file per notice, kept in that notice's folder
/// beside requests.json:
///
///   clients/{gstin}/notices/{id}/drafts.json
///
/// Every change is made under the notice's drafts lease, so two PCs cannot clobber each other.
///
/// The draft the engine sends back is JSON of this shape:
/// {"sections": [{"issue": 1 or null, "key": "...", "title": "...", "text": "...", "evidence": ["E1"]}],
///  "open_points": ["..."]}
/// </summary>
public sealed class ReplyDrafts
{
    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;
    private readonly NoticeStore _notices;
    private readonly ILogger _log;

    public ReplyDrafts(DataPaths paths, LeaseLock locks, NoticeStore notices, ILogger log)
    {
        _paths = paths;
        _locks = locks;
        _notices = notices;
        _log = log;
    }

    private string DraftsFile(string gstin, string noticeId)
        => Path.Combine(_paths.NoticeDir(gstin, noticeId), "drafts.json");

    public static string LockKey(string noticeId) => "drafts-" + noticeId;

    /// <summary>Every version drafted for one notice, in the order they were started.</summary>
    public List<ReplyDraft> ForNotice(string gstin, string noticeId)
    {
        try
        {
            return AtomicFile.ReadJson<List<ReplyDraft>>(DraftsFile(gstin, noticeId)) ?? [];
        }
        catch (JsonException ex)
        {
            // A damaged record must not take the review queue down with it.
            _log.Warning(ex, "drafts: damaged file for {Notice}", noticeId);
            return [];
        }
    }

    /// <summary>The newest version, or null when nothing has been drafted yet.</summary>
    public ReplyDraft? Latest(string gstin, string noticeId)
        => ForNotice(gstin, noticeId).OrderByDescending(d => d.Version).FirstOrDefault();

    /// <summary>
    /// Drafts a new version: gathers the notice, the positions and the client's documents,
    /// lists the annexures, asks the engine, and checks its answer. A version the engine could
    /// not draft is stored too, with Status "failed" and its Error.
    /// </summary>
    public async Task<ReplyDraft> GenerateAsync(Notice notice, string legalName, string tradeName,
        IReadOnlyList<ClientRequest> requests, NoticeAnalysisResult analysis, IDraftService service, string actor)
    {
        var pdf = NoticePdf(notice);
        var now = DateTime.UtcNow;
        var d = new ReplyDraft
        {
            Id = $"{now:yyyyMMddHHmmssfff}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant()}",
            ReplyForm = NoticeTypes.Find(notice.FormType)?.Reply ?? "Reply",
            Evidence = EvidenceFrom(requests, analysis),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            CreatedBy = actor,
        };
        // The number is taken under the lease and the version is kept as "generating" while the
        // engine works, so two PCs drafting at once get two numbers.
        Throw(Change(notice, all =>
        {
            d.Version = all.Select(x => x.Version).DefaultIfEmpty().Max() + 1;
            all.Add(d);
            return null;
        }));

        JsonNode? answer;
        string? error;
        try
        {
            (answer, d.Model, error) = await service.DraftAsync(Prompt(notice, legalName, tradeName, d, analysis), pdf);
        }
        catch (Exception ex)
        {
            // Stored as failed rather than left "generating" for good.
            (answer, error) = (null, ex.Message);
        }

        if (error is null && answer is JsonObject draft)
        {
            d.Sections = (draft["sections"] as JsonArray ?? []).OfType<JsonObject>().Select((s, i) =>
            {
                int? issue = s["issue"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
                return new DraftSection
                {
                    Issue = issue,
                    Key = Str(s["key"]) is { Length: > 0 } k ? k : issue is { } q ? "issue-" + q : "part-" + (i + 1),
                    Title = Str(s["title"]) is { Length: > 0 } t ? t : issue is { } r ? "Issue " + r : "Reply",
                    Text = Str(s["text"]).Trim(),
                    Evidence = (s["evidence"] as JsonArray ?? []).Select(Str).Where(x => x.Length > 0).ToList(),
                };
            }).ToList();
            d.OpenPoints = (draft["open_points"] as JsonArray ?? []).Select(Str).Where(x => x.Length > 0).ToList();
            d.Checks = Check(notice, analysis, d);
            d.Status = "draft";
        }
        else
        {
            d.Status = "failed";
            d.Error = error ?? "The OCR server sent no draft.";
        }
        d.UpdatedAtUtc = DateTime.UtcNow;
        Throw(Change(notice, all =>
        {
            var i = all.FindIndex(x => x.Id == d.Id);
            if (i < 0) all.Add(d); else all[i] = d;
            return null;
        }));
        return d;
    }

    /// <summary>
    /// Saves the team's text for one section. An edit clears an approval, since the approval was
    /// of the text as it stood. Returns null on success or a user-facing error.
    /// </summary>
    public string? EditSection(Notice notice, string draftId, string key, string text,
        NoticeAnalysisResult analysis, string actor)
        => Change(notice, all =>
        {
            var d = all.FirstOrDefault(x => x.Id == draftId);
            var s = d?.Sections.FirstOrDefault(x => x.Key == key);
            if (d is null || s is null) return "This part of the draft no longer exists. Close the draft and open it again.";
            s.Text = text.Trim();
            s.Origin = "team";
            s.EditedBy = actor;
            s.EditedAtUtc = d.UpdatedAtUtc = DateTime.UtcNow;
            if (d.Status == "approved")
            {
                d.Status = "draft";
                d.ApprovedBy = "";
                d.ApprovedAtUtc = null;
            }
            d.Checks = Check(notice, analysis, d);
            return null;
        });

    /// <summary>
    /// Moves a draft on: in_review, changes_requested (the note is the change asked for) or
    /// approved. Only a partner approves, and a checklist with problems blocks approval unless
    /// it is overridden with a note. Returns null on success or a user-facing error.
    /// </summary>
    public string? SetStatus(Notice notice, string draftId, string to, string note, bool isPartner,
        bool overrideChecks, string actor)
    {
        if (to == "approved" && !isPartner) return "Only a partner can approve a reply.";
        return Change(notice, all =>
        {
            var d = all.FirstOrDefault(x => x.Id == draftId);
            if (d is null) return "This draft no longer exists. Close it and open it again.";
            if (to == "approved")
            {
                var problems = d.Checks.Problems();
                if (problems.Count > 0 && !(overrideChecks && note.Trim().Length > 0))
                    return "The review checklist is not clear: " + string.Join("; ", problems) +
                        ". Fix the text, or give the reason for approving anyway.";
                d.ApprovedBy = actor;
                d.ApprovedAtUtc = DateTime.UtcNow;
            }
            if (to == "changes_requested") d.ReviewNote = note.Trim();
            d.Status = to;
            d.UpdatedAtUtc = DateTime.UtcNow;
            return null;
        });
    }

    /// <summary>Writes the reply as a Word document: each section's title and text, then the
    /// list of annexures.</summary>
    public static void WriteDocx(ReplyDraft draft, string path)
    {
        var body = new Body();
        void Add(string text, bool bold)
        {
            var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            if (bold) run.RunProperties = new RunProperties(new Bold());
            body.Append(new Paragraph(run));
        }
        foreach (var s in draft.Sections)
        {
            Add(s.Title, true);
            foreach (var line in s.Text.Replace("\r\n", "\n").Split('\n')) Add(line, false);
        }
        if (draft.Evidence.Count > 0)
        {
            Add("Annexures", true);
            foreach (var e in draft.Evidence) Add(e.Id + "  " + e.Label, false);
        }
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(body);
    }

    /// <summary>Applies a change under the notice's drafts lease. Returns null on success or a
    /// user-facing error.</summary>
    private string? Change(Notice notice, Func<List<ReplyDraft>, string?> change)
    {
        string? error = null;
        var r = _locks.Run(LockKey(notice.Id), "reply drafts", () =>
        {
            // Re-read inside the lease, so another PC's earlier write is kept.
            var all = ForNotice(notice.Gstin, notice.Id);
            error = change(all);
            if (error == null) AtomicFile.WriteJson(DraftsFile(notice.Gstin, notice.Id), all);
        }, TimeSpan.FromSeconds(10));
        if (r.Outcome == LockOutcome.ShareUnavailable)
            return "The shared data folder can't be reached. Check the office network and try again.";
        return !r.Acquired ? "Another PC is updating this notice's drafts. Try again in a moment." : error;
    }

    private static void Throw(string? error)
    {
        if (error is not null) throw new IOException(error);
    }

    /// <summary>The notice's own PDF, sent with the prompt; null when none is filed.</summary>
    private byte[]? NoticePdf(Notice n)
    {
        var f = n.Files.FirstOrDefault(x => x.Kind == "notice" && x.StoredName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        return f is null ? null : File.ReadAllBytes(_notices.FilePath(n, f));
    }

    /// <summary>
    /// The annexures the reply may cite: the month-by-month returns comparison of each issue the
    /// analysis checked, then every document asked of the client, received or not.
    /// </summary>
    private static List<Evidence> EvidenceFrom(IReadOnlyList<ClientRequest> requests, NoticeAnalysisResult analysis)
    {
        var list = new List<Evidence>();
        foreach (var f in analysis.Issues.Where(f => f.ReturnsGap is not null))
            list.Add(new Evidence
            {
                Id = "E" + (list.Count + 1), Label = $"Returns compared month by month, issue {f.Seq}",
                Kind = "csv", Status = "computed", Issue = f.Seq, Amount = f.ReturnsGap,
            });
        foreach (var i in requests.Where(r => r.Status != "cancelled").SelectMany(r => r.Items)
                     .Where(i => i.Kind == "document" && i.Status != "waived"))
            list.Add(new Evidence
            {
                Id = "E" + (list.Count + 1), Label = i.Label, Kind = "document", Files = i.Files.ToList(),
                Status = i.Status is "received" or "accepted" ? "provided" : "missing",
                ClientNote = i.ClientNote, Issue = i.IssueSeq, Amount = i.Amount,
            });
        return list;
    }

    /// <summary>The notice, each issue with the team's position and what the returns say, and the
    /// annexures, after the instructions on what to write and in which shape.</summary>
    private static string Prompt(Notice n, string legalName, string tradeName, ReplyDraft d, NoticeAnalysisResult analysis)
    {
        var p = new StringBuilder();
        p.AppendLine("Draft the reply of a GST practice to the notice below, for a partner to review.");
        p.AppendLine("Answer with JSON only: {\"sections\": [{\"issue\": the issue number or null, \"key\": \"...\", " +
            "\"title\": \"...\", \"text\": \"...\", \"evidence\": [annexure ids]}], \"open_points\": [\"...\"]}.");
        p.AppendLine("Write a covering reply (issue null) and one section per issue. Follow the position given on " +
            "each issue; where none is given, stay neutral and put what the CA must decide in open_points. " +
            "Quote only amounts given here and cite only the annexure ids listed.");
        p.AppendLine();
        p.AppendLine($"Taxpayer: {legalName}" + (tradeName.Length > 0 ? $" (trade name {tradeName})" : "") + $", GSTIN {n.Gstin}");
        p.AppendLine($"Notice: {n.FormType} {n.ReferenceNo} dated {n.IssueDate:dd MMM yyyy}, reply due {n.DueDate:dd MMM yyyy}, reply in {d.ReplyForm}");
        p.AppendLine($"Section {n.Section}, tax period {n.TaxPeriod}, financial year {n.FinancialYear}");
        p.AppendLine($"Demand: tax {Money.Inr(n.AmountTax)}, interest {Money.Inr(n.AmountInterest)}, penalty {Money.Inr(n.AmountPenalty)}");
        if (n.Summary.Length > 0) p.AppendLine("Summary: " + n.Summary);
        foreach (var i in n.Issues.OrderBy(i => i.Seq))
        {
            p.AppendLine();
            p.AppendLine($"Issue {i.Seq}: {i.Description}");
            p.AppendLine($"  Period {i.Period}; tax {Money.Inr(i.AmountTax)}, interest {Money.Inr(i.AmountInterest)}, penalty {Money.Inr(i.AmountPenalty)}");
            if (i.DeptWorking.Length > 0) p.AppendLine("  Department's working: " + i.DeptWorking);
            p.AppendLine("  Our position: " + (i.Position ?? "none yet") + (i.PositionNote.Length > 0 ? " - " + i.PositionNote : "") +
                (i.Payable is { } pay ? "; payable " + Money.Inr(pay) : ""));
            if (analysis.Issues.FirstOrDefault(f => f.Seq == i.Seq) is { Finding.Length: > 0 } finding)
                p.AppendLine("  Returns: " + finding.Finding);
        }
        p.AppendLine();
        p.AppendLine(d.Evidence.Count == 0 ? "Annexures: none" : "Annexures:");
        foreach (var e in d.Evidence)
            p.AppendLine($"[{e.Id}] {e.Label} (issue {e.Issue?.ToString() ?? "all"}, {e.Status})");
        return p.ToString();
    }

    /// <summary>Works out the checklist from the notice, the analysis and the draft's own sections
    /// and annexures, independently of what the engine says about itself.</summary>
    private static DraftChecks Check(Notice n, NoticeAnalysisResult analysis, ReplyDraft d)
    {
        var docs = d.Evidence.Where(e => e.Kind == "document").ToList();
        var ids = d.Evidence.Select(e => e.Id).ToHashSet();
        bool Answered(int seq) => d.Sections.Any(s => s.Issue == seq && s.Text.Length > 0);

        // Every amount the notice, the positions and the analysis give, in both ways it is written.
        var values = new List<decimal> { n.AmountTax, n.AmountInterest, n.AmountPenalty, n.AmountTotal };
        var texts = new List<string> { n.Summary };
        foreach (var i in n.Issues)
        {
            values.AddRange([i.AmountTax, i.AmountInterest, i.AmountPenalty, i.Total, i.Payable ?? 0]);
            texts.AddRange([i.DeptWorking, i.PositionNote]);
        }
        foreach (var f in analysis.Issues)
        {
            values.AddRange([f.Dept, f.ReturnsGap ?? 0, f.Interest, f.SuggestedPayable]);
            values.AddRange(f.Months.Select(m => m.Amount));
            texts.Add(f.Finding);
        }
        values.AddRange(d.Evidence.Select(e => e.Amount ?? 0));
        var known = values.SelectMany(v => new[] { Money.Inr(v), Money.Short(v) })
            .Concat(texts.SelectMany(Figures)).ToHashSet();

        return new DraftChecks
        {
            AnnexuresTotal = docs.Count,
            AnnexuresReceived = docs.Count(e => e.Status == "provided"),
            AnnexuresPending = docs.Count(e => e.Status == "missing"),
            UnknownFigures = d.Sections.SelectMany(s => Figures(s.Text)).Where(f => !known.Contains(f)).Distinct().ToList(),
            UnknownEvidence = d.Sections.SelectMany(s => s.Evidence).Where(e => !ids.Contains(e)).Distinct().ToList(),
            UncitedIssues = n.Issues.Select(i => i.Seq)
                .Where(q => Answered(q) && !d.Sections.Any(s => s.Issue == q && s.Evidence.Count > 0)).ToList(),
            MissingIssues = n.Issues.Select(i => i.Seq).Where(q => !Answered(q)).ToList(),
        };
    }

    /// <summary>
    /// The rupee figures in a text, each written the way <see cref="Money"/> writes it, so that
    /// "Rs. 120000", "₹1,20,000" and "₹ 1.20 lakh" compare with the amounts they stand for.
    /// </summary>
    private static IEnumerable<string> Figures(string text)
        => Regex.Matches(text ?? "", @"(?:₹|\bRs\.?|\bINR)\s?(\d[\d,]*(?:\.\d+)?)(?:\s?(L|lakh|Cr|crore)\b)?", RegexOptions.IgnoreCase)
            .Cast<Match>().Select(m =>
            {
                var v = decimal.Parse(m.Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
                return m.Groups[2].Value.ToLowerInvariant() switch
                {
                    "l" or "lakh" => $"₹{v:0.00} L",
                    "cr" or "crore" => $"₹{v:0.00} Cr",
                    _ => Money.Inr(v),
                };
            });

    /// <summary>A string value, or "" for anything else.</summary>
    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
