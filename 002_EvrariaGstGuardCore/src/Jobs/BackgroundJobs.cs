using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Jobs;

/// <summary>
/// The office's scheduled work, run by one PC at a time: the one holding the office-wide runner
/// lease. The others try for the lease on every heartbeat of the lock, so when the runner stops
/// (its lease released, or gone stale) one of them takes over.
/// </summary>
public sealed class BackgroundJobs : IDisposable
{
    private const string LockKey = "background-jobs";

    private sealed class Job(string name, TimeSpan every, Action<CancellationToken> run)
    {
        public string Name { get; } = name;
        public TimeSpan Every { get; } = every;
        public Action<CancellationToken> Run { get; } = run;
        public DateTime DueUtc { get; set; }
        public Task? Running { get; set; }
    }

    private readonly LeaseLock _locks;
    private readonly ILogger _log;
    private readonly List<Job> _jobs = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly object _sync = new();
    private Timer? _timer;
    private LeaseLockHandle? _lease;
    private LockHolder? _other;
    private bool _disposed;

    public BackgroundJobs(LeaseLock locks, ILogger log) { _locks = locks; _log = log; }

    /// <summary>True while this PC holds the runner lease and runs the jobs.</summary>
    public bool IsRunner => _lease is { Lost: false };

    /// <summary>The PC running the jobs when it is another one; null before Start or when none is.</summary>
    public LockHolder? OtherRunner => _other;

    /// <summary>Raised when this PC becomes or stops being the runner, or another PC does.</summary>
    public event EventHandler? RunnerChanged;

    /// <summary>Adds a job that runs every <paramref name="every"/> while this PC is the runner.</summary>
    public void Register(string name, TimeSpan every, Action<CancellationToken> run)
    {
        lock (_sync) _jobs.Add(new Job(name, every, run));
    }

    public void Start()
    {
        lock (_sync)
            if (!_disposed) _timer ??= new Timer(_ => Tick(), null, 0, _locks.HeartbeatMs);
    }

    private void Tick()
    {
        bool changed;
        lock (_sync)
        {
            if (_disposed) return;
            var wasRunner = IsRunner;
            var wasOther = Who(_other);
            if (_lease is { Lost: true })
            {
                _log.Warning("jobs: another PC took the background jobs over");
                _lease.Dispose();
                _lease = null;
            }
            if (_lease is null)
            {
                // Handle is set only when acquired, Holder only when busy.
                var r = _locks.TryAcquire(LockKey, "background jobs");
                _lease = r.Handle;
                _other = r.Holder;
                if (r.Acquired) _log.Information("jobs: the background jobs now run on this PC");
            }
            changed = wasRunner != IsRunner || wasOther != Who(_other);

            if (IsRunner)
            {
                var now = DateTime.UtcNow;
                // A job still running from its last turn is not started twice.
                foreach (var job in _jobs.Where(j => j.DueUtc <= now && j.Running is not { IsCompleted: false }))
                {
                    job.DueUtc = now + job.Every;
                    job.Running = Task.Run(() => RunOnce(job));
                }
            }
        }
        if (changed) RunnerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A job that throws is logged; it runs again at its next turn.</summary>
    private void RunOnce(Job job)
    {
        try { job.Run(_stop.Token); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { _log.Error(ex, "jobs: {Job} failed; it runs again in {Every}", job.Name, job.Every); }
    }

    private static string? Who(LockHolder? h) => h is null ? null : h.MachineId + "/" + h.UserName;

    /// <summary>
    /// Stops the timer, cancels the running jobs and waits for them, then gives up the lease so
    /// another PC can take over.
    /// </summary>
    public void Dispose()
    {
        Task[] running;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
            running = _jobs.Select(j => j.Running).OfType<Task>().ToArray();
        }
        _stop.Cancel();
        if (!Task.WaitAll(running, TimeSpan.FromSeconds(30)))
            _log.Warning("jobs: a background job was still running at close");
        lock (_sync)
        {
            _lease?.Dispose();
            _lease = null;
        }
    }
}
