using System.Text.Json;
using System.Text.Json.Serialization;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Office;

/// <summary>How long the practice keeps its data.</summary>
public sealed class RetentionSettings
{
    /// <summary>The floor for audit retention, which may be raised but never lowered.</summary>
    public const int MinAuditYears = 6;

    public int AuditYears { get; set; } = 8;
    public int HistoryMonths { get; set; } = 24;
    public int MailboxLogMonths { get; set; } = 12;

    /// <summary>0 = never archive.</summary>
    public int ArchiveClosedAfterYears { get; set; }
}

/// <summary>What a housekeeping pass removed.</summary>
public sealed class HousekeepingResult
{
    public DateTime RanAtUtc { get; set; }
    public string RanBy { get; set; } = "";
    public string Machine { get; set; } = "";
    public int AuditMonthsRemoved { get; set; }
    public int HistoryRemoved { get; set; }
    public int MailboxLogsRemoved { get; set; }
    public int NoticesArchived { get; set; }
    public int TempFilesRemoved { get; set; }
    public List<string> Problems { get; set; } = [];

    [JsonIgnore]
    public string Summary =>
        $"{RanAtUtc.ToLocalTime():dd MMM yyyy HH:mm} on {Machine}: {AuditMonthsRemoved} audit month(s) removed, " +
        $"{HistoryRemoved} old check / sync record(s), {MailboxLogsRemoved} mailbox log(s), " +
        $"{NoticesArchived} closed notice(s) archived, {TempFilesRemoved} leftover temp file(s)" +
        (Problems.Count > 0 ? $"; {Problems.Count} problem(s)" : "") + ".";
}

/// <summary>
/// Housekeeping — the app keeping its own data tidy.
///
/// It removes audit months, check / sync history, mailbox logs, old daily markers and
/// leftover temp files once they are past the practice's retention settings. Audit
/// trails are never kept for less than <see cref="RetentionSettings.MinAuditYears"/>
/// years. Closed notices can optionally be moved out of the live tree into the archive.
/// </summary>
public sealed class HousekeepingJob
{
    private readonly DataPaths _paths;
    private readonly PracticeSettingsStore _settings;
    private readonly NoticeStore _notices;
    private readonly ILogger _log;

    public HousekeepingJob(DataPaths paths, PracticeSettingsStore settings, NoticeStore notices, ILogger log)
    { _paths = paths; _settings = settings; _notices = notices; _log = log; }

    private string ResultFile => Path.Combine(_paths.Common, "housekeeping.json");

    /// <summary>Closed notices are moved here rather than deleted.</summary>
    public string ArchiveRoot => Path.Combine(_paths.Root, "archive");

    /// <summary>The most recent run.</summary>
    public HousekeepingResult? Last()
    {
        try { return AtomicFile.ReadJson<HousekeepingResult>(ResultFile); }
        catch (JsonException) { return null; }
    }

