using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// Pulls a client's own notices and orders from the GST portal into the notice store. A check confirms
/// which taxpayer is signed in, then goes through the portal's listing one notice at a time: new ones
/// are imported with their PDF and attachments, hand-entered ones are linked, old ones are recorded
/// closed, and known ones whose download is still owed are completed. Every check is recorded.
/// </summary>
public sealed class NoticeFetcher
{
    /// <summary>Notices older than this window at first sight are closed, not added as open work.</summary>
    public const int RecentDays = 90;

    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;
    private readonly NoticeStore _notices;
    private readonly AuditLog? _audit;
    private readonly ILogger _log;
    private readonly Func<DateOnly> _today;

    // The wording of the notes left on a notice whose download is still owed.
    private static readonly Regex DownloadNote = new(
        "could not be downloaded|stopped sending|next check tries again",
        RegexOptions.IgnoreCase);

    public NoticeFetcher(DataPaths paths, LeaseLock locks, NoticeStore notices, AuditLog? audit, ILogger log,
        Func<DateOnly>? today = null)
    {
        _paths = paths; _locks = locks; _notices = notices; _audit = audit; _log = log;
        // Local calendar date; the age rule and OutcomeOn use it, while check times are UTC.
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
    }

    public static string LockKey(string gstin) => "portal-check-" + gstin;

    /// <summary>
    /// Whether a remote demand/order should be brought in as open work or recorded closed. Informational
    /// documents are always recorded closed; anything whose latest date is more than
    /// <see cref="RecentDays"/> days back is recorded closed as "older".
    /// </summary>
    public static (bool Import, string Reason) ImportDecision(PortalItem item, DateOnly today)
    {
        if (item.Informational) return (false, "informational");
        // Max over nullable dates skips nulls and yields null when both dates are missing.
        var latest = new[] { item.IssueDate, item.DueDate }.Where(d => d != null).Max();
        if (latest == null) return (true, "");
        // Strictly more than RecentDays: a latest date exactly 90 days back is still imported, 91
        // days back is closed as "older". A due date in the future gives a negative gap and
        // imports.
        return today.DayNumber - latest.Value.DayNumber > RecentDays ? (false, "older") : (true, "");
    }

    // ----- the whole check -------------------------------------------------------------------------

