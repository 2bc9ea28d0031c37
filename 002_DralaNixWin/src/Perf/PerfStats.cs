/*
 * Records how long each stage takes and how many times it runs, plus free-running counters, in
 * fixed static arrays updated with Interlocked. Time returns a Scope that adds its elapsed ticks
 * and one call when disposed. Take resets every slot to zero as it reads, so each snapshot covers
 * only the time since the previous Take.
 */
#nullable enable

using System.Diagnostics;

namespace DralaNix.Win.Perf;

public static class PerfStats
{
    /// <summary>
    /// Five slots per array, indexed by casting Stage or Counter, so those values must be 0 to 4.
    /// </summary>
    private static readonly long[] _ticks = new long[5];
    private static readonly long[] _n = new long[5];
    private static readonly long[] _cnt = new long[5];

    public static Scope Time(Stage s) => new(s);
    public static void Count(Counter c, long n = 1) => Interlocked.Add(ref _cnt[(int)c], n);

    public static Snapshot Take()
    {
        var avg = new double[5];
        var calls = new long[5];
        var counts = new long[5];
        for (var i = 0; i < avg.Length; i++)
        {
            var t = Interlocked.Exchange(ref _ticks[i], 0);
            var n = Interlocked.Exchange(ref _n[i], 0);
            calls[i] = n;
            // With 30,000,000 ticks at a 10 MHz frequency over 3 calls, this gives 3000 ms / 3 =
            // 1000 ms; no calls gives 0.
            avg[i] = n == 0 ? 0 : t * 1000.0 / Stopwatch.Frequency / n;
        }
        for (var i = 0; i < counts.Length; i++) counts[i] = Interlocked.Exchange(ref _cnt[i], 0);
        return new(avg, calls, counts);
    }

    public readonly struct Scope : IDisposable
    {
        private readonly Stage _s;
        private readonly long _t0;
        public Scope(Stage s) { _s = s; _t0 = Stopwatch.GetTimestamp(); }
        public void Dispose()
        {
            Interlocked.Add(ref _ticks[(int)_s], Stopwatch.GetTimestamp() - _t0);
            Interlocked.Increment(ref _n[(int)_s]);
        }
    }

    public sealed record Snapshot(double[] AvgMs, long[] Calls, long[] Counts);
}
