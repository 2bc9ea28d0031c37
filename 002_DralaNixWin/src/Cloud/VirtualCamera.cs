/*
 * Feeds frames from a FrameHub into a softcam virtual camera, and installs or removes the softcam
 * COM registration. Start creates the native camera and a background thread. On each pass the
 * thread asks the pick callback for a source, converts that source's newest frame to 1280×720
 * BGR24 when the rate limit allows, and sends the current buffer whether or not it changed. When
 * there is no source, a standby color is sent instead. Install and uninstall run an elevated
 * cmd.exe and judge success by rereading the registry.
 */
using System.Runtime.InteropServices;
using DralaNix.Win.Core;
using DralaNix.Win.Perf;
using Microsoft.Win32;

namespace DralaNix.Win.Cloud;

/// <summary>
/// 虚拟摄像头：把灵镜的画面送进 softcam 注册的系统摄像头，会议软件里选它就能看到。
/// 发送线程按固定节拍推帧；有新画面时转换成摄像头尺寸的 BGR24，没有画面时发待机底色。
/// </summary>
public sealed class VirtualCamera : IDisposable
{
    public const string Clsid = "{21E80003-BE2A-4571-93B3-05E8EE0D7FB5}";

    /// <summary>会议软件里摄像头列表显示的名字。</summary>
    public const string DeviceName = "灵镜摄像头";

    /// <summary>送进摄像头的画面尺寸。</summary>
    public const int Width = 1280, Height = 720;
    const float Fps = 30f;

    nint _cam;
    Thread? _thread;
    volatile bool _stop;
    Func<FrameHub?>? _pick;

    [ThreadStatic] static byte[]? _scaleTmp;
    [ThreadStatic] static Pixels.Resampler? _scaleRs;

    /// <summary>随 exe 一起带的 softcam 动态链接库。</summary>
    public static string DllPath => System.IO.Path.Combine(System.AppContext.BaseDirectory, "softcam.dll");

    /// <summary>
    /// This only checks that softcam.dll sits beside the executable; registration is what
    /// IsInstalled checks.
    /// </summary>
    public static bool Bundled => OperatingSystem.IsWindows() && File.Exists(DllPath);

