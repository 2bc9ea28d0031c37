namespace DralaNix.Win.Perf;

/// <summary>进程级「当前生效的档位」。投屏管线（Perf 之上）读它决定采集/传输/取流参数；
/// 这一层不认识任何 SDK 对象，所以没有 SDK 的机器也照样编得过、mock 跑得动。</summary>
public static class PerfState
{
    /// <summary>
    /// Volatile so a plan swapped on one thread is seen whole by readers on others; a record is
    /// replaced, never mutated.
    /// </summary>
    static volatile TierPlan _plan = TierPlans.For(PerfTier.Mid, PerfMode.Auto);

    /// <summary>当前生效的分档参数。</summary>
    public static TierPlan Plan => _plan;

    /// <summary>换挡（性能治理器 / 「投屏性能」菜单触发）。</summary>
    public static void Apply(TierPlan p) => _plan = p;

    /// <summary>请求采集 fps：受被控端勾选上限钳制后的「实际生效值」由
    /// MirrorSession 写入这里，**仅用于过载检测的归一化**（#3 的 30% 掉帧
    /// 阈值）。被控端勾 20 帧时本地只出 20 帧是正常送帧，拿 30 比就会白白把
    /// 可用档位降下去。0 = 尚未连接 / 未协商。</summary>
    static volatile int _captureFpsInUse;
    public static int CaptureFpsInUse
    {
        get => _captureFpsInUse;
        set => _captureFpsInUse = value;
    }

    /// <summary>这条会话实际送出的帧数上限（min(档位帧数, 协商值)）。
    /// IVideoSource::GetFrame 的协商值只在会话打开时读一次，所以档位在
    /// 会话中途换挡时要在推帧侧按这个上限自己取模跳过多余帧。0 = 不限。</summary>
    public static int EffectiveFps(TierPlan p)
    {
        // Read once into a local so the check and the Min use the same value if another thread
        // changes it.
        int n = _captureFpsInUse;
        // With 20 negotiated and a 30 fps tier, 20 is returned; with 0, the tier rate stands.
        return n > 0 ? Math.Min(p.CaptureFps, n) : p.CaptureFps;
    }
}
