using System.Text.Json;
using Serilog;

namespace Evraria.GstGuard.Core.Storage;

/// <summary>Who holds (or wants) a lock.</summary>
public sealed record LockIdentity(string MachineId, string MachineName, string UserName);

/// <summary>What a lock file on the share says. Times are UTC.</summary>
public sealed record LockHolder(string MachineId, string MachineName, string UserName,
                                string Operation, DateTime AcquiredAtUtc, DateTime HeartbeatUtc);

/// <summary>
/// Handle is set only when Acquired, Holder only when Busy; ShareUnavailable carries neither.
/// </summary>
public sealed class LeaseLockResult
{
    public LockOutcome Outcome { get; init; }
    public LeaseLockHandle Handle { get; init; }
    public LockHolder Holder { get; init; }

    public bool Acquired => Outcome == LockOutcome.Acquired;
}

/// <summary>
/// Cross-PC advisory lock built from one file per key in the shared locks folder.
/// The file holds who took the lock and the heartbeat time. A lock is taken only if no live heart beat is there.
/// </summary>
public sealed class LeaseLock
{
    private readonly DataPaths _paths;
    private readonly LockIdentity _id;
    private readonly ILogger _logger;
    private readonly Func<DateTime> _now;
    private readonly int _leaseSeconds;
    private readonly int _heartbeatSeconds;

    /// <param name="leaseSeconds">How long a lock stays valid without a heartbeat.</param>
    /// <param name="heartbeatSeconds">How often a held lock re-stamps its file.</param>
    /// <param name="utcNow">Clock, for tests.</param>
    public LeaseLock(DataPaths paths, LockIdentity id, ILogger logger,
                     int leaseSeconds = 30, int heartbeatSeconds = 10, Func<DateTime> utcNow = null)
    {
        _paths = paths;
        _id = id;
        _logger = logger;
        _now = utcNow ?? (() => DateTime.UtcNow);
        // Floors of 5 s and 1 s. Defaults of 30 and 10 let two heartbeats go missing before the
        // lease lapses.
        _leaseSeconds = Math.Max(5, leaseSeconds);
        _heartbeatSeconds = Math.Max(1, heartbeatSeconds);
    }

    public LockIdentity Identity => _id;

