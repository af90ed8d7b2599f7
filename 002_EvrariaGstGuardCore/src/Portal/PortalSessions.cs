namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// One portal session per GSTIN, kept for the run of the app.
///
/// A session is created once per GSTIN and reused, so queued checks against the
/// same GSTIN do not each log in. <see cref="GstPortalClient"/> handles its own
/// login. Sessions left idle past <see cref="Idle"/> are closed.
/// </summary>
/// <remarks>
/// Different GSTINs may be used concurrently, so the map is guarded by a lock.
/// </remarks>
public sealed class PortalSessions : IDisposable
{
    /// <summary>Idle time after which a session is closed and its cookies dropped.</summary>
    public static readonly TimeSpan Idle = TimeSpan.FromMinutes(25);

    private readonly Func<GstPortalClient> _factory;

    /// <remarks>Guarded by <see cref="_gate"/>. Comparer is OrdinalIgnoreCase: GSTINs
    /// may arrive in any case.</remarks>
    private readonly Dictionary<string, GstPortalClient> _sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public PortalSessions(Func<GstPortalClient> factory) => _factory = factory;

    /// <summary>The session for this GSTIN, created on first use. Never logs in by itself.</summary>
    public GstPortalClient Get(string gstin)
    {
        lock (_gate)
        {
            Sweep();
            // Sweep runs first, so a session idle past Idle is disposed and replaced by a fresh
            // client rather than handed back.
            return _sessions.TryGetValue(gstin, out var existing) ? existing : _sessions[gstin] = _factory();
        }
    }

    /// <summary>The live session for a GSTIN, or null when none is logged in.</summary>
    public GstPortalClient? Live(string gstin)
    {
        lock (_gate)
        {
            Sweep();
            // A client that exists but is not logged in counts as none. Live never creates a
            // session.
            return _sessions.TryGetValue(gstin, out var existing) && existing.IsLoggedIn ? existing : null;
        }
    }

    /// <summary>Retires a session and builds a fresh one.</summary>
    public GstPortalClient Reset(string gstin)
    {
        lock (_gate)
        {
            if (_sessions.Remove(gstin, out var old)) old.Dispose();
            // Get takes the same lock again; Monitor allows this on the owning thread.
            return Get(gstin);
        }
    }

    /// <summary>Drops sessions that have sat unused past <see cref="Idle"/>.</summary>
    private void Sweep()
    {
        // ToList snapshots the map so entries can be removed during the loop. Age is measured from
        // LastUsedUtc against UTC now.
        foreach (var (gstin, client) in _sessions.ToList())
            if (DateTime.UtcNow - client.LastUsedUtc > Idle)
            {
                _sessions.Remove(gstin);
                client.Dispose();
            }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var client in _sessions.Values) client.Dispose();
            _sessions.Clear();
        }
    }
}
