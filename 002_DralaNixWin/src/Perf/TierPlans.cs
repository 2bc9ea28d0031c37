/*
 * Defines the full parameter record for each tier, and the table that builds it. For returns a
 * fresh TierPlan per call. It gives one fixed plan for Quality mode whatever tier is passed, and
 * otherwise a High, Mid or Low preset. ParseMode and ModeKey convert between PerfMode and
 * lowercase keys, and ModeName gives the display label. MaxTier is the ceiling that PerfGovernor
 * clamps to and climbs toward.
 */
namespace DralaNix.Win.Perf;

/// <summary>每一档的全部参数（任务 #7 的样板）。一档只指向一套 `PerfTier → 编码参数` 映射，
/// 任务 #8 的「自动 / 流畅优先 / 画质优先」只是改**档位上限 + 触发阈值**、不另起一套。</summary>
public sealed record TierPlan(
    PerfTier Tier,
    bool QualityMode,
    string Name,           // UI/日志用：高 / 中 / 低 / 画质
    string Summary,        // UI 副标题：例如「约 720p · 30 帧」
    int CaptureFps,
    int UplinkLevel,       // 1..5（见 Mirror.cs SetVideoUplink）
    int DownlinkLevel,
    int? MinKbps,          // null = 不设下限（不调用 SDK）
    int? MaxKbps,
    bool KeepFramerate,    // 带宽紧张时选的「优先帧率」偏好
    bool SdkAdaptive,      // 档位由 SDK 负载自适应
    int UiFps,             // 窗口定时驱动频率上限（任务 #4 之前的暂态参数；0 = 不变）
    int RemoteMaxW,        // 停滞状态机：远端大图最大边（0 = 原分辨率）
    int RemoteMaxH,
    bool ShowThumb,        // 两机并排：推左侧本机实况缩略
    int ThumbFps,
    int ThumbMaxW,
    int PreviewMaxW,       // 被控预览：远端图最大边（0 = 原分辨率）
    int PreviewMaxH)       // 受被控端控制端锁定时，辅助设备收到的就是这路预览流。
{
    /// <summary>虚拟摄像头路径的帧率：取 CaptureFps 并钳到 10..30 帧。</summary>
    public int VcamFps => Math.Clamp(CaptureFps, 10, 30);
}

/// <summary>三档 → 预设。</summary>
public static class TierPlans
{
    public static TierPlan For(PerfTier tier, PerfMode mode)
    {
        // The tier argument is ignored here, so Quality always gets the High-tier plan with
        // QualityMode true, no bitrate bounds and SDK adaptation off.
        if (mode == PerfMode.Quality)
            return new TierPlan(PerfTier.High, true, "画质优先", "原画质 · 30 帧",
                30, 1, 1, null, null, false, false, 30,
                1920, 1080, true, 15, 480, 1920, 1080);

        // Any tier value other than High or Mid falls into the Low preset. The CaptureFps values
        // 30, 20 and 15 all lie inside the 10..30 clamp, so VcamFps equals CaptureFps for each
        // preset.
        return tier switch
        {
            PerfTier.High => new TierPlan(PerfTier.High, false, "高", "约 720p · 30 帧",
                30, 4, 3, null, null, false, true, 30,
                1280, 720, true, 10, 384, 1280, 720),
            PerfTier.Mid => new TierPlan(PerfTier.Mid, false, "中", "约 540p · 20 帧",
                20, 5, 4, 0, 2200, true, true, 20,
                1280, 720, false, 0, 0, 960, 540),
            _ => new TierPlan(PerfTier.Low, false, "低", "约 360p · 15 帧",
                15, 5, 5, 0, 1200, true, true, 15,
                960, 540, false, 0, 0, 640, 360),
        };
    }

    /// <summary>
    /// Matching ignores case but does not trim, so "Smooth" parses but " smooth" becomes Auto. Null
    /// and unknown keys also become Auto.
    /// </summary>
    public static PerfMode ParseMode(string? s) => (s ?? "").ToLowerInvariant() switch
    {
        "smooth" => PerfMode.Smooth,
        "quality" => PerfMode.Quality,
        _ => PerfMode.Auto,
    };

    /// <summary>
    /// For each of the three modes, ParseMode(ModeKey(m)) returns m, which lets these keys be
    /// stored and read back.
    /// </summary>
    public static string ModeKey(PerfMode m) => m switch
    {
        PerfMode.Smooth => "smooth",
        PerfMode.Quality => "quality",
        _ => "auto",
    };

    public static string ModeName(PerfMode m) => m switch
    {
        PerfMode.Smooth => "流畅优先",
        PerfMode.Quality => "画质优先",
        _ => "自动",
    };

    /// <summary>档位上限：流畅优先封顶 Mid；自动与画质优先为 High（任务 #8）。</summary>
    public static PerfTier MaxTier(PerfMode m) => m == PerfMode.Smooth ? PerfTier.Mid : PerfTier.High;
}
