using System.Text.Json;
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// What a client's returns sync pulled from the portal, kept per client, per
/// financial year, per month: {client folder}/returns/{fy}/{period}.{kind}.json.
///
/// One file per kind rather than one per month — a visit writes the kinds it
/// has, a skipped one leaves its file alone, and there is no read-modify-write
/// to lose a kind to. Each sync run is recorded beside them under syncs/.
/// </summary>
public sealed class ReturnsStore
{
    // Every kind a visit can leave behind.
    public static readonly string[] Kinds =
        ["rolestatus", "gstr3b", "gstr3b_auto", "gstr2b"];

    private readonly DataPaths _paths;
    private readonly ILogger _log;

    public ReturnsStore(DataPaths paths, ILogger log)
    {
        _paths = paths;
        _log = log;
    }

    private string Dir(string gstin) => Path.Combine(_paths.ClientDir(gstin), "returns");
    private string FyDir(string gstin, string fy) => Path.Combine(Dir(gstin), DataPaths.SafeSegment(fy));
    private string SyncDir(string gstin) => Path.Combine(Dir(gstin), "syncs");

    /// <summary>
    /// Writes one period and kind whole. A second save for the same pair replaces the first, and
    /// other kinds are left alone.
    /// </summary>
    public void Save(string gstin, string fy, string period, string kind, JsonNode data) =>
        AtomicFile.WriteAllText(Path.Combine(FyDir(gstin, fy), period + "." + kind + ".json"),
            data.ToJsonString());

    /// <summary>fp → {rolestatus, gstr3b, gstr2b|…}. Only kinds on disk appear; a
    /// corrupt file is skipped, not fatal, and its period is simply absent again.</summary>
    public Dictionary<string, Dictionary<string, JsonNode>> Load(string gstin, string fy)
    {
        var result = new Dictionary<string, Dictionary<string, JsonNode>>();
        var dir = FyDir(gstin, fy);
        if (!Directory.Exists(dir)) return result;

        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(f); // 042026.gstr3b
            var dot = name.IndexOf('.');
            // The first dot must sit right after the six-character period. The kind is everything
            // after it, and any other name is ignored.
            if (dot != 6) continue; // MMYYYY is always 6 digits
            try
            {
                var text = AtomicFile.ReadAllText(f);
                // A null read or a JSON null adds no entry, so the period shows only the kinds
                // that did parse.
                if (text is null) continue;
                var node = JsonNode.Parse(text);
                if (node is null) continue;
                if (!result.TryGetValue(name[..6], out var byKind))
                    result[name[..6]] = byKind = new();
                byKind[name[(dot + 1)..]] = node;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _log.Warning(ex, "returns: unreadable {File}", f);
            }
        }
        return result;
    }

    /// When this client's year was last pulled: the newest month file's write time.
    public DateTime? LastFetchedUtc(string gstin, string fy)
    {
        var dir = FyDir(gstin, fy);
        if (!Directory.Exists(dir)) return null;
        var files = Directory.EnumerateFiles(dir, "*.json");
        // With no files DefaultIfEmpty yields default(DateTime), which is reported as null. Any
        // .json in the year folder counts, not only known kinds.
        var t = files.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max();
        return t == default ? null : t;
    }

    /// <summary>FY folders on disk, newest first.</summary>
    public IReadOnlyList<string> Years(string gstin)
    {
        if (!Directory.Exists(Dir(gstin))) return [];
        return Directory.EnumerateDirectories(Dir(gstin))
            .Select(Path.GetFileName!)
            .Where(n => n is not null && n.Length == 7 && n[4] == '-')
            .Select(n => n!)
            .OrderByDescending(n => n)
            .ToList();
    }

    /// <summary>"M" is filing month by month, "Q" quarterly. Taken from the newest
    /// year that has a ROLESTATUS saying either.</summary>
    public string? Filer(string gstin)
    {
        foreach (var fy in Years(gstin))
        {
            var payload = Load(gstin, fy)
                .Where(kv => kv.Value.ContainsKey("rolestatus"))
                .OrderByDescending(kv => Periods.SortKey(kv.Key)).FirstOrDefault().Value;
            // A year with no ROLESTATUS gives a default pair whose Value is null, so payload is
            // null here.
            var filer = payload?["rolestatus"] is { } rs ? RoleStatus.Parse(rs).Filer : null;
            if (filer is "M" or "Q") return filer;
        }
        return null;
    }

    /// <summary>
    /// Named by Id, so saving a record with the same Id again replaces it.
    /// </summary>
    public void SaveSync(ReturnsSyncRecord r) =>
        AtomicFile.WriteJson(Path.Combine(SyncDir(r.Gstin), r.Id + ".json"), r);

    public IReadOnlyList<ReturnsSyncRecord> Syncs(string gstin)
    {
        var dir = SyncDir(gstin);
        if (!Directory.Exists(dir)) return [];
        var list = new List<ReturnsSyncRecord>();
        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var rec = AtomicFile.ReadJson<ReturnsSyncRecord>(f);
                // JSON null is no record, not an exception.
                if (rec is not null) list.Add(rec);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _log.Warning(ex, "returns: unreadable sync {File}", f);
            }
        }
        // Newest run first. An unreadable file simply leaves that run out.
        return list.OrderByDescending(r => r.StartedAtUtc).ToList();
    }
}

/// <summary>One run of the returns sync. Month files say what a month holds; this
/// says who went to fetch it and what happened.</summary>
public sealed class ReturnsSyncRecord
{
    public string Id { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Fy { get; set; } = "";
    public string StartedBy { get; set; } = "";
    public string Machine { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public DateTime FinishedAtUtc { get; set; }
    public string Status { get; set; } = "ok";
    public int Periods { get; set; }
    public int Fetched { get; set; }
    public List<string> Notes { get; set; } = [];
    public string Error { get; set; } = "";
}
