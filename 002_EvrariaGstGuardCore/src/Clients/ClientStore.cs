using System.Text.Json;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Clients;

/// <summary>
/// The outcome <see cref="ClientStore"/> returns for a change; Message says why when it is not Ok.
/// </summary>
public sealed record ClientSaveResult(ClientSaveOutcome Outcome, string? Message = null)
{
    public bool Ok => Outcome == ClientSaveOutcome.Saved;
}

/// <summary>
/// The client register: one list in common/clients.json, changed under the office-wide "clients"
/// lease. Readers get the list as last loaded; Reload reads the file again and raises Changed
/// when what it holds differs. Read from the job threads too.
/// </summary>
public sealed class ClientStore
{
    private const string LockKey = "clients";

    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;
    private readonly IClientSlots _slots;
    private readonly object _sync = new();
    private volatile IReadOnlyList<ClientProfile>? _all;
    private string? _loadedJson;

    public ClientStore(DataPaths paths, LeaseLock locks, IClientSlots slots)
    { _paths = paths; _locks = locks; _slots = slots; }

    /// <summary>Raised when the register changed, here or (seen on Reload) on another PC.</summary>
    public event EventHandler? Changed;

    /// <summary>Every client, archived ones too. Loaded from the file on first use.</summary>
    public IReadOnlyList<ClientProfile> All
    {
        get
        {
            if (_all is null) Reload();
            return _all!;
        }
    }

    /// <summary>The clients not archived.</summary>
    public IReadOnlyList<ClientProfile> Active => All.Where(c => !c.Archived).ToList();

    /// <summary>The client with this GSTIN, archived or not; null when none.</summary>
    public ClientProfile? Find(string gstin)
    {
        var g = Gstin.Normalize(gstin);
        return All.FirstOrDefault(c => c.Gstin == g);
    }

    /// <summary>
    /// Reads the file again. A damaged file throws InvalidDataException and keeps the list as it was.
    /// </summary>
    public void Reload()
    {
        bool changed;
        lock (_sync)
        {
            var json = AtomicFile.ReadAllText(_paths.ClientsFile);
            if (_all is not null && json == _loadedJson) return;
            var list = Parse(json, _paths.ClientsFile);
            // The first load is no change: nobody has seen a list yet.
            changed = _all is not null;
            _all = list;
            _loadedJson = json;
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Adds a new client, claiming a licence slot for it.</summary>
    public ClientSaveResult Add(ClientProfile profile, string actor)
    {
        var c = profile.Clone();
        c.Gstin = Gstin.Normalize(c.Gstin) ?? "";
        var problem = Gstin.Check(c.Gstin);
        if (problem is not null) return new(ClientSaveOutcome.Invalid, problem);
        return Change(all =>
        {
            if (all.FirstOrDefault(x => x.Gstin == c.Gstin) is { } dup)
                return new(ClientSaveOutcome.Invalid, $"{c.Gstin} is already on the client list as {dup.LegalName}" +
                    (dup.Archived ? " (archived: restore it instead)." : "."));
            // The slot is claimed only for a client that will be written.
            var slot = _slots.TryClaim(c.Gstin, c.LegalName);
            if (!slot.Granted) return new(ClientSaveOutcome.SlotRefused, slot.Message);
            all.Add(c);
            return null;
        });
    }

    /// <summary>Saves an edited client. The GSTIN is the key and finds the record.</summary>
    public ClientSaveResult Update(ClientProfile profile, string actor)
    {
        var c = profile.Clone();
        c.Gstin = Gstin.Normalize(c.Gstin) ?? "";
        return Change(all =>
        {
            var i = all.FindIndex(x => x.Gstin == c.Gstin);
            if (i < 0) return NotFound(c.Gstin);
            // Archiving goes through SetArchived, so an edit keeps the register's state.
            c.Archived = all[i].Archived;
            all[i] = c;
            return null;
        });
    }

    /// <summary>Archives or restores a client. Neither frees nor claims a licence slot.</summary>
    public ClientSaveResult SetArchived(string gstin, bool archived, string actor)
    {
        var g = Gstin.Normalize(gstin) ?? "";
        return Change(all =>
        {
            var c = all.FirstOrDefault(x => x.Gstin == g);
            if (c is null) return NotFound(g);
            c.Archived = archived;
            return null;
        });
    }

    /// <summary>
    /// Adds to the register in <paramref name="toFile"/> every client of <paramref name="fromFile"/>
    /// whose GSTIN it does not hold; the destination's own records are kept as they are.
    /// Returns how many were added.
    /// </summary>
    public static int MergeInto(string fromFile, string toFile)
    {
        var from = Parse(AtomicFile.ReadAllText(fromFile), fromFile);
        var to = Parse(AtomicFile.ReadAllText(toFile), toFile);
        var added = from.Where(f => to.All(t => t.Gstin != f.Gstin)).ToList();
        if (added.Count == 0) return 0;
        AtomicFile.WriteJson(toFile, to.Concat(added).ToList());
        return added.Count;
    }

    /// <summary>
    /// Applies a change to the list read under the lease and writes it when the change returns null.
    /// </summary>
    private ClientSaveResult Change(Func<List<ClientProfile>, ClientSaveResult?> change)
    {
        if (!_paths.EnsureRoot()) return Unavailable();
        ClientSaveResult? result = null;
        var lease = _locks.Run(LockKey, "edit clients", () =>
        {
            var all = Parse(AtomicFile.ReadAllText(_paths.ClientsFile), _paths.ClientsFile);
            result = change(all);
            if (result is null) AtomicFile.WriteJson(_paths.ClientsFile, all);
        }, TimeSpan.FromSeconds(10));
        if (lease.Outcome == LockOutcome.ShareUnavailable) return Unavailable();
        if (!lease.Acquired)
            return new(ClientSaveOutcome.Busy,
                $"The client list is being changed on {lease.Holder?.MachineName} by {lease.Holder?.UserName}. Try again in a moment.");
        if (result is not null) return result;
        Reload();
        return new(ClientSaveOutcome.Saved);
    }

    private static List<ClientProfile> Parse(string? json, string file)
    {
        if (json is null) return [];
        try { return JsonSerializer.Deserialize<List<ClientProfile>>(json, AtomicFile.Json) ?? []; }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The client list {file} is damaged and can't be read: {ex.Message}", ex);
        }
    }

    private static ClientSaveResult NotFound(string gstin)
        => new(ClientSaveOutcome.NotFound, $"{gstin} is no longer on the client list.");

    private static ClientSaveResult Unavailable()
        => new(ClientSaveOutcome.ShareUnavailable,
            "The shared data folder can't be reached. Check the office network and try again.");
}
