/*
 * Turns roughly per-second PerfSample values into one-step tier changes. Each Feed call classifies
 * the sample as overloaded, healthy or neither. It keeps the last six overload flags and a count
 * of consecutive healthy samples, and moves Tier down or up by one. The times of the last change,
 * the last overload and the last step-up decide how soon another move may follow. Samples must
 * arrive in increasing T, since every gate is a difference of T values. Quality mode never changes
 * Tier.
 */
namespace DralaNix.Win.Perf;

/// <summary>自动性能决策（任务 #3）：决定「现在该不该降一档 / 稳定后能不能升回来」。
/// 输入是已经归一化的 <see cref="PerfSample"/>（真实项目里由任务 #2 的埋点采集并填入）。
/// 这层只做数学，不读计数器、不操作 WebRTC，因此可在 Linux 上单测。</summary>
public sealed class PerfGovernor
{
    public PerfGovernor(PerfMode mode, PerfTier start)
    {
        Mode = mode;
        var max = TierPlans.MaxTier(mode);
        // 画质优先固定 High；流畅优先起点不超过上限。
        Tier = mode == PerfMode.Quality ? PerfTier.High : (start > max ? max : start);
    }

    public PerfMode Mode { get; }
    public PerfTier Tier { get; private set; }
    public double HoldoffSeconds { get; private set; } = 60;   // 最近一次过载后，升档前的暂缓秒数
    public const double CpuHigh = 88, CpuLowForUp = 45;        // 过载 CPU 阈值 / 升档所需的 CPU 上限
    public const int GoodSecondsForUp = 25;

    private readonly Queue<bool> _window = new();              // 最近 6 秒是否"过载"
    private int _good;
    /// <summary>
    /// Starting far in the past lets the first downgrade pass the 3 s or 8 s gap checks right away.
    /// </summary>
    private double _lastChange = -1e9, _lastOver = -1e9, _lastUp = -1e9;

    public PerfTier MaxTier => TierPlans.MaxTier(Mode);

    /// <summary>喂一个样本；若触发了降/升档返回 (from,to,reason)。</summary>
    public (PerfTier From, PerfTier To, string Reason)? Feed(PerfSample s)
    {
        if (Mode == PerfMode.Quality) return null;            // 自动档关闭，保持 High
        // Zero fps on either side means unknown, so it never counts as a drop. For example, a
        // target of 30 with a render rate of 20 is overload, because 20 is below 21.
        bool render = s.TargetFps > 0 && s.RenderFps > 0 && s.RenderFps < 0.7 * s.TargetFps;
        bool over = s.DeviceLimited || s.Cpu >= CpuHigh || render;
        _window.Enqueue(over);
        while (_window.Count > 6) _window.Dequeue();

        if (over)
        {
            _good = 0;
            _lastOver = s.T;
            int bad = _window.Count(b => b);
            // The SDK signal acts on a single sample, while the CPU or render path needs 4 of the
            // last 6 samples and a longer gap. Tier > 0 stops at the lowest enum value.
            bool sdkOverload = s.DeviceLimited && s.T - _lastChange >= 3;
            bool cpuNhole = bad >= 4 && s.T - _lastChange >= 8;
            if ((sdkOverload || cpuNhole) && Tier > 0)
            {
                var from = Tier; Tier = (PerfTier)((int)Tier - 1);
                // The _lastUp > 0 check skips the -1e9 start value. Repeated flapping raises the
                // holdoff from 60 to 120, 240, then a cap of 480, and it is never lowered.
                if (_lastUp > 0 && s.T - _lastUp < 60)        // 升档后很快又降档 → 翻倍暂缓
                    HoldoffSeconds = Math.Min(HoldoffSeconds * 2, 480);
                // Clearing the window makes the next downgrade collect fresh overload samples
                // rather than reuse the ones that caused this one.
                _lastChange = s.T; _window.Clear();
                var reason = s.DeviceLimited ? "设备性能受限"
                           : render ? $"掉帧（{s.RenderFps:0}/{s.TargetFps:0}）"
                           : $"CPU 占用高（{s.Cpu:0}%）";
                return (from, Tier, reason);
            }
            return null;
        }

        // 空闲：CPU 低于 45% 且送帧正常 → 累加；连续 25 秒且过了暂缓期就升一档
        bool healthy = s.Cpu < CpuLowForUp && (s.TargetFps <= 0 || s.RenderFps <= 0 || s.RenderFps >= 0.93 * s.TargetFps);
        // A sample that is neither overloaded nor healthy also resets the streak, so the 25 count
        // means consecutive samples.
        _good = healthy ? _good + 1 : 0;
        if (_good >= GoodSecondsForUp && Tier < MaxTier
            && s.T - _lastOver >= HoldoffSeconds && s.T - _lastChange >= 25)
        {
            var from = Tier; Tier = (PerfTier)((int)Tier + 1);
            _lastUp = _lastChange = s.T; _good = 0; _window.Clear();
            return (from, Tier, $"运行稳定（CPU {s.Cpu:0}%）");
        }
        return null;
    }
}