    /// <summary>看注册表里有没有这颗摄像头的 COM 登记。</summary>
    public static bool IsInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The camera counts as installed when its CLSID has an InprocServer32 key under
            // HKEY_CLASSES_ROOT; any registry error is reported as not installed.
            using var k = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid + @"\InprocServer32");
            return k != null;
        }
        catch { return false; }
    }

    /// <summary>全机共享的安装目录，regsvr32 登记的是这里的副本。</summary>
    static string InstalledDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DralaNix", "vcam");

    /// <summary>装：拷到安装目录再 regsvr32；卸：regsvr32 /u。都需要管理员授权。</summary>
    public static async Task<(bool ok, string message)> InstallAsync() => await RunElevatedAsync(register: true);
    public static async Task<(bool ok, string message)> UninstallAsync() => await RunElevatedAsync(register: false);

    private static async Task<(bool ok, string message)> RunElevatedAsync(bool register)
    {
        if (!OperatingSystem.IsWindows())
            return (false, "虚拟摄像头只能在 Windows 上安装。");
        if (!Bundled)
            return (false, "安装包里缺少虚拟摄像头文件（softcam.dll）。请重新解压完整的安装包。");

        try
        {
            var target = System.IO.Path.Combine(InstalledDir, "softcam.dll");
            static string Q(string p) => "\"" + p + "\"";
            // On register, mkdir errors are silenced and & runs copy regardless, but && runs
            // regsvr32 only if the copy succeeded. Unregister targets the installed copy, not the
            // bundled one.
            string args = register
                ? $"/c mkdir {Q(InstalledDir)} 2>nul & copy /y {Q(DllPath)} {Q(target)} >nul && regsvr32 /s {Q(target)}"
                : "/c regsvr32 /s /u " + Q(target);

            // UseShellExecute must be true for the runas verb to bring up the elevation prompt.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return (false, "没能启动安装程序。");
            await p.WaitForExitAsync();

            // Success is decided by rereading the registry after the elevated shell exits, not by
            // its exit code.
            return (register ? IsInstalled() : !IsInstalled()) switch
            {
                true when register => (true, "已安装。现在在会议软件的摄像头列表里选「灵镜摄像头」。"),
                true => (true, "已卸载。"),
                false when register => (false, "没有安装成功（可能点了「否」，或被安全软件拦住）。"),
                _   => (false, "没有卸载成功。"),
            };
        }
        catch (System.ComponentModel.Win32Exception) { return (false, "你取消了系统的授权窗口，没有安装。"); }
        catch (Exception ex) { return (false, "安装失败：" + Brand.Scrub(ex.Message)); }
    }

    public string? LastError { get; private set; }

    public bool Running => _thread != null;
    public bool Connected => _cam != nint.Zero && OperatingSystem.IsWindows() && SafeConnected();

    bool SafeConnected() { try { return Native.scIsConnected(_cam); } catch { return false; } }

    /// <summary>开始推流。<paramref name="pick"/> 每一拍选出当前要送的画面来源。</summary>
    public bool Start(Func<FrameHub?> pick)
    {
        // Calling Start again while running keeps the first pick callback and returns true.
        if (Running) return true;
        if (!Bundled) { LastError = "缺少 softcam.dll"; return false; }
        try
        {
            _cam = Native.scCreateCamera(Width, Height, Fps);
            // A zero handle is reported as the camera being held by another program, and no thread
            // is started.
            if (_cam == nint.Zero) { LastError = "虚拟摄像头已被另一个程序占用。"; return false; }
        }
        catch (Exception ex) { LastError = Brand.Scrub(ex.Message); return false; }

        _pick = pick;
        _stop = false;
        _thread = new Thread(Loop) { IsBackground = true, Name = "vcam-sender", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        return true;
    }

    void Loop()
    {
        // These are allocated once per run. frame is the 1280×720×3 = 2,764,800-byte output that
        // persists between passes, and tmp holds the 3,686,400-byte scaled BGRA.
        var frame = new byte[Width * Height * 3];
        FillStandby(frame);
        var tmp = new byte[Width * Height * 4];
        var rs = new Pixels.Resampler();
        // Versions are kept per hub, so switching sources doesn't reuse another hub's version and
        // skip that hub's first frame.
        var seen = new Dictionary<FrameHub, long>();   // 每个来源上次读到的版本号
        bool standby = false;
        long lastConvert = 0;
        while (!_stop)
        {
            try
            {
                var hub = _pick?.Invoke();
                if (hub != null)
                {
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // 转换不快于当前性能计划给的帧率
                    double minGap = (double)System.Diagnostics.Stopwatch.Frequency / Math.Max(10, PerfState.Plan.VcamFps) * 0.9;
                    // A hub never read before is converted at once. lastConvert is shared across
                    // hubs, so the rate limit applies to the camera as a whole.
                    if (!seen.TryGetValue(hub, out var ver) || now - lastConvert >= minGap)
                    {
                        using (PerfStats.Time(Stage.Vcam))
                        {
                            // When TryRead returns false, frame still holds the previous picture
                            // and is sent again unchanged.
                            if (hub.TryRead(ref ver, (bgra, stride, w, h) => ConvertFrame(bgra, stride, w, h, frame, tmp, rs)))
                            {
                                seen[hub] = ver;
                                lastConvert = now;
                            }
                        }
                    }
                    standby = false;
                }
                else if (!standby)
                {
                    // Standby is filled only on the switch to no source, not on every pass.
                    FillStandby(frame);
                    standby = true;
                }

                Native.scSendFrame(_cam, frame);
                PerfStats.Count(Counter.VcamFrames);
            }
            catch (Exception ex)
            {
                LastError = Brand.Scrub(ex.Message);
                // The pause keeps a persistent native failure from spinning the thread at full
                // speed; the loop keeps going until Stop.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>BGRA → 摄像头尺寸的 BGR24；尺寸不同时先按覆盖方式缩放。</summary>
    static unsafe void ConvertFrame(System.ReadOnlySpan<byte> bgra, int stride, int w, int h, byte[] dst, byte[] tmp, Pixels.Resampler rs)
    {
        if (w <= 0 || h <= 0) return;
        fixed (byte* s = &bgra.GetPinnableReference())
        fixed (byte* o = dst)
        fixed (byte* t = tmp)
        {
            // Input that is exactly 1280×720 goes straight into dst without the intermediate
            // scale.
            if (w == Width && h == Height)
            {
                Pixels.BgraToBgr24(s, stride, o, Width * 3, Width, Height);
                return;
            }
            // The final argument is true only for sources wider than 1920 pixels.
            rs.Cover(s, stride, w, h, t, Width * 4, Width, Height, w > 1920);
            Pixels.BgraToBgr24(t, Width * 4, o, Width * 3, Width, Height);
        }
    }

    public void Stop()
    {
        _stop = true;
        // Join waits at most 1.5 seconds, and the camera handle is deleted afterward either way.
        try { _thread?.Join(1500); } catch { }
        _thread = null;
        if (_cam != nint.Zero)
        {
            try { Native.scDeleteCamera(_cam); } catch { }
            _cam = nint.Zero;
        }
    }

    public void Dispose() => Stop();

    /// <summary>待机底色。</summary>
    public static void FillStandby(byte[] bgr)
    {
        // Each pixel gets the bytes 16, 9, 10 in B, G, R order; the i + 2 bound leaves any
        // trailing partial pixel untouched.
        for (int i = 0; i + 2 < bgr.Length; i += 3) { bgr[i] = 16; bgr[i + 1] = 9; bgr[i + 2] = 10; }
    }

    public static void ScaleCoverToBgr24(System.ReadOnlySpan<byte> src, int stride, int w, int h, byte[] dst) => ScaleCoverToBgr24(src, stride, w, h, dst, Width, Height);

    /// <summary>BGRA → BGR24，按覆盖方式缩放到 <paramref name="dw"/>×<paramref name="dh"/>。</summary>
    public static unsafe void ScaleCoverToBgr24(
        System.ReadOnlySpan<byte> src, int stride, int w, int h, byte[] dst, int dw, int dh)
    {
        if (w <= 0 || h <= 0) return;
        int need = dw * dh * 4;
        // The scratch buffer and resampler are thread-static, so callers on different threads
        // don't share them; the buffer only grows.
        if (_scaleTmp == null || _scaleTmp.Length < need) _scaleTmp = new byte[need];
        _scaleRs ??= new Pixels.Resampler();
        fixed (byte* p = &src.GetPinnableReference())
        fixed (byte* o = dst)
        fixed (byte* t = _scaleTmp)
        {
            _scaleRs.Cover(p, stride, w, h, t, dw * 4, dw, dh, false);
            Pixels.BgraToBgr24(t, dw * 4, o, dw * 3, dw, dh);
        }
    }

    static class Native
    {
        [DllImport("softcam.dll", CallingConvention = CallingConvention.Cdecl)] public static extern nint scCreateCamera(int width, int height, float framerate);
        [DllImport("softcam.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void scDeleteCamera(nint camera);
        /// <summary>
        /// The whole managed array is passed; the only caller here passes the Width×Height×3 frame
        /// buffer.
        /// </summary>
        [DllImport("softcam.dll", CallingConvention = CallingConvention.Cdecl)] public static extern void scSendFrame(nint camera, byte[] bits);
        [DllImport("softcam.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool scIsConnected(nint camera);
    }
}
