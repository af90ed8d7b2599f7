using System.Text.Json;
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// Client slots held on the licence server: each client (by GSTIN) claims one, up to the
/// licence's MaxClients. The roster the server last gave is kept in the local data folder, so the
/// licence card has figures when the server cannot be reached.
/// </summary>
public sealed class ServerClientSlots : IClientSlots
{
    private readonly LicensingClient _client;
    private readonly Licence _licence;
    private readonly string _rosterPath;
    private readonly object _gate = new();
    /// <summary>GSTINs claimed against the licence; null until a roster is known.</summary>
    private HashSet<string>? _roster;

    public ServerClientSlots(LicensingClient client, Licence licence, string localDataDirectory)
    {
        _client = client;
        _licence = licence;
        _rosterPath = Path.Combine(localDataDirectory, "client-slots.json");
        // A file that won't parse counts as no roster known.
        try { _roster = AtomicFile.ReadJson<List<string>>(_rosterPath) is { } saved ? new(saved) : null; }
        catch (JsonException) { }
    }

    /// <summary>MaxClients of zero or less means no limit.</summary>
    public int? Limit => _licence.MaxClients <= 0 ? null : _licence.MaxClients;

    /// <summary>Slots taken on the last known roster; null when no roster is known.</summary>
    public int? Used { get { lock (_gate) return _roster?.Count; } }

    /// <summary>Names of the active clients the last <see cref="Reconcile"/> could not claim;
    /// null until it has run.</summary>
    public IReadOnlyList<string>? Unlicensed { get; private set; }

    /// <summary>Reads the roster from the server (GET /clients) and keeps it; when the server
    /// gives none, the last saved roster stands.</summary>
    public void Refresh()
    {
        var answer = _client.Clients(_licence.Token);
        if (!answer.Ok || answer.Body?["clients"] is not JsonArray clients)
        {
            return;
        }
        var roster = clients.Select(c => Gstin.Normalize(c?["gstin"]?.GetValue<string>()))
                            .OfType<string>().ToList();
        lock (_gate)
        {
            _roster = new HashSet<string>(roster);
            Save();
        }
    }

    public SlotResult TryClaim(string gstin, string clientName) => Claim(gstin, clientName, out _);

    /// <summary>
    /// Claims every active client not yet on the roster and lists those refused. When the server
    /// cannot be reached it stops and leaves the list as it was, for the next start to try again.
    /// </summary>
    public void Reconcile(IEnumerable<(string Gstin, string LegalName)> activeClients)
    {
        var refused = new List<string>();
        foreach (var (gstin, legalName) in activeClients)
        {
            var result = Claim(gstin, legalName, out var unreachable);
            if (unreachable)
            {
                return;
            }
            if (!result.Granted)
            {
                refused.Add(legalName);
            }
        }
        Unlicensed = refused;
    }

    /// <summary>A client already on the roster keeps its slot; past the limit no slot is asked
    /// for; otherwise the server decides (POST /clients).</summary>
    private SlotResult Claim(string gstin, string clientName, out bool unreachable)
    {
        unreachable = false;
        var key = Gstin.Normalize(gstin) ?? gstin;
        lock (_gate)
        {
            if (_roster?.Contains(key) == true)
            {
                return SlotResult.Ok;
            }
            if (Limit is { } limit && _roster?.Count >= limit)
            {
                return SlotResult.Refused(
                    $"The plan covers {limit} clients and all are taken, so {clientName} can't be added. A larger plan is needed.");
            }
        }
        var answer = _client.ClaimClient(_licence.Token, key, clientName);
        if (!answer.Ok)
        {
            unreachable = answer.Outcome == CallOutcome.Unreachable;
            return SlotResult.Refused(answer.Message ?? $"The licence server refused a slot for {clientName}.");
        }
        lock (_gate)
        {
            if (_roster?.Add(key) == true)
            {
                Save();
            }
        }
        return SlotResult.Ok;
    }

    private void Save() => AtomicFile.WriteJson(_rosterPath, _roster!.OrderBy(g => g, StringComparer.Ordinal).ToList());
}
