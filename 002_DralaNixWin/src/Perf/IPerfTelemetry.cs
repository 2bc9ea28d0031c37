namespace DralaNix.Win.Perf;

/// <summary>
/// 性能埋点协议：阶段、计数器与性能模式。
/// </summary>
public enum Stage { RemoteCb, LocalCb, UiRemote, UiLocal, Vcam, Count }
/// <summary>
/// Count is the last member, so its value equals the number of real counters and can size arrays
/// indexed by Counter.
/// </summary>
public enum Counter { RemoteFrames, LocalFrames, UiFrames, VcamFrames, HubDrops, Count }
/// <summary>
/// Auto is the first member, so default(PerfMode) is Auto.
/// </summary>
public enum PerfMode { Auto, Smooth, Quality }     // Auto = 跟随档位 · 缺省值
/// <summary>
/// Declared in ascending order, so numeric comparison of tiers follows Low &lt; Mid &lt; High.
/// </summary>
public enum PerfTier { Low, Mid, High }

/// <summary>跨平台 CPU 采样接口：各平台由调用方注入平台专属实现。</summary>
public interface ICpuMeter {
    /// <summary>采样机器总 CPU 与当前进程 CPU → (全局CPU%, 自身CPU%)。</summary>
    (double System, double Process) Sample();
}