    /// <summary>
    /// Takes the lock for <paramref name="key"/> if it is free, or if its current holder has gone quiet
    /// (no heartbeat inside the lease window - a stale lease is taken over).
    /// </summary>
    public LeaseLockResult TryAcquire(string key, string operation)
    {
        if (!_paths.EnsureRoot())
            return new LeaseLockResult { Outcome = LockOutcome.ShareUnavailable };

        string file = _paths.LockFile(key);
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); }
        catch (Exception ex)
        {
            _logger.Warning(ex, "lease-lock: cannot create locks folder for {Key}", key);
            return new LeaseLockResult { Outcome = LockOutcome.ShareUnavailable };
        }

        // Four tries absorb a lock file vanishing mid-read or a lost take-over; after that the
        // caller sees Busy.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var now = _now();
            // A fresh token per attempt: ownership is the token, so two locks from the same PC
            // never match each other.
            var dto = NewDto(Guid.NewGuid().ToString("N"), operation, now, now);
            try
            {
                CreateNew(file, dto);
                return Held(key, file, dto.Token, operation, now);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Access denied with neither the file nor the locks folder visible means the share
                // is gone, not contended.
                if (ex is UnauthorizedAccessException && !File.Exists(file) && !Directory.Exists(_paths.LocksDir))
                {
                    _logger.Warning(ex, "lease-lock: no access to {Path}", file);
                    return new LeaseLockResult { Outcome = LockOutcome.ShareUnavailable };
                }
                var existing = ReadDto(file);
                // Null covers a missing, empty, half-written or unparseable file.
                if (existing == null)
                {
                    if (!File.Exists(file)) { Pause(attempt); continue; }  // racing delete - retry
                    // present but unreadable: no owner to heartbeat, so the file's age is the only stale signal.
                    if (FileAgeSeconds(file) < _leaseSeconds) { Pause(attempt); continue; }
                    if (TrySteal(file, dto, null)) return Held(key, file, dto.Token, operation, now);
                    continue;
                }
                // An unparseable heartbeat falls back to now, giving age 0, so the holder counts
                // as live.
                var heartbeat = ParseUtc(existing.HeartbeatUtc, now);
                var ageSeconds = (now - heartbeat).TotalSeconds;
                // Uses the lease length written by the holder, not ours, and compares our clock
                // with the holder's; skew between PCs shifts when a lock goes stale. A file with
                // LeaseSeconds 0 is stale as soon as its heartbeat is in the past.
                if (ageSeconds <= existing.LeaseSeconds)
                {
                    return new LeaseLockResult
                    {
                        Outcome = LockOutcome.Busy,
                        Holder = new LockHolder(existing.MachineId, existing.MachineName, existing.UserName,
                                                existing.Operation, ParseUtc(existing.AcquiredAtUtc, heartbeat), heartbeat),
                    };
                }
                _logger.Information("lease-lock: taking over stale lock {Key} from {Machine} (last heartbeat {Hb})",
                    key, existing.MachineName, existing.HeartbeatUtc);
                // A failed take-over falls through to the next attempt.
                if (TrySteal(file, dto, existing.Token)) return Held(key, file, dto.Token, operation, now);
            }
        }

        // Still contested after the retries - report who is in the way.
        var holder = ReadHolder(file);
        var stamp = _now();
        // Placeholder holder when the file couldn't be read on the last look.
        return new LeaseLockResult
        {
            Outcome = LockOutcome.Busy,
            Holder = holder ?? new LockHolder("", "another PC", "someone", operation, stamp, stamp),
        };
    }

    /// <summary>
    /// Backs off 20, 40, 60, then 80 ms.
    /// </summary>
    private static void Pause(int attempt) => Thread.Sleep(20 * (attempt + 1));

    /// <summary>
    /// Takes the lock for <paramref name="key"/>, runs <paramref name="work"/> while a background heartbeat
    /// keeps it alive, then releases it. <paramref name="wait"/> bounds how long a Busy lock is waited on.
    /// Returns the lock result; when not Acquired, <paramref name="work"/> never ran.
    /// </summary>
    public LeaseLockResult Run(string key, string operation, Action work, TimeSpan? wait = null)
    {
        // The deadline is checked only between tries, so one TryAcquire plus a 150 ms sleep can
        // run past it.
        var giveUpAt = _now() + (wait ?? TimeSpan.FromSeconds(5));   // each PC waits for the lock up to this
        while (true)
        {
            var r = TryAcquire(key, operation);
            if (r.Acquired)
            {
                // The handle is disposed even if work throws, so the lock is released and the
                // exception still reaches the caller.
                using (r.Handle)
                    work();
                return r;
            }
            // A missing share is returned at once; waiting wouldn't help.
            if (r.Outcome == LockOutcome.ShareUnavailable || _now() >= giveUpAt)
                return r;
            Thread.Sleep(150);
        }
    }

    /// <summary>Every lock file currently in the folder, with its holder. Used by diagnostics.</summary>
    public IReadOnlyList<(string Key, LockHolder Holder)> ListHeld()
    {
        var result = new List<(string Key, LockHolder Holder)>();
        if (!Directory.Exists(_paths.LocksDir)) return result;
        foreach (var file in Directory.EnumerateFiles(_paths.LocksDir, "*.lock"))
        {
            var h = ReadHolder(file);
            if (h != null) result.Add((Path.GetFileNameWithoutExtension(file), h));
        }
        return result;
    }

    /// <summary>
    /// "o" timestamps round-trip exactly through ParseUtc on other PCs.
    /// </summary>
    private LockFileDto NewDto(string token, string operation, DateTime acquiredAt, DateTime heartbeat) =>
        new()
        {
            MachineId = _id.MachineId,
            MachineName = _id.MachineName,
            UserName = _id.UserName,
            Pid = Environment.ProcessId,
            Token = token,
            Operation = operation,
            AcquiredAtUtc = acquiredAt.ToString("o"),
            HeartbeatUtc = heartbeat.ToString("o"),
            LeaseSeconds = _leaseSeconds,
        };

    private LeaseLockResult Held(string key, string path, string token, string operation, DateTime acquiredAt) =>
        new()
        {
            Outcome = LockOutcome.Acquired,
            Handle = new LeaseLockHandle(this, key, path, token, operation, acquiredAt),
        };

    private static bool Owns(LockFileDto d, string token) => d != null && d.Token == token;

    /// <summary>
    /// Writes a lock file. CreateNew fails when the file exists, which makes creating it the
    /// atomic test that the lock was free.
    /// </summary>
    private static void CreateNew(string path, LockFileDto dto)
    {
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var sw = new StreamWriter(fs);
        sw.Write(JsonSerializer.Serialize(dto, JsonOpts));
    }

    /// <summary>
    /// Take over a stale lock: move the file aside, check it is the stale lock that was read
    /// (<paramref name="staleToken"/>, null for an unreadable one), then create ours as for a free lock.
    /// </summary>
    private bool TrySteal(string path, LockFileDto dto, string staleToken)
    {
        var aside = $"{path}.{Guid.NewGuid():N}.stale";
        try
        {
            // Only one PC can move a given file, and CreateNew only succeeds for one, so two PCs
            // that found the same stale lock never both hold it.
            File.Move(path, aside);
            if (ReadDto(aside)?.Token != staleToken)
            {
                // Another PC took the lock over first: its lock goes back in place.
                File.Move(aside, path);
                return false;
            }
            File.Delete(aside);
            CreateNew(path, dto);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "lease-lock: take-over failed for {Path}", path);
            return false;
        }
    }

    /// <summary>Re-stamp the owned lock file.</summary>
    /// <returns><c>false</c> when another PC has taken the lock off us.</returns>
    internal bool Heartbeat(string path, string token, string operation, DateTime acquiredAt)
    {
        // A missing or unreadable file also counts as lost. A failed write below still returns
        // true, letting the lease run down instead.
        if (!Owns(ReadDto(path), token))
            return false;
        try
        {
            AtomicFile.WriteAllText(path,
                JsonSerializer.Serialize(NewDto(token, operation, acquiredAt, _now()), JsonOpts));
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "lease-lock: heartbeat failed for {Path}", path);
        }
        return true;
    }

    internal void Release(string path, string token)
    {
        try
        {
            // Deletes only while the token is still ours, so a lock already taken over by another
            // PC stays in place.
            if (Owns(ReadDto(path), token))
                DeleteLock(path);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "lease-lock: release failed for {Path}", path);
        }
    }

    internal int HeartbeatMs => _heartbeatSeconds * 1000;

    private static double FileAgeSeconds(string path)
    {
        // Compares the local clock with the file server's write time. A failed lookup gives 0,
        // which reads as fresh.
        try { return (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds; }
        catch { return 0; }
    }

    /// <summary>
    /// Read a lock file another PC may be writing: share with readers and writers and retry around an in-flight replace.
    /// </summary>
    private static string ReadShared(string path)
    {
        // Three tries. IOExceptions on the first two wait 10 and 20 ms; a third propagates to
        // ReadDto, which returns null.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                // Delete sharing lets the holder replace or remove the file while we read it.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                return sr.ReadToEnd();
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) when (i < 2) { Thread.Sleep(10 * (i + 1)); }   // file locked / mid-replace
        }
        return null;
    }

    private void DeleteLock(string path)
    {
        // Up to six tries sleeping 15 to 75 ms. The sixth failure throws, Release logs it, and the
        // file is left to go stale.
        for (int i = 1; true; i++)
        {
            try { File.Delete(path); return; }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && i < 6)
            {
                Thread.Sleep(15 * i);      // another PC is still reading the file we want gone
            }
        }
    }

    private static LockFileDto ReadDto(string path)
    {
        try
        {
            var json = ReadShared(path);
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<LockFileDto>(json, JsonOpts);
        }
        catch { return null; }                       // half-written or in use - treated as "held"
    }

    private static LockHolder ReadHolder(string path)
    {
        var d = ReadDto(path);
        if (d == null) return null;
        // With no usable heartbeat the local current time is shown instead.
        var heartbeat = ParseUtc(d.HeartbeatUtc, DateTime.UtcNow);
        return new LockHolder(d.MachineId, d.MachineName, d.UserName, d.Operation,
                              ParseUtc(d.AcquiredAtUtc, heartbeat), heartbeat);
    }

    /// <summary>
    /// RoundtripKind keeps the "Z" or offset; a string with neither is read as local time before
    /// conversion.
    /// </summary>
    private static DateTime ParseUtc(string s, DateTime fallback) =>
        DateTime.TryParse(s, null,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var dt) ? dt.ToUniversalTime() : fallback;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>
    /// The on-disk format every PC reads; renaming a property changes its JSON name, and older
    /// files then deserialize to defaults.
    /// </summary>
    private sealed class LockFileDto
    {
        public string MachineId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string UserName { get; set; } = "";
        public int Pid { get; set; }
        public string Token { get; set; } = "";
        public string Operation { get; set; } = "";
        public string AcquiredAtUtc { get; set; } = "";
        public string HeartbeatUtc { get; set; } = "";
        public int LeaseSeconds { get; set; }
    }
}

