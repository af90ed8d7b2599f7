using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Storage;
using Serilog;
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// Pulls a client's return data from the GST portal into the shared workspace, period by period. Reads only —
/// nothing here lodges or saves a return. Each past month's filing status is read from the portal's rolestatus
/// feed; where the portal lists a GSTR-3B for the month, the GSTR-3B summary, the GSTR-1/2B figures and the
/// GSTR-2B data are read too — for a quarterly filer on quarter-end months only.
/// </summary>
public sealed class ReturnsSync(ReturnsStore store, RiskRadar risks, LeaseLock locks, AuditLog? audit, ILogger log,
    Func<DateOnly>? today = null)
{
    private readonly ReturnsStore _store = store;
    private readonly RiskRadar _risks = risks;
    private readonly LeaseLock _locks = locks;
    private readonly AuditLog? _audit = audit;
    private readonly ILogger _log = log;
    /// <summary>
    /// The default clock uses the machine's local date, so the past months and the year roll-over
    /// follow local time.
    /// </summary>
    private readonly Func<DateOnly> _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));

    /// <summary>"error" object → not available, with its code and message; "status": "0" at top level → not available; otherwise a usable reply. Returns (ok, code, message).</summary>
    public static (bool Ok, string? Code, string? Message) Outcome(JsonNode? j)
    {
        // The error code may come under either key name; the first one present is used.
        if (j?["error"] is JsonObject e) return (false, e["errorCode"]?.ToString() ?? e["error_cd"]?.ToString(), e["message"]?.ToString());
        if (j?["status"]?.ToString() == "0" || j?["status_cd"]?.ToString() == "0") return (false, null, null);
        return (true, null, null);
    }

    /// <summary>Sync the current and previous filing year — enough to cover an FY roll-over; older years come on demand.</summary>
    public async Task<IReadOnlyList<ReturnsSyncRecord>> SyncRecentAsync(string gstin, GstPortalClient portal, string? actor, CancellationToken ct = default)
    {
        var now = _today();
        var records = new List<ReturnsSyncRecord>();
        foreach (var fy in new[] { Periods.CurrentFy(now), Periods.PreviousFy(now) })
        {
            var rec = await SyncAsync(gstin, fy, portal, actor, ct);
            records.Add(rec);
            // Both years share the per-client lock and the portal session, so once one year is
            // busy or expired the other would fail the same way.
            if (rec.Status is "session_expired" or "busy") break;
        }
        return records;
    }

    /// <summary>One filing year for one client. A day's sync writes a folder of files, so a second concurrent one would race — the client holds a lease for the length.</summary>
    public async Task<ReturnsSyncRecord> SyncAsync(string gstin, string fy, GstPortalClient portal, string? actor, CancellationToken ct = default)
    {
        // Millisecond start time plus the machine name, so ids sort by start time and two machines
        // starting together still differ.
        var rec = new ReturnsSyncRecord
        {
            Id = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{DataPaths.SafeSegment(_locks.Identity.MachineName)}",
            Gstin = gstin, Fy = fy, StartedAtUtc = DateTime.UtcNow,
            StartedBy = actor, Machine = _locks.Identity.MachineName,
        };
        // The lock is per GSTIN, not per year, so two filing years of one client never sync at
        // once.
        var acquire = _locks.TryAcquire($"returns-{gstin}", operation: "returns sync");
        if (!acquire.Acquired)
        {
            rec.Status = "busy";
            rec.Error = acquire.Outcome == LockOutcome.Busy
                ? $"This client's returns are being synced on {acquire.Holder?.MachineName}. Try again when it has finished."
                : "The shared data folder can't be reached. Check the office network and try again.";
            return rec;
        }
        // The lease is released only when the method returns, so saving the record, the risk
        // recompute and the audit entry all run under it.
        using var handle = acquire.Handle!;

        var returnsHost = portal.Hosts.Returns;
        var gstr2bHost = portal.Hosts.Gstr2b;
        string? filer = null;
        try
        {
            foreach (var p in Periods.PastMonths(fy, _today()))
            {
                rec.Periods++;
                var role = await portal.GetJsonAsync($"{returnsHost}/returns/auth/api/rolestatus?rtn_prd={p}", ct: ct);
                (bool ok, _, _) = Outcome(role);
                // If a month's filing status can't be read, the month is noted and nothing else is
                // read for it.
                if (ok && role is not null) _store.Save(gstin, fy, p, "rolestatus", role); else { rec.Notes.Add($"{Periods.Label(p)}: filing status not available"); continue; }
                rec.Fetched++;
                var rs = RoleStatus.Parse(role);
                // A month whose reply has no preference keeps the one seen in an earlier month.
                filer = rs.Filer ?? filer;
                // The portal's own account of the period leads: GSTR-3B is read only where the portal lists one.
                if (filer == "Q" && !Periods.IsQuarterEnd(p)) continue;
                if (!rs.Returns.ContainsKey("GSTR3B")) continue;
                var s3b = await portal.GetJsonAsync($"{returnsHost}/returns/auth/api/gstr3b/summary?rtn_prd={p}", ct: ct);
                var (s3bOk, s3bErr, s3bMsg) = Outcome(s3b);
                if (s3bOk && s3b is not null) { _store.Save(gstin, fy, p, "gstr3b", s3b); rec.Fetched++; }
                else if (s3bErr != "RT-3BAS1009") rec.Notes.Add($"{Periods.Label(p)}: GSTR-3B {s3bErr} {s3bMsg ?? "not available"}".Replace("  ", " "));
                await Optional(rec, p, "GSTR-1/2B figures", async () =>
                {
                    var l = await portal.GetJsonAsync($"{returnsHost}/returns/auth/api/gstr3b/getr1r3bliab?retPeriod={p}", ct: ct);
                    if (!Outcome(l).Ok || l is null) return;
                    _store.Save(gstin, fy, p, "gstr3b_auto", l);
                    rec.Fetched++;
                });
                await Optional(rec, p, "GSTR-2B invoices", async () =>
                {
                    var url = filer == "Q"
                        ? $"{gstr2bHost}/gstr2b/auth/api/gstr2bq/getdata?itcprd={p}"
                        : $"{gstr2bHost}/gstr2b/auth/api/gstr2b/getjson?rtnprd={p}";
                    var b = await portal.GetJsonAsync(url, ct: ct);
                    var (ok2b, code, msg) = Outcome(b);
                    if (ok2b && b is not null) { _store.Save(gstin, fy, p, "gstr2b", b); rec.Fetched++; }
                    else if (code != "GTR2B-002") rec.Notes.Add($"{Periods.Label(p)}: GSTR-2B {code} {msg ?? "not available"}".Replace("  ", " "));
                });
            }
            // Notes from the optional reads count too: any note turns the result into "partial".
            rec.Status = rec.Notes.Count > 0 ? "partial" : "ok";
        }
        catch (PortalSessionExpiredException)
        {
            rec.Status = "session_expired";
            rec.Error = "The GST portal ended the session. Sign in again to finish the sync.";
        }
        catch (PortalException e) { rec.Status = "failed"; rec.Error = e.Message; }
        catch (IOException e) { rec.Status = "failed"; rec.Error = "The shared data folder could not be written. Check the office network and try again."; _log.Warning(e, "returns sync: data folder error"); }
        rec.FinishedAtUtc = DateTime.UtcNow;
        // Runs for every outcome except "busy". A write failure here is only logged, so the audit
        // entry is still written.
        try { _store.SaveSync(rec); _risks.Recompute(gstin, fy, _today()); }
        catch (IOException e) { _log.Warning(e, "returns sync: could not record {Id}", rec.Id); }
        _audit?.Write(actor, $"returns.sync_{rec.Status}", "client", gstin, $"FY {fy}: {rec.Periods} months, {rec.Fetched} replies read{(rec.Error.Length > 0 ? " · " + rec.Error : "")}");
        return rec;
    }

    /// <summary>Runs one optional read — a refused call is noted, not a failure: a client with nothing of this kind in the month is still one whose returns were read.</summary>
    private static async Task Optional(ReturnsSyncRecord rec, string p, string what, Func<Task> read)
    {
        try { await read(); }
        catch (PortalException e) { rec.Notes.Add($"{Periods.Label(p)}: {what} not available ({e.Message})"); }
    }
}