    /// <summary>Runs at most once per calendar day; the shared marker file guarantees it
    /// across machines.</summary>
    public HousekeepingResult? Tick(DateTime nowLocal, string actor, string machine)
    {
        // One marker per local calendar day, named yyyy-MM-dd. CreateNew throws when it already
        // exists, so only the first caller that day runs. Any other IOException here also skips
        // the run.
        var marker = Path.Combine(_paths.Common, "housekeeping", nowLocal.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        try { using var _ = new FileStream(marker, FileMode.CreateNew); }
        catch (IOException) { return null; }
        return Run(nowLocal, actor, machine);
    }

    public HousekeepingResult Run(DateTime nowLocal, string actor, string machine)
    {
        var r = new HousekeepingResult { RanAtUtc = DateTime.UtcNow, RanBy = actor, Machine = machine };
        var keep = _settings.Load().Retention;
        // The floor is applied here as well as in settings. An AuditYears of 3 still keeps 6
        // years.
        var auditYears = Math.Max(RetentionSettings.MinAuditYears, keep.AuditYears);

        // Audit log — by month directory, whole months only.
        Try(r, "audit", () =>
        {
            // The cutoff is the first of the current month, moved back by auditYears. With 8 years
            // and any day in a March, the cutoff is 1 March eight years earlier. That year's
            // February folder is removed and March is kept. Folders not named yyyy-MM are never
            // touched.
            var cutoff = new DateTime(nowLocal.Year, nowLocal.Month, 1).AddYears(-auditYears);
            if (!Directory.Exists(_paths.AuditDir)) return;
            foreach (var dir in Directory.EnumerateDirectories(_paths.AuditDir))
                if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyy-MM",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var month)
                    && month < cutoff)
                { Directory.Delete(dir, recursive: true); r.AuditMonthsRemoved++; }
        });

        // Per-client check and sync history.
        Try(r, "history", () =>
        {
            // The floor of one month stops a 0 or negative setting from deleting all history. Age
            // comes from the last write time, not the file name.
            var cutoff = DateTime.UtcNow.AddMonths(-Math.Max(1, keep.HistoryMonths));
            if (!Directory.Exists(_paths.ClientsRoot)) return;
            foreach (var client in Directory.EnumerateDirectories(_paths.ClientsRoot))
                foreach (var kind in new[] { Path.Combine(client, "portal", "checks"), Path.Combine(client, "returns", "syncs") })
                {
                    if (!Directory.Exists(kind)) continue;
                    foreach (var file in Directory.EnumerateFiles(kind, "*.json"))
                        if (File.GetLastWriteTimeUtc(file) < cutoff) { File.Delete(file); r.HistoryRemoved++; }
                }
        });

        // Mailbox logs, and the seen markers.
        Try(r, "mailbox", () =>
        {
            var log = Path.Combine(_paths.Common, "mailbox");
            if (!Directory.Exists(log)) return;
            var cutoff = DateTime.UtcNow.AddMonths(-Math.Max(1, keep.MailboxLogMonths));
            foreach (var file in Directory.EnumerateFiles(log, "*.jsonl"))
                if (File.GetLastWriteTimeUtc(file) < cutoff) { File.Delete(file); r.MailboxLogsRemoved++; }

            // Seen markers use the mailbox-log cutoff but are not counted in the result.
            var seen = Path.Combine(log, "seen");
            if (Directory.Exists(seen))
                foreach (var file in Directory.EnumerateFiles(seen))
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
        });

        // Daily markers (digests, and this job's own).
        Try(r, "markers", () =>
        {
            // A fixed 60 days, whatever the settings. The housekeeping folder holds Tick's own
            // markers, so today's marker always survives and the once-a-day rule holds.
            foreach (var root in new[] { Path.Combine(_paths.Common, "digest"), Path.Combine(_paths.Common, "housekeeping") })
            {
                if (!Directory.Exists(root)) continue;
                foreach (var file in Directory.EnumerateFiles(root))
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-60)) File.Delete(file);
            }
        });

        // Temp files a crashed writer left behind, older than a day.
        Try(r, "temp", () =>
        {
            if (!Directory.Exists(_paths.Root)) return;
            // This walks the whole data root, archive included. The one-day age spares temp files
            // of writes still in progress.
            foreach (var file in Directory.EnumerateFiles(_paths.Root, "*.tmp", SearchOption.AllDirectories))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) { File.Delete(file); r.TempFilesRemoved++; }
        });

        // Closed notices past the archive threshold — moved out of the live tree,
        // keeping their place in the layout.
        if (keep.ArchiveClosedAfterYears > 0)
            Try(r, "archive", () =>
            {
                var cutoff = DateOnly.FromDateTime(nowLocal).AddYears(-keep.ArchiveClosedAfterYears);
                foreach (var n in _notices.ListAll().Where(n => n.Status == "closed"))
                {
                    // A closed notice with no outcome date is aged by the date part of its UTC
                    // update time. The archive cutoff is a local date.
                    var when = n.OutcomeOn ?? DateOnly.FromDateTime(n.UpdatedAtUtc);
                    if (when >= cutoff) continue;
                    var from = _paths.NoticeDir(n.Gstin, n.Id);
                    // Mirrors clients/<gstin>/notices/<id> under the archive root. The first move
                    // that throws ends the archive step, and the remaining notices wait for a
                    // later run.
                    var to = Path.Combine(ArchiveRoot, "clients", DataPaths.SafeSegment(n.Gstin), "notices", DataPaths.SafeSegment(n.Id));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    Directory.Move(from, to);
                    r.NoticesArchived++;
                }
            });

        // The result is written even when steps failed, so Last shows the problems. Failing to
        // write it is only logged.
        try { AtomicFile.WriteJson(ResultFile, r); }
        catch (IOException ex) { _log.Warning(ex, "housekeeping: could not record the run"); }
        return r;
    }

    /// <summary>One failing step does not stop the rest — and is reported, not swallowed.</summary>
    private void Try(HousekeepingResult r, string what, Action step)
    {
        // Only IO and access errors are collected. Any other exception leaves Run, and the run is
        // not recorded.
        try { step(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { r.Problems.Add($"{what}: {ex.Message}"); _log.Warning(ex, "housekeeping {Step} failed", what); }
    }
}