/// <summary>
/// A held lock. Owns the background heartbeat. Dispose releases the lock.
/// </summary>
public sealed class LeaseLockHandle : IDisposable
{
    private readonly LeaseLock _owner;
    private readonly string _path;
    private readonly string _token;
    private readonly DateTime _acquiredAt;
    private readonly Timer _timer;
    private readonly object _sync = new();
    private bool _disposed;

    public string Key { get; }
    public string Operation { get; }
    /// <summary>
    /// True when the heartbeat noticed another PC has taken the lock off us.
    /// </summary>
    public bool Lost { get; private set; }

    internal LeaseLockHandle(LeaseLock owner, string key, string path, string token,
                             string operation, DateTime acquiredAt)
    {
        _owner = owner;
        Key = key;
        _path = path;
        _token = token;
        Operation = operation;
        _acquiredAt = acquiredAt;
        // First beat comes one interval after acquiring, since the file was just written.
        _timer = new Timer(_ => Beat(), null, owner.HeartbeatMs, owner.HeartbeatMs);
    }

    /// <returns><c>false</c> if the lock has been taken off us.</returns>
    public bool Beat()
    {
        lock (_sync)
        {
            // Lost is sticky: after one failed ownership check the handle never writes again.
            if (_disposed || Lost) return false;
            // An exception leaves Lost unset; a later tick can still re-stamp before the lease
            // runs out.
            try { if (!_owner.Heartbeat(_path, _token, Operation, _acquiredAt)) Lost = true; }
            catch { /* best effort - the lease just gets tighter */ }
            return !Lost;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Set before the timer is disposed, because a tick already queued can still run and
            // must find _disposed and back off.
            _disposed = true;
            _timer.Dispose();
            // Release under the same lock Beat uses, so the final
            // teardown never races a tick mid-write.
            if (!Lost) _owner.Release(_path, _token);
        }
    }
}
