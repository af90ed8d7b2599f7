using Evraria.GstGuard.Core.Jobs;
using Evraria.GstGuard.Core.Storage;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Evraria.GstGuard.Tests.Jobs;

public sealed class BackgroundJobsTests
{
    private static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void One_PC_runs_the_jobs_and_another_takes_over_when_it_stops()
    {
        // Two PCs on one data folder: one lock file, two identities.
        var paths = new DataPaths(Support.TempDir(), "");
        BackgroundJobs Pc(string name) => new(new LeaseLock(paths, new LockIdentity(name, name, "user"), Logger.None,
            leaseSeconds: 5, heartbeatSeconds: 1), Logger.None);
        var a = Pc("A");
        var b = Pc("B");
        int runsA = 0, runsB = 0, throws = 0;
        a.Register("count", TimeSpan.FromMilliseconds(10), _ => Interlocked.Increment(ref runsA));
        // A job that throws is logged and runs again next time.
        a.Register("throws", TimeSpan.FromMilliseconds(10), _ => { Interlocked.Increment(ref throws); throw new IOException("no"); });
        b.Register("count", TimeSpan.FromMilliseconds(10), _ => Interlocked.Increment(ref runsB));
        Assert.False(a.IsRunner);
        Assert.Null(a.OtherRunner);

        a.Start();
        WaitFor(() => a.IsRunner);
        var bChanged = 0;
        b.RunnerChanged += (_, _) => Interlocked.Increment(ref bChanged);
        b.Start();
        // Each turn starts the jobs side by side, so both counts are waited for.
        WaitFor(() => b.OtherRunner is not null && throws >= 2 && runsA >= 2);
        Assert.False(b.IsRunner);
        Assert.Equal("A", b.OtherRunner!.MachineName);
        Assert.Equal(0, runsB);

        a.Dispose();
        WaitFor(() => b.IsRunner && runsB > 0);
        Assert.Null(b.OtherRunner);
        Assert.Equal(2, bChanged);
        b.Dispose();
    }

    /// <summary>Runs an action when a PC logs its take-over of a stale lock: after it has read the
    /// lock, before it takes it.</summary>
    private sealed class OnTakeover(Action act) : ILogEventSink
    {
        public void Emit(LogEvent e) { if (e.MessageTemplate.Text.StartsWith("lease-lock: taking over")) act(); }
    }

    [Fact]
    public void Two_PCs_that_find_one_stale_lock_do_not_both_take_it()
    {
        var paths = new DataPaths(Support.TempDir(), "");
        Directory.CreateDirectory(paths.LocksDir);
        // A PC that stopped long ago left its lock behind.
        File.WriteAllText(paths.LockFile("jobs"), """{"MachineName":"C","Token":"old","HeartbeatUtc":"2026-01-01T00:00:00Z","LeaseSeconds":30}""");
        var a = new LeaseLock(paths, new LockIdentity("A", "A", "user"), Logger.None);
        LeaseLockResult? first = null;
        // A takes it over between B's look at it and B's own take-over.
        var b = new LeaseLock(paths, new LockIdentity("B", "B", "user"),
            new LoggerConfiguration().WriteTo.Sink(new OnTakeover(() => first ??= a.TryAcquire("jobs", "jobs"))).CreateLogger());
        var second = b.TryAcquire("jobs", "jobs");
        Assert.True(first!.Acquired);
        Assert.Equal(LockOutcome.Busy, second.Outcome);
        Assert.Equal("A", second.Holder.MachineName);
        first.Handle.Dispose();
    }
}
