/*
 * Appends each action as one compact JSON line to a file named after this machine's id, inside a
 * folder for the entry's UTC year and month, and reads those folders back. Write and ReadMonth
 * build the same folder name from the date, so the two formats must stay in step. ForEntity calls
 * ReadMonth once per month and filters by entity id. Write failures are logged and swallowed, so
 * an audit problem never stops the caller's action.
 */
using System.Text;
using System.Text.Json;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Audit;

/// <summary>
/// The activity log. Append‑only JSONL, bucketed by month (<c>audit/2026-07/&lt;machine&gt;.jsonl</c>)
/// and by machine — concurrent PCs never even contend on a file.
/// </summary>
public sealed class AuditLog
{
    /// <summary>
    /// Serialises appends from threads sharing this instance; it does not coordinate other
    /// processes or machines, which write to their own files.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Compact output keeps each entry on one line, which ReadMonth relies on when it splits a file
    /// on newlines.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly DataPaths _paths;
    private readonly LockIdentity _id;
    private readonly ILogger _log;

    public AuditLog(DataPaths paths, LockIdentity id, ILogger log)
    { _paths = paths; _id = id; _log = log; }

    public void Write(string actor, string action, string entity, string entityId, string details = "")
    {
        var e = new AuditEntry(DateTime.UtcNow, actor, _id.MachineName, action, entity, entityId, details);
        // The month folder comes from the entry's UTC time, so in zones ahead of UTC an entry made
        // just after local midnight on the first lands in the previous month's folder.
        var file = Path.Combine(_paths.AuditDir, e.AtUtc.ToString("yyyy-MM"), DataPaths.SafeSegment(_id.MachineId) + ".jsonl");
        try
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Append mode with FileShare.Read lets readers open the file while this write is
                // in progress.
                using var s = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
                s.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(e, Json) + "\n"));
            }
        }
        catch (Exception ex) { _log.Error(ex, "audit: could not write {Action} {Entity} {Id} by {Actor}", action, entity, entityId, actor); }
    }

    // ── Reading ─────────────────────────────────────────────────────────────────────

    /// <summary>Every entry for one calendar month, every machine, newest first. Damaged lines are
    /// skipped — an audit trail that fails to open over one bad line is less use than one missing an entry.</summary>
    public IReadOnlyList<AuditEntry> ReadMonth(int year, int month)
    {
        var dir = Path.Combine(_paths.AuditDir, $"{year:D4}-{month:D2}");
        var all = new List<AuditEntry>();
        if (!Directory.Exists(dir)) return all;

        foreach (var f in Directory.EnumerateFiles(dir, "*.jsonl"))
        {
            string[] lines;
            try
            {
                // FileShare.ReadWrite: other machines may be mid‑append; reading should never block that.
                using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // RemoveEmptyEntries drops the blank remainder after the final newline; a
                // half-written last line fails to parse below and is skipped.
                using var r = new StreamReader(s); lines = r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException ex) { _log.Warning(ex, "audit: could not read {File}", f); continue; }

            foreach (var line in lines)
                try { var e = JsonSerializer.Deserialize<AuditEntry>(line, Json); if (e is not null) all.Add(e); }
                catch (JsonException) { /* damaged line — skip, don't lose the rest */ }
        }
        return all.OrderByDescending(e => e.AtUtc).ToList();
    }

    /// <summary>Entries for one entity over the last <paramref name="months"/> months, newest first.</summary>
    public IReadOnlyList<AuditEntry> ForEntity(string entityId, int months = 24)
    {
        var all = new List<AuditEntry>();
        var now = DateTime.UtcNow;
        // Steps back one calendar month at a time from the current UTC month; months = 3 reads
        // this month and the two before it, and zero or less returns an empty list.
        for (int i = 0; i < months; i++)
        {
            var t = now.AddMonths(-i);
            all.AddRange(ReadMonth(t.Year, t.Month).Where(e => e.EntityId == entityId));
        }
        return all.OrderByDescending(e => e.AtUtc).ToList();
    }
}
