using Serilog;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>How a seat acquisition can end - the caller needs to tell FULL apart from
/// UNREACHABLE (retry later) apart from a real refusal.</summary>
public sealed record SeatResult(SeatOutcome Outcome, string? Message = null, string? ErrorCode = null);

/// <summary>
/// The live seat claim for one signed-in machine user: acquire once, renew on a timer while the
/// app is open (<see cref="StartRenewing"/>), release at dispose.
/// </summary>
public sealed class SeatLease : IDisposable
{
    private readonly LicensingClient _client;
    private readonly Licence _licence;
    private readonly ILogger _log;
    private Timer? _timer;

    public SeatLease(LicensingClient client, Licence licence, ILogger log)
    {
        _client = client;
        _licence = licence;
        _log = log;
    }

    /// <summary>The last result of an acquire/renew, for a UI that wants to show it.</summary>
    public SeatResult? Last { get; private set; }

    public SeatResult Acquire()
    {
        var answer = _client.Seat(_licence.Token);
        // Only the error code "SEATS_FULL" means Full. Any other refusal, with or without a code,
        // is Refused.
        Last = answer.Outcome switch
        {
            CallOutcome.Ok => new SeatResult(SeatOutcome.Granted),
            CallOutcome.Unreachable => new SeatResult(SeatOutcome.Unreachable, answer.Message),
            _ => answer.ErrorCode == "SEATS_FULL"
                ? new SeatResult(SeatOutcome.Full, answer.Message, answer.ErrorCode)
                : new SeatResult(SeatOutcome.Refused, answer.Message, answer.ErrorCode),
        };
        return Last;
    }

    /// <summary>Re-POSTs /seat every <paramref name="every"/>. Failures only latch <see cref="Last"/>
    /// and, for a refusal, a warning in the log - a blip never closes the app.</summary>
    public void StartRenewing(TimeSpan every)
    {
        // The first tick fires after one interval, not at once, so Acquire is meant to run first.
        // Callbacks run on the thread pool and can overlap when a call outlasts the interval.
        _timer = new Timer(_ =>
        {
            var r = Acquire();
            // Unreachable is not logged here and simply gets tried again on the next tick.
            if (r.Outcome is SeatOutcome.Refused or SeatOutcome.Full)
            {
                _log.Warning("seat renewal refused: {Code} {Message}", r.ErrorCode, r.Message);
            }
        }, null, every, every);
    }

    public void Dispose()
    {
        // Renewing stops first, so no later tick claims the seat again after it is released.
        _timer?.Dispose();
        // Send already turns network failures into an answer. Anything else is swallowed so that
        // Dispose never throws.
        try { _client.ReleaseSeat(_licence.Token); } catch { }
    }
}
