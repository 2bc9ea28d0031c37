/*
 * Estimates a running session's balance locally. Start records a balance and start time, and usage
 * grows from elapsed seconds at the Points.Used rate. Resync realigns with the server. Tick,
 * called periodically, raises BalanceExhausted on every call once nothing remains, until Stop.
 */
namespace DralaNix.Win.Core;

public sealed class BillingMeter
{
    private readonly Func<DateTime> _now;
    private DateTime? _start;

    public double StartBalance { get; private set; }
    public event Action? BalanceExhausted;

    public BillingMeter(Func<DateTime>? now = null) { _now = now ?? (() => DateTime.UtcNow); }

    public void Start(double balance)
    {
        StartBalance = Math.Max(0, balance);
        _start = _now();
    }
    public double ElapsedSeconds => _start is { } s ? Math.Max(0, (_now() - s).TotalSeconds) : 0;
    public double Used => Points.Used(ElapsedSeconds);

    /// <summary>Heartbeat landed: trust the server's number.</summary>
    public void Resync(double serverRemaining)
    {
        // Back-solves the start balance so Remaining equals the server figure: 30 s elapsed means
        // 15 used, so a server value of 100 gives 115 − 15 = 100.
        if (Running) StartBalance = Math.Max(0, serverRemaining) + Used;
    }
    public double Remaining => Math.Max(0, StartBalance - Used);
    public double RemainingMinutes => Points.Minutes(Remaining);
    public double RemainFraction => StartBalance > 0 ? Remaining / StartBalance : 0;
    public bool Running => _start != null;

    public bool Tick()
    {
        if (!Running) return true;
        if (Remaining > 0) return true;
        BalanceExhausted?.Invoke();
        return false;
    }

    public (double used, double elapsed, double remaining) Stop()
    {
        var r = (Used, ElapsedSeconds, Remaining);
        _start = null;
        return r;
    }
}