    public async Task<PortalCheck> CheckAsync(string gstin, GstPortalClient portal, string? actor,
        CancellationToken ct = default)
    {
        // The id starts with a millisecond timestamp so record names sort by time, which LastCheck
        // relies on; the machine part keeps ids from two PCs distinct.
        var check = new PortalCheck
        {
            Id = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{DataPaths.SafeSegment(_locks.Identity.MachineName)}",
            Gstin = gstin, StartedAtUtc = DateTime.UtcNow, StartedBy = actor, Machine = _locks.Identity.MachineName,
        };

        // One check per client at a time, office-wide: two operators refreshing the same mirror at once
        // would both file the same documents.
        var lease = _locks.TryAcquire(LockKey(gstin), "GST portal check");
        // A refused check returns before the record and audit below, so it leaves no trace in the
        // history.
        if (!lease.Acquired)
        {
            check.Status = "busy";
            check.Error = lease.Outcome == LockOutcome.Busy
                ? $"This client's portal is being checked on {lease.Holder?.MachineName} by {lease.Holder?.UserName}. Try again when it has finished."
                : "The shared data folder can't be reached. Check the office network and try again.";
            return check;
        }
        // Disposed only when the method returns, so the record file and audit entry are written
        // while the lease is still held.
        using var handle = lease.Handle;

        // Only the exception types caught below end in a recorded, audited check; any other,
        // cancellation included, leaves this method with nothing written.
        try
        {
            var signedIn = await NoticeEndpoints.SignedInGstinAsync(portal, ct)
                ?? throw new PortalException("Could not confirm which taxpayer is signed in; nothing was imported.");
            // Exact, case-sensitive comparison, made before anything is listed, so another
            // taxpayer's notices are never filed here.
            if (signedIn != gstin)
                throw new WrongTaxpayerException(
                    $"The portal login belongs to GSTIN {signedIn}, not {gstin}. Nothing was imported. Check the username saved for this client.");

            // Read once per check, so notices created during this loop are not in it; the listed
            // set below is what stops a repeated portal row from being imported twice.
            var existing = _notices.ListForClient(gstin);
            var listed = new HashSet<string>();    // refs the portal listed this time

            foreach (var raw in await NoticeEndpoints.ListAsync(portal, ct))
            {
                PortalItem? item = null;
                try
                {
                    item = NoticeEndpoints.ToItem(raw);
                    // The portal ref is the key for duplicates, links and retries, so a row
                    // without one is refused.
                    if (item.PortalRef.Length == 0)
                        throw new PortalException("A notice on the portal had no reference; the portal mapping needs checking.");
                    // A repeated reference in the same listing is skipped without being counted in
                    // Found.
                    if (!listed.Add(item.PortalRef)) continue;

                    check.Found++;
                    switch (await HandleAsync(gstin, portal, raw, item, existing, check, actor, ct))
                    {
                        case "imported":
                            check.Imported++;
                            // item.Notes holds the full list set by ImportAsync, download failures
                            // included; any note here makes the check "partial".
                            check.Notes.AddRange(item.Notes.Select(n => $"{Label(item)}: {n}"));
                            break;
                        case "linked": check.Linked++; break;
                        case "closed": check.AddedClosed++; break;
                        default: check.Skipped++; break;
                    }
                }
                catch (PortalException ex)   // one bad notice doesn't sink the rest
                {
                    check.Failed++;
                    // item is still null when ToItem itself threw.
                    check.Notes.Add($"{(item == null ? "A portal row" : Label(item))}: {ex.Message}");
                    _log.Warning("portal check: a notice could not be imported: {Error}", ex.Message);
                }
            }

            // A failed delete doesn't fail the check; deleting a file that isn't there is not an
            // error.
            try { File.Delete(_paths.PortalSeenFile(gstin)); }
            catch (IOException) { }

            // The case folders' result, when there is one, goes with the check's notes.
            var folders = await NoticeEndpoints.CaseFoldersAsync(portal, gstin, ct);
            if (folders != null) check.Notes.Add(folders);

            // Notes alone, even with no failures, make the status "partial".
            check.Status = check.Failed > 0 || check.Notes.Count > 0 ? "partial" : "ok";
        }
        catch (WrongTaxpayerException ex) { check.Status = "failed"; check.Error = ex.Message; }
        catch (PortalSessionExpiredException) { check.Status = "session_expired"; check.Error = "The GST portal ended the session (idle, or someone signed in to this client elsewhere). Sign in again to finish the check."; }
        catch (PortalException ex) { check.Status = "failed"; check.Error = ex.Message; }
        catch (IOException ex)     // the server's/share's filesystem, not the client's data; names no path
        {
            check.Status = "failed";
            check.Error = "The shared data folder could not be written. Check the office network and try again.";
            _log.Warning(ex, "portal check: data folder error");
        }

        check.FinishedAtUtc = DateTime.UtcNow;
        // A record that can't be written is only logged; the audit entry is still written.
        try { AtomicFile.WriteJson(Path.Combine(_paths.PortalChecksDir(gstin), check.Id + ".json"), check); }
        catch (IOException ex) { _log.Warning(ex, "portal check: could not record check {Id}", check.Id); }
        _audit?.Write(actor, "portal.check_" + check.Status, "client", gstin,
            $"found {check.Found}, new {check.Imported}, linked {check.Linked}, skipped {check.Skipped}, closed {check.AddedClosed}, " +
            $"failed {check.Failed}" + (check.Error.Length > 0 ? " · " + check.Error : ""));
        return check;
    }

    // ----- one notice ------------------------------------------------------------------------------

