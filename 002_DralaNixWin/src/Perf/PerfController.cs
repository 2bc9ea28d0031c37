/*
 * Measures CPU load, benchmarks the machine once at startup to pick a starting performance tier,
 * and keeps the active tier plan in step with runtime conditions. CpuMeter turns successive
 * cumulative CPU counters into percentages. PerfBench times a pixel conversion and maps core count
 * and frame time to a tier. PerfController owns a governor that takes one sample per second while
 * live and swaps plans when it decides to. SetBench, SetMode, BeginLive, EndLive and Feed
 * coordinate through one lock, and each plan change is applied globally, announced by event and,
 * while live, pushed to the cloud session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DralaNix.Win.Cloud;

namespace DralaNix.Win.Perf;

/// <summary>进程+系统 CPU 采样。Windows 用 GetSystemTimes（无 PDH/WMI 依赖）；
/// Linux 读 /proc/stat；macOS 只给进程占比。</summary>
public sealed class CpuMeter : ICpuMeter
{
    /// <summary>
    /// Clamped to at least 1 so the per-core division in Sample never divides by zero.
    /// </summary>
    private readonly int _cores = Math.Max(1, Environment.ProcessorCount);
    /// <summary>
    /// These hold the previous sample: system idle and total ticks, process CPU time and wall
    /// timestamp. _has marks that a baseline exists, since every percentage is a difference between
    /// two calls.
    /// </summary>
    private long _i0, _t0;
    private TimeSpan _p0;
    private long _w0;
    private bool _has;

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    private static bool Read(out long idle, out long total)
    {
        // The out values are zeroed first so failing paths still assign them, and any exception,
        // such as a short or unreadable file, also ends in false.
        idle = total = 0;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (!GetSystemTimes(out idle, out var k, out var u)) return false;
                // Kernel time from GetSystemTimes already includes idle time, so kernel plus user
                // is the total and idle is a share of it.
                total = k + u;
                return true;
            }
            if (OperatingSystem.IsLinux())
            {
                // /proc/stat 的 cpu 行：user nice system idle iowait irq softirq ...
                var f = System.IO.File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                // Idle counts idle plus iowait when present, and total sums at most the first
                // eight counters, from user through steal.
                idle = f[3] + (f.Length > 4 ? f[4] : 0);
                total = f.Take(8).Sum();
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns system and process CPU percent since the previous call, and the first call only
    /// stores a baseline and returns (0, 0). Example: 1 s of wall time, 0.5 s of process CPU and 4
    /// cores give 0.5 / 1 / 4 * 100 = 12.5%.
    /// </summary>
    public (double System, double Process) Sample()
    {
        bool ok = Read(out var i1, out var t1);
        var pt = Process.GetCurrentProcess().TotalProcessorTime;
        var now = Stopwatch.GetTimestamp();
        double sys = -1, proc = 0;
        if (_has)
        {
            double dt = (double)(now - _w0) / Stopwatch.Frequency;
            // Gaps of 0.05 s or less leave process load at 0 rather than dividing by a tiny
            // interval.
            if (dt > 0.05)
                proc = Math.Clamp((pt - _p0).TotalSeconds / dt / _cores * 100, 0, 100);
            // Example: idle grew by 300 and total by 400, so system load is (1 - 0.75) * 100 =
            // 25%. If the counters could not be read or did not advance, sys stays -1.
            if (ok && t1 > _t0)
                sys = Math.Clamp((1 - (double)(i1 - _i0) / (t1 - _t0)) * 100, 0, 100);
        }
        // The baseline is updated even when reading failed, so the next call measures from this
        // moment.
        _i0 = i1; _t0 = t1; _p0 = pt; _w0 = now; _has = true;
        // When there is no system reading, the process load stands in for the system value.
        return (sys >= 0 ? sys : proc, proc);
    }
}

/// <summary>一次性 CPU 基准与选档。</summary>
public static class PerfBench
{
    /// <summary>选档：按核数与等价帧耗时两个维度。</summary>
    public static PerfTier Pick(int cores, double frameMs)
    {
        // Example: 8 cores at 18 ms miss the first two rules but match the 8-core rule and get
        // Mid, while fewer than 4 cores always end at Low.
        if (cores >= 6 && frameMs <= 7) return PerfTier.High;
        if (cores >= 4 && frameMs <= 14) return PerfTier.Mid;
        if (cores >= 8 && frameMs <= 20) return PerfTier.Mid; // 8 核以上帧耗时稍慢也不压到 Low
        return PerfTier.Low;
    }
    /// <summary>测速结果：核数、等价帧耗时（ms）与所选档。</summary>
    public sealed record Result(int Cores, double FrameMs, PerfTier Tier);

    /// <summary>测速：n 次把一帧 1080p NV12 摄像头画面转成 720p BGRA（高档的本机预览路径），
    /// 每帧平均耗时即等价帧耗时。第 0 次只作预热、不计时。</summary>
    public static unsafe Result Run(int n)
    {
        const int w = 1920, h = 1080, dw = 1280, dh = 720;
        // Buffers hold a full-size Y plane, a half-size interleaved chroma plane and 4 bytes per
        // destination pixel.
        var y = new byte[w * h]; var uv = new byte[w * h / 2]; var dst = new byte[dw * dh * 4];
        // The fixed seed keeps the input identical across runs.
        var rnd = new Random(1); rnd.NextBytes(y); rnd.NextBytes(uv);
        var sw = new Stopwatch();
        fixed (byte* py = y, puv = uv, pd = dst)
            for (int i = 0; i <= n; i++)
            {
                // The stopwatch starts on the second pass, so n of the n + 1 passes are timed.
                // With n = 0 nothing is timed and FrameMs is 0.
                if (i == 1) sw.Start();
                Pixels.YuvToBgraScaled(true, py, w, puv, w, null, 0, w, h, pd, dw * 4, dw, dh);
            }
        double frameMs = sw.Elapsed.TotalMilliseconds / Math.Max(1, n);
        int cores = Environment.ProcessorCount;
        return new Result(cores, frameMs, Pick(cores, frameMs));
    }
}

public sealed class PerfController : IDisposable
{
    private readonly ICpuMeter _cpu;
    private PerfGovernor _gov;                // 档初始值=基准，下面 SetBench 里再对齐
    private ICloudSession? _cloud;
    private Timer? _timer;
    public event Action<TierPlan, string>? PlanChanged;
    public PerfMode Mode { get; private set; }
    public TierPlan Plan { get; private set; }
    public PerfBench.Result? Bench { get; private set; }
    private PerfTier _bench = PerfTier.Mid;  // 启动测速结果；预览期的档起点
    private CloudStats? _stats;
    /// <summary>
    /// It is set from the cloud event handler and read in Tick, and volatile lets the timer thread
    /// see updates.
    /// </summary>
    private volatile bool _limited;
    /// <summary>
    /// Guards _gov and _live and serialises plan changes coming from Feed, Rebuild and BeginLive.
    /// </summary>
    private readonly object _gate = new();
    private bool _live;            // 连接期才喂治理
    private bool _preview;         // 预览时也采样并落日志
    /// <summary>
    /// _tickNo counts every timer tick and drives the preview log cadence, while _t counts seconds
    /// since BeginLive and becomes the governor's sample time.
    /// </summary>
    private int _tickNo;
    private double _t;

    public PerfController(PerfMode mode, ICpuMeter? cpu = null)
    {
        _cpu = cpu ?? new CpuMeter();
        Mode = mode;
        // Field initializers have already run, so the governor starts from Mid until SetBench
        // supplies a measured tier.
        _gov = new(mode, _bench);
        Plan = TierPlans.For(_gov.Tier, mode);
        PerfState.Apply(Plan);
    }

    public string Text => Mode == PerfMode.Quality
        ? "画质优先 · 原画质、30 帧（不自动降档）"
        : $"{TierPlans.ModeName(Mode)} · 当前{Plan.Name}档（{Plan.Summary}）";

    /// <summary>启动测速结果：非连接期即刻按其重建方案。</summary>
    public void SetBench(PerfBench.Result r)
    {
        Bench = r; _bench = r.Tier;
        PerfLog.Write("bench", $"cores={r.Cores} frame_ms={r.FrameMs:0.0} start_tier={r.Tier}");
        if (!_live) Rebuild("启动测速");
    }

    public void SetMode(PerfMode m)
    {
        if (m == Mode) return;
        Mode = m;
        PerfLog.Write("mode", "mode=" + TierPlans.ModeKey(m));
        Rebuild("手动切换模式");
    }

    /// <summary>按当前档重建方案；非连接期档起点=测速档，连接期=当前档。</summary>
    private void Rebuild(string reason)
    {
        lock (_gate)
        {
            // While live, the running tier is kept, so a mode change does not jump back to the
            // benchmark tier.
            var from = _live ? Plan.Tier : _bench;
            _gov = new PerfGovernor(Mode, from);
            SetPlan(TierPlans.For(_gov.Tier, Mode), reason);
        }
    }

    private void SetPlan(TierPlan p, string reason)
    {
        // PerfState is applied even when the plan is equal, but logging, the event and the cloud
        // push happen only on an actual change.
        bool changed = p != Plan;
        Plan = p;
        PerfState.Apply(p);
        if (!changed) return;
        PerfLog.Write("plan", $"mode={TierPlans.ModeKey(Mode)} tier={p.Tier} name={p.Name} fps={p.CaptureFps} up=L{p.UplinkLevel} down=L{p.DownlinkLevel} maxKbps={p.MaxKbps?.ToString() ?? "-"} thumb={p.ShowThumb} reason={reason}");
        PlanChanged?.Invoke(p, reason);
        // This is fire-and-forget, so the caller holding the lock does not wait, and ApplyAsync
        // logs any failure instead of throwing.
        if (_live && _cloud != null) _ = ApplyAsync(_cloud, p);   // 连接期即时下发
    }

    private static async System.Threading.Tasks.Task ApplyAsync(ICloudSession c, TierPlan p)
    {
        try { await c.ApplyPlanAsync(p); } catch (Exception e) { PerfLog.Write("apply-fail", e.GetType().Name + " " + e.Message); }
    }

    /// <summary>挂接云会话：订阅统计与设备受限事件，并启动 1Hz 采样（只启动一次）。</summary>
    public void Attach(ICloudSession cloud)
    {
        _cloud = cloud;
        cloud.StatsChanged += s => _stats = s;
        cloud.DeviceLimitedChanged += l => { _limited = l; PerfLog.Write("device", l ? "limited" : "recovered"); };
        // ??= creates the 1 s timer only on the first Attach, and exceptions inside Tick are
        // swallowed so a failing tick cannot escape the timer thread.
        _timer ??= new Timer(_ => { try { Tick(); } catch { } }, null, 1000, 1000);
    }

    /// <summary>开始连接：以当前档为起点重建治理，开始喂样本。</summary>
    public void BeginLive()
    {
        lock (_gate) { _live = true; _limited = false; _stats = null;
                       // Stats and the limited flag left from an earlier session are cleared, and
                       // the governor restarts from the current tier with time reset to 0.
                       _gov = new PerfGovernor(Mode, Plan.Tier); _t = 0; }
        PerfLog.Write("live-start", $"mode={TierPlans.ModeKey(Mode)} tier={Plan.Tier} cores={Environment.ProcessorCount}");
    }
    public void EndLive() { lock (_gate) _live = false; PerfLog.Write("live-end", ""); }
    public void SetPreview(bool on) => _preview = on;

    /// <summary>每秒采样；预览态每 5 秒落一行日志，LIVE 态每秒落日志并喂给治理。</summary>
    private void Tick()
    {
        // CPU is sampled on every tick, even when idle, so each delta covers about one second.
        var (sys, proc) = _cpu.Sample();
        var snap = PerfStats.Take();
        _t++; _tickNo++;
        var st = _stats;
        var plan = Plan;
        // Outside live and preview, nothing is fed or logged.
        if (!_live && !_preview) return;
        int inFps = PerfState.EffectiveFps(plan);
        // Missing stats become a render fps of 0 and a latency of -1.
        if (_live) Feed(new PerfSample(_t, sys, inFps, st?.Fps ?? 0, st?.LatencyMs ?? -1, _limited));
        if (!_live && _tickNo % 5 != 0) return;   // 预览 5s/行，不刷屏
        var avg = snap.AvgMs; var counts = snap.Counts; var calls = snap.Calls;
        PerfLog.Write(_live ? "tick" : "preview",
            $"tier={plan.Tier} cpu={sys:0} proc={proc:0} fps(render={st?.Fps ?? 0} target={inFps}) e2e={st?.LatencyMs ?? -1}ms down={st?.Width ?? 0}x{st?.Height ?? 0}/{st?.BitrateKbps ?? 0}k up={st?.UpWidth ?? 0}x{st?.UpHeight ?? 0}@{st?.UpFps ?? 0}/{st?.UpKbps ?? 0}k " +
            $"remote_cb={avg[0]:0.0}ms*{calls[0]} local_cb={avg[1]:0.0}ms*{calls[1]} ui_remote={avg[2]:0.0}ms ui_local={avg[3]:0.0}ms vcam={avg[4]:0.0}ms*{calls[4]} drops={counts[4]} limited={_limited}");
    }

    /// <summary>
    /// The governor returns a change with a target tier and a reason, or null to keep the current
    /// plan.
    /// </summary>
    public void Feed(PerfSample s)
    {
        lock (_gate)
        {
            var change = _gov.Feed(s);
            if (change != null) SetPlan(TierPlans.For(change.Value.To, Mode), change.Value.Reason);
        }
    }

    public void Dispose() { _timer?.Dispose(); _timer = null; }
}