    /// <returns>"imported" | "linked" | "skipped" | "closed".</returns>
    private async Task<string> HandleAsync(string gstin, GstPortalClient portal, JsonObject raw, PortalItem item,
        IReadOnlyList<Notice> existing, PortalCheck check, string? actor, CancellationToken ct)
    {
        // Already imported: only complete the file if an earlier pass didn't manage to save it.
        var known = existing.FirstOrDefault(n => n.PortalRef == item.PortalRef);
        // Known notices are always reported "skipped", even when files were re-downloaded; a
        // failed re-download is only logged and never counts as failed.
        if (known != null)
        {
            if (MissingDownload(known, item))
            {
                try
                {
                    var (files, _) = await RefetchCoreAsync(known, portal, raw, actor, ct);
                    check.Refetched += files;
                }
                catch (PortalException ex) { _log.Warning("portal re-download failed for {Id}: {Error}", known.Id, ex.Message); }
            }
            return "skipped";
        }

        // Same notice entered by hand earlier: link it rather than create a duplicate. Matched within
        // this client's notices only - reference numbers are not unique across clients.
        var match = item.ReferenceNo.Length == 0
            ? null
            : existing.FirstOrDefault(n => n.PortalRef.Length == 0
                                           && n.ReferenceNo.Trim().Equals(item.ReferenceNo, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            // Re-read before writing, so the link goes onto the current copy.
            var beforeLink = _notices.Get(gstin, match.Id);
            // Null when the notice was deleted after the listing.
            if (beforeLink != null)
            {
                beforeLink.PortalRef = item.PortalRef;
                var saved = _notices.Save(beforeLink, actor);
                if (!saved.Ok)
                {
                    // Nothing is created for this row, so a failed link never leaves a duplicate;
                    // the row counts as failed.
                    throw new PortalException($"matches notice {match.ReferenceNo} already here, which could not be linked ({saved.Message})");
                }
                _audit?.Write(actor, "notice.portal_linked", "notice", match.Id, "portal ref " + item.PortalRef);
                return "linked";
            }
            // Deleted between the listing and here: treated like any new notice below.
        }

        var (import, reason) = ImportDecision(item, _today());
        if (import)
        {
            await ImportAsync(gstin, portal, raw, item, actor, ct);
            return "imported";
        }

        // Recorded closed so the mirror still shows what was sent, with the reason visible in the app.
        var when = new[] { item.IssueDate, item.DueDate }.Where(d => d != null).Max();
        var outcome = reason == "informational"
            ? "For information: the portal shows this as an approval of the client's own application. Closed when fetched from the GST portal."
            : $"Closed when fetched from the GST portal: issued and due more than {RecentDays} days earlier (last date {when:dd-MM-yyyy}). Reopen it if it is still pending.";
        // A closed notice is still imported in full, files included.
        await ImportAsync(gstin, portal, raw, item, actor, ct, closedBecause: outcome);
        return "closed";
    }

    /// <summary>
    /// Creates the local notice from a portal row: its details, PDF and attachments are fetched where the
    /// portal gives them, and anything that fails is noted on the notice rather than stopping the import.
    /// </summary>
    private async Task<Notice?> ImportAsync(string gstin, GstPortalClient portal, JsonObject raw, PortalItem item,
        string? actor, CancellationToken ct, string? closedBecause = null)
    {
        // A copy, so the item's own notes change only once, at the end.
        var notes = new List<string>(item.Notes);
        try { await NoticeEndpoints.EnrichAsync(portal, raw, item, ct); }
        catch (PortalException ex) { notes.Add($"Details could not be read ({ex.Message})"); } // every piece below is optional: a partial import beats none
        PortalFile? pdf = null;
        if (item.HasFile)
        {
            try { pdf = await NoticeEndpoints.DownloadAsync(portal, raw, ct); }
            catch (PortalException ex) { notes.Add($"The notice is on the portal but its file could not be downloaded ({ex.Message}). The next check tries again, or open it on the portal."); }
        }
        var attachments = new List<(PortalFile File, string Name)>();
        try { attachments = await NoticeEndpoints.AttachmentsAsync(portal, raw, ct); }
        catch (PortalException ex) { notes.Add($"{ex.Message}. The next check tries again, or open it on the portal."); }

        item.Notes = notes;
        var type = NoticeTypes.Find(item.FormType);
        var notice = new Notice
        {
            Gstin = gstin, Source = "portal", PortalRef = item.PortalRef,
            FormType = item.FormType, ReferenceNo = item.ReferenceNo, GstinOnNotice = gstin,
            IssueDate = item.IssueDate, DueDate = item.DueDate,
            DueDateSource = item.DueDate != null ? "portal" : "manual",
            TaxPeriod = item.TaxPeriod, Summary = item.Description, AmountTax = item.Amount ?? 0m,
            PortalNotes = notes,
            // Honest about where the file went: imported from the portal with it, or the row exists
            // and the next check completes it.
            Status = closedBecause != null ? "closed" : pdf != null ? "received" : "parsed",
            Outcome = closedBecause ?? "",
            OutcomeOn = closedBecause == null ? null : _today(),
        };
        // Computed only when the portal gave no due date and the form type is known and not OTHER;
        // for example, issued on 1 March with TypicalDays of 30 gives 31 March.
        if (notice.DueDate == null && notice.IssueDate is { } issued
            && type != null && type.Code != "OTHER")
        {
            notice.DueDate = issued.AddDays(type.TypicalDays);
            notice.DueDateSource = "computed";
        }
        // One issue per imported notice, from the portal's description.
        if (item.Description.Length > 0)
            notice.Issues.Add(new NoticeIssue { Seq = 1, Description = item.Description, Period = item.TaxPeriod, AmountTax = item.Amount ?? 0m });

        var saved = _notices.Create(notice, actor);
        // A failed create throws, and the files downloaded above are not kept.
        if (!saved.Ok) throw new PortalException($"could not be saved ({saved.Message})");
        var result = saved.Notice!;
        // Files are added after the create because each needs the saved notice; a failed file
        // leaves the previous copy and the rest continue.
        if (pdf != null)
            result = FileDownload(result, pdf, $"{item.FormType}_{item.ReferenceNo}.pdf", "notice", actor);
        foreach (var (file, name) in attachments)
            result = FileDownload(result, file, name, "attachment", actor);
        _audit?.Write(actor, "notice.portal_import", "notice", result.Id,
            $"{item.FormRaw} {item.ReferenceNo} · {(pdf != null ? "PDF" : "no PDF")} · {attachments.Count} attachment(s)");
        return result;
    }

    /// <summary>
    /// Files one portal download. A failure keeps the notice as it was and is logged.
    /// </summary>
    private Notice FileDownload(Notice notice, PortalFile file, string fallbackName, string kind, string? actor)
    {
        var name = file.FileName ?? fallbackName;
        // "order" becomes "order.pdf"; "scan.jpg" is kept as it is.
        if (!Path.HasExtension(name)) name += ".pdf";
        var saved = _notices.AddFile(notice, file.Bytes, name, kind, actor);
        if (saved.Ok) return saved.Notice!;
        _log.Warning("portal: could not file {Name} with {Id}: {Error}", name, notice.Id, saved.Message);
        return notice;
    }

    /// <summary>
    /// A known notice whose PDF the portal offers but which has none on the record, or whose notes still
    /// say a download is owed.
    /// </summary>
    public static bool MissingDownload(Notice n, PortalItem item)
    {
        // Only a file of kind "notice" counts; missing attachments show up through the notes
        // alone.
        var hasNoticeFile = n.Files.Any(f => f.Kind == "notice");
        if (item.HasFile && !hasNoticeFile) return true;
        // Retries depend on this wording: the failure notes written by ImportAsync and
        // RefetchCoreAsync must keep matching DownloadNote, or a notice whose file is still owed
        // is never tried again.
        return n.PortalNotes.Any(t => DownloadNote.IsMatch(t));
    }

    /// <summary>
    /// Completes one notice straight from the portal, on demand: the notice's PDF (when the record has
    /// none) and its attachments are downloaded again and filed - the same pass the next check would run.
    /// </summary>
    public async Task<(int Added, List<string> Notes)> RefetchAsync(Notice notice, GstPortalClient portal,
        string? actor, CancellationToken ct = default)
    {
        var signedIn = await NoticeEndpoints.SignedInGstinAsync(portal, ct);
        // A null session GSTIN also fails here.
        if (signedIn != notice.Gstin)
            throw new PortalException($"The portal session belongs to GSTIN {signedIn}, not {notice.Gstin}.");

        var rows = await NoticeEndpoints.ListAsync(portal, ct);
        var raw = rows.FirstOrDefault(r => NoticeEndpoints.ToItem(r).PortalRef == notice.PortalRef)
            ?? throw new PortalException("This notice is no longer listed on the portal.");

        return await RefetchCoreAsync(notice, portal, raw, actor, ct);
    }

    /// <summary>
    /// Downloads the notice's PDF if the record lacks it, and its attachments, then files them under the
    /// notice's lock. A download that fails doesn't stop the others; it is noted on the notice instead.
    /// </summary>
    private async Task<(int Added, List<string> Notes)> RefetchCoreAsync(Notice notice, GstPortalClient portal,
        JsonObject raw, string? actor, CancellationToken ct)
    {
        var notes = new List<string>();
        var candidates = new List<(PortalFile File, string FallbackName, string Kind)>();
        // All downloads happen before the notice lock is taken, so the lock is never held across
        // network calls.
        if (NoticeEndpoints.ToItem(raw).HasFile && !notice.Files.Any(f => f.Kind == "notice"))
        {
            try
            {
                var pdf = await NoticeEndpoints.DownloadAsync(portal, raw, ct);
                candidates.Add((pdf, $"{notice.FormType}_{notice.ReferenceNo}.pdf", "notice"));
            }
            catch (PortalException ex) { notes.Add(ex.Message); }
        }
        try
        {
            foreach (var (file, name) in await NoticeEndpoints.AttachmentsAsync(portal, raw, ct))
                candidates.Add((file, name, "attachment"));
        }
        catch (PortalException ex) { notes.Add(ex.Message); }

        // Serialises this against any other save of the same notice.
        var added = 0;
        var saving = _locks.TryAcquire(NoticeStore.LockKey(notice.Id), "portal download");
        // When the lock is busy, the downloaded files are discarded and this pass's failures are
        // not noted or audited.
        if (!saving.Acquired)
            return (0, new List<string> { "The notice is open on another PC; its files will be downloaded on the next check." });

        using (var handle = saving.Handle)
        {
            // Re-read under the lock, since the notice passed in may be out of date.
            var current = _notices.Get(notice.Gstin, notice.Id);
            // The notice was deleted; nothing is filed or audited.
            if (current == null) return (0, notes);

            foreach (var (file, fallbackName, kind) in candidates)
            {
                var saved = _notices.AddFile(current, file.Bytes, file.FileName ?? fallbackName, kind, actor, handle);
                // A file that can't be filed is skipped and is not counted in added.
                if (!saved.Ok) continue;
                current = saved.Notice!;
                added++;
            }

            // This pass supersedes any earlier failure note; what failed again is noted afresh.
            var kept = current.PortalNotes.Where(t => !DownloadNote.IsMatch(t)).ToList();
            kept.AddRange(notes.Select(e => $"{e}. Not downloaded yet: the next check tries again, or open it on the portal."));
            // Write only on change, under the held lock.
            if (!kept.SequenceEqual(current.PortalNotes))
            {
                current.PortalNotes = kept;
                _notices.Save(current, actor, handle);
            }
        }
        // Written even when nothing was added.
        _audit?.Write(actor, "notice.portal_refetch", "notice", notice.Id,
            $"added {added}" + (notes.Count > 0 ? " · failed: " + string.Join("; ", notes) : ""));
        return (added, notes);
    }

    // ----- reading the run back --------------------------------------------------------------------

    /// <summary>
    /// Every past check for a client, newest first. An unreadable file is skipped and logged, so one bad
    /// record can't break the page that asked for the history.
    /// </summary>
    public IReadOnlyList<PortalCheck> Checks(string gstin)
    {
        var dir = _paths.PortalChecksDir(gstin);
        if (!Directory.Exists(dir)) return Array.Empty<PortalCheck>();
        var list = new List<PortalCheck>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            // A file that reads as null is skipped without a warning.
            try { var c = AtomicFile.ReadJson<PortalCheck>(file); if (c != null) list.Add(c); }
            catch (Exception ex) when (ex is JsonException or IOException) { _log.Warning(ex, "portal: unreadable check {File}", file); }
        }
        // Ordered by StartedAtUtc, not by file name.
        return list.OrderByDescending(c => c.StartedAtUtc).ToList();
    }

    /// <summary>The latest check, or null on a client that has never been checked.</summary>
    public PortalCheck? LastCheck(string gstin)
    {
        var dir = _paths.PortalChecksDir(gstin);
        if (!Directory.Exists(dir)) return null;
        // Records are named by their id, which starts with a timestamp, so the names sort chronologically.
        var file = Directory.EnumerateFiles(dir, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).FirstOrDefault();
        // An unreadable latest record gives null rather than an older record.
        try { return file == null ? null : AtomicFile.ReadJson<PortalCheck>(file); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    /// <summary>
    /// Trimmed so a missing form name leaves no leading space.
    /// </summary>
    private static string Label(PortalItem i) => (i.FormRaw + " " + i.ReferenceNo).Trim();

    private sealed class WrongTaxpayerException : Exception
    {
        public WrongTaxpayerException(string message) : base(message)
        {
        }
    }
}
