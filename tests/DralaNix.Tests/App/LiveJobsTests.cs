using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DralaNix.Server;
using DralaNix.Win;
using DralaNix.Win.Cloud;
using DralaNix.Win.Controls;
using DralaNix.Win.Core;
using DralaNix.Win.Perf;
using DralaNix.Win.ViewModels;
using Microsoft.AspNetCore.Builder;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace DralaNix.Tests;

/// <summary>
/// The live session jobs as App joins them on Windows: MainViewModel with AlnoviaCloudSession and
/// VirtualCamera attached, over the engine stand-in and the server stand-in.
/// </summary>
public class LiveJobsTests
{
    internal static async Task<bool> Until(Func<bool> done, int ms = 5000)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; await Task.Delay(20))
            if (done()) return true;
        return done();
    }

    sealed class Rig : IAsyncDisposable
    {
        public DateTime Now = DateTime.UtcNow;
        public readonly AlnoviaCloudSession Cloud = new();
        public MainViewModel Vm = null!;
        public Store Store = null!;
        public WebApplication App = null!;
        public Account Account => Store.Accounts.First(a => a.Username == "zhang_wei");
        public int Seeded;
        /// <summary>Sessions the server recorded as ended since the rig started.</summary>
        public int Ended => Account.Usage.Count - Seeded;
        public PersonaEntry Persona(int i) => Vm.Library.Items[i];

        public async Task GoLiveAsync()
        {
            Vm.Execute("cmd:connect");
            Assert.True(await Until(() => Vm.IsLive && Cloud.Remote.HasFrame, 8000), Vm.StatusText);
        }

        public async ValueTask DisposeAsync()
        {
            if (Vm.IsLive) await Vm.EndLiveAsync();
            Vm.Perf.Dispose();
            await Cloud.DisposeAsync();
            await App.DisposeAsync();
            // The app never stops its 1.5-s virtual-camera poll (it lives as long as the process);
            // stopped here, and what was posted run, so nothing reaches the dispatcher between tests.
            ((IDisposable?)typeof(MainViewModel).GetField("_vcamTimer", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(Vm))?.Dispose();
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Server stand-in with points given, the view model signed in, the cloud attached.</summary>
    static async Task<Rig> StartAsync(double points = 600)
    {
        var r = new Rig();
        string url;
        (r.App, r.Store, url) = await TestEnv.StartServerAsync();
        r.Store.GivePoints("zhang_wei", points);
        r.Seeded = r.Account.Usage.Count;
        r.Vm = new MainViewModel(new AppSettings { ConsentChecked = true },
            new PersonaLibrary(Directory.CreateTempSubdirectory().FullName, DemoData.Seed()), () => r.Now, new AuthClient(url));
        r.Vm.AttachCloud(r.Cloud, new VirtualCamera());
        r.Vm.LoginUser = "zhang_wei";
        r.Vm.LoginPassword = "customer-pass";
        await r.Vm.LoginAsync();
        Assert.True(r.Vm.LoggedIn);
        return r;
    }

    /// <summary>The window's drawn pixel (B, G, R) at 60% across and halfway down a control; in a
    /// 16:9 camera picture shown uniform-to-fill that point lies in the fifth colour bar.</summary>
    static (byte B, byte G, byte R) Sample(Window w, Visual v)
    {
        var p = v.TranslatePoint(new Point(v.Bounds.Width * 0.6, v.Bounds.Height / 2), w)!.Value;
        using var frame = w.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        int at = (int)p.Y * fb.RowBytes + (int)p.X * 4;
        return (Marshal.ReadByte(fb.Address, at), Marshal.ReadByte(fb.Address, at + 1), Marshal.ReadByte(fb.Address, at + 2));
    }

    /// <summary>perf.log under the app folder's logs/, from a character offset on.</summary>
    static string Log(int from = 0)
    {
        PerfLog.Flush();
        var path = Path.Combine(AppSettings.DefaultDir, "logs", "perf.log");
        return File.Exists(path) ? File.ReadAllText(path)[from..] : "";
    }

    [AvaloniaFact]
    public async Task A5_camera_preview_shows_engine_frames_in_the_studio_canvas_and_closes()
    {
        int from = Log().Length;
        await using var r = await StartAsync();
        var w = new MainWindow { DataContext = r.Vm };
        w.Show();
        var canvas = w.GetVisualDescendants().OfType<FrameView>().First();

        r.Vm.Execute("cmd:camera");
        Assert.True(await Until(() => r.Cloud.Local.HasFrame));
        Assert.Same(r.Cloud.Local, canvas.Hub);
        Assert.False(r.Vm.ShowPlaceholder);
        // The preview plan fits the 1920×1080 camera into its preview size.
        Assert.Equal(Pixels.FitWithin(1920, 1080, PerfState.Plan.PreviewMaxW, PerfState.Plan.PreviewMaxH),
            (r.Cloud.Local.Width, r.Cloud.Local.Height));
        // The default stand-in camera shows colour bars; the fifth is magenta.
        Assert.True(await Until(() => Sample(w, canvas) is ( > 200, < 40, > 200)));
        long frames = r.Cloud.Local.Version;
        Assert.True(await Until(() => r.Cloud.Local.Version > frames + 5));
        // The perf controller samples the preview too: a perf.log line every fifth second.
        Assert.True(await Until(() => Log(from).Contains("preview tier="), 6000));

        r.Vm.Execute("cmd:camera");
        Assert.True(await Until(() => !r.Vm.CameraOn));
        Assert.False(r.Cloud.Local.HasFrame);
        Assert.Null(canvas.Hub);
        Assert.True(r.Vm.ShowPlaceholder);
        w.Close();
    }

    [AvaloniaFact]
    public async Task A6_connect_uploads_the_persona_once_goes_live_and_shows_remote_and_thumbnail()
    {
        await using var r = await StartAsync();
        r.Vm.Execute("cmd:perf-quality");     // the quality plan shows the local thumbnail while live
        await r.GoLiveAsync();

        Assert.StartsWith("https://storage.stand-in.invalid/images/", r.Persona(0).RemoteUrl);
        Assert.Equal(600, r.Vm.Balance);
        Assert.Same(r.Cloud.Remote, r.Vm.MainHub);
        Assert.Same(r.Cloud.Local, r.Vm.ThumbHub);
        // The thumbnail pump publishes the local camera at the plan's thumbnail width.
        Assert.True(await Until(() => r.Cloud.Local.Width == r.Vm.Perf.Plan.ThumbMaxW));
        // Downlink statistics replace the nominal size and rate.
        Assert.True(await Until(() => r.Vm.ResolutionText == $"{r.Cloud.Remote.Width}×{r.Cloud.Remote.Height}"));
        Assert.Matches(@"^[1-9]\d* 帧/秒$", r.Vm.FpsText);

        r.Vm.Execute("cmd:camera");
        Assert.Equal("连线中不能关闭摄像头，请先断开。", r.Vm.DialogMessage);
        Assert.True(r.Vm.CameraOn);

        r.Vm.Execute("cmd:connect");
        Assert.True(await Until(() => r.Vm.Phase == Phase.Preview));
        // The second connect needs no upload: the remembered URL serves without the image file.
        File.Delete(r.Vm.Library.PathOf(r.Persona(0)));
        await r.GoLiveAsync();
        r.Vm.Execute("cmd:perf-auto");
    }

    [AvaloniaFact]
    public async Task A6_live_clock_cost_and_balance_drain_and_the_heartbeat_resyncs()
    {
        await using var r = await StartAsync();
        await r.GoLiveAsync();

        r.Now += TimeSpan.FromMinutes(1);
        r.Vm.TickOnce();
        Assert.Equal(("01:00", "30.0", "570"), (r.Vm.ClockText, r.Vm.CostText, r.Vm.BalanceText));

        // Ten one-second ticks send one heartbeat; the server charged its own two minutes meanwhile.
        r.Store.Advance(TimeSpan.FromMinutes(2));
        for (int i = 0; i < 10; i++) r.Vm.TickOnce();
        Assert.True(await Until(() => r.Account.Points < 541 && r.Vm.Balance == r.Account.Points));
        r.Vm.TickOnce();
        Assert.Equal(r.Account.Points, r.Vm.Balance, 6);

        // Under two minutes left: the notice shows once per session.
        r.Now += TimeSpan.FromMinutes(17);
        r.Vm.TickOnce();
        Assert.Equal("积分快用完了 · 不足 2 分钟", r.Vm.StatusText);
        r.Vm.OnCloudState("generating");
        r.Vm.TickOnce();
        Assert.Equal("", r.Vm.StatusText);
        Assert.True(r.Vm.IsLive);
    }

    [AvaloniaTheory]
    [InlineData("disconnect", "")]
    [InlineData("exhausted", "积分已用完，已自动断开。请充值后再连接。")]
    [InlineData("server-stop", "积分已用完，已自动断开。请充值后再连接。")]
    [InlineData("heartbeats", "已连续 30 秒无法联系灵镜服务器，已自动断开。")]
    [InlineData("cloud-idle", "云端连接断开了，已自动结束并停止计费。可以再点一次「连接」。")]
    public async Task A6_each_end_stops_the_cloud_and_the_server_session_and_shows_the_figures(string how, string notice)
    {
        await using var r = await StartAsync();
        await r.GoLiveAsync();
        r.Now += TimeSpan.FromSeconds(30);

        switch (how)
        {
            case "disconnect": r.Vm.Execute("cmd:connect"); break;
            case "exhausted": r.Now += TimeSpan.FromMinutes(20); r.Vm.TickOnce(); break;
            case "server-stop": r.Store.Advance(TimeSpan.FromMinutes(30)); await r.Vm.HeartbeatNowAsync(); break;
            case "heartbeats":
                await r.App.StopAsync();
                for (int i = 0; i < 3; i++) await r.Vm.HeartbeatNowAsync();
                break;
            case "cloud-idle": await r.Cloud.DisconnectAsync(); break;
        }

        Assert.True(await Until(() => r.Vm.Phase == Phase.Preview && r.Vm.StatusText.StartsWith("已断开")));
        Assert.Equal(notice, r.Vm.DialogMessage);
        Assert.Matches(how == "exhausted" ? "^已断开 · 本次 20:30，用了 615.0 积分$" : "^已断开 · 本次 00:30，用了 15.0 积分$", r.Vm.StatusText);
        Assert.False(r.Cloud.Remote.HasFrame || r.Cloud.Local.HasFrame || r.Vm.CameraOn);
        Assert.Null(r.Vm.MainHub);
        // The server recorded the session's end, unless it could not be reached.
        Assert.Equal(how == "heartbeats" ? 0 : 1, r.Ended);
        Assert.Equal(how switch { "heartbeats" => 585, "server-stop" => 0, _ => r.Account.Points }, r.Vm.Balance);
    }

    [AvaloniaFact]
    public async Task A_session_lost_while_live_logs_out_stops_the_cloud_and_the_next_login_connects_again()
    {
        await using var r = await StartAsync();
        await r.GoLiveAsync();
        r.Store.Logout(r.Vm.Auth.Token!);
        await r.Vm.HeartbeatNowAsync();

        Assert.Equal(("请先登录。", Phase.Preview), (r.Vm.LoginError, r.Vm.Phase));
        Assert.True(await Until(() => !r.Cloud.Remote.HasFrame && !r.Vm.CameraOn));
        r.Vm.LoginPassword = "customer-pass";
        await r.Vm.LoginAsync();
        await r.GoLiveAsync();
    }

    [AvaloniaFact]
    public async Task A7_selecting_another_persona_while_live_switches_it_on_the_running_call()
    {
        await using var r = await StartAsync();
        await r.GoLiveAsync();
        string first = r.Persona(0).RemoteUrl;

        r.Vm.Execute("persona:" + r.Persona(1).Id);
        Assert.True(await Until(() => r.Persona(1).RemoteUrl.Length > 0));
        Assert.NotEqual(first, r.Persona(1).RemoteUrl);

        // Back to the first persona: its remembered URL serves without the image file.
        File.Delete(r.Vm.Library.PathOf(r.Persona(0)));
        r.Vm.Execute("persona:" + r.Persona(0).Id);
        Assert.True(await Until(() => r.Vm.StatusText == ""));
        Assert.Equal("", r.Vm.DialogMessage);
        Assert.True(r.Vm.IsLive);
        Assert.Equal(0, r.Ended);       // still the same server session
    }

    [AvaloniaFact]
    public async Task A8_start_up_benchmark_sets_the_tier_and_modes_rebuild_the_plan()
    {
        int from = Log().Length;
        await using var r = await StartAsync();
        Assert.True(await Until(() => r.Vm.Perf.Bench != null));
        var tier = r.Vm.Perf.Bench!.Tier;
        Assert.Equal(tier, r.Vm.Perf.Plan.Tier);
        Assert.Equal($"自动 · 当前{r.Vm.Perf.Plan.Name}档（{r.Vm.Perf.Plan.Summary}）", r.Vm.PerfText);

        r.Vm.Execute("cmd:perf-smooth");
        Assert.True(r.Vm.IsPerfSmooth && r.Vm.Perf.Plan.Tier <= PerfTier.Mid);
        r.Vm.Execute("cmd:perf-quality");
        Assert.Equal(("quality", "画质优先 · 原画质、30 帧（不自动降档）"), (r.Vm.Settings.PerfMode, r.Vm.PerfText));
        Assert.Equal("1920×1080", r.Vm.ResolutionText);
        r.Vm.Execute("cmd:perf-auto");
        Assert.Equal(tier, r.Vm.Perf.Plan.Tier);

        var log = Log(from);
        Assert.Contains("bench cores=", log);
        Assert.Contains("reason=手动切换模式", log);
    }

    [AvaloniaFact]
    public async Task A8_live_plan_reaches_the_engine_and_overload_steps_the_tier_down()
    {
        await using var r = await StartAsync();
        Assert.True(await Until(() => r.Vm.Perf.Bench != null));
        r.Vm.Perf.SetBench(new PerfBench.Result(8, 5, PerfTier.High));
        var changes = new System.Collections.Concurrent.ConcurrentQueue<(TierPlan Plan, string Reason)>();
        r.Vm.Perf.PlanChanged += (p, why) => changes.Enqueue((p, why));
        int from = Log().Length;
        await r.GoLiveAsync();

        // Load every core until the governor steps down (engine alarm, CPU or dropped frames).
        var stop = false;
        var burn = Enumerable.Range(0, 2 * Environment.ProcessorCount)
            .Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true }).ToList();
        burn.ForEach(t => t.Start());
        try { Assert.True(await Until(() => !changes.IsEmpty, 15000)); }
        finally { Volatile.Write(ref stop, true); }

        var (plan, reason) = changes.First();
        Assert.Equal(PerfTier.Mid, plan.Tier);
        Assert.Matches("^(设备性能受限|CPU 占用高|掉帧)", reason);
        Assert.Null(r.Vm.ThumbHub);
        // Each plan's quality levels reached the engine: High's at connect, then Mid's.
        Assert.True(await Until(() => Log(from).Contains("levels up=L5 down=L4")));
        Assert.Contains("levels up=L4 down=L3", Log(from));
        Assert.DoesNotContain("level-fail", Log(from));
        // Each second's sample carries the downlink and uplink statistics.
        Assert.True(await Until(() => System.Text.RegularExpressions.Regex.IsMatch(Log(from),
            @"tick tier=\w+ cpu=\d+ .* down=[1-9]\d*x\d+/\d+k up=1920x1080@[1-9]\d*/\d+k")));
    }

    [AvaloniaFact]
    public async Task Engine_error_reaches_the_status_line_and_the_server_session_is_released()
    {
        await using var r = await StartAsync();
        var junk = Path.Combine(Directory.CreateTempSubdirectory().FullName, "not-an-image.png");
        File.WriteAllBytes(junk, new byte[4096]);
        Assert.True(r.Vm.AddPersonaFromFile(junk));

        r.Vm.Execute("cmd:connect");
        Assert.True(await Until(() => r.Vm.Phase == Phase.Preview && r.Vm.StatusText.Length > 0, 8000));
        Assert.Equal("连接云端失败：这张形象图没通过安全检查，请换一张。", r.Vm.StatusText);
        Assert.True(await Until(() => r.Ended == 1));
        Assert.False(r.Vm.CameraOn);
    }

    [AvaloniaFact]
    public async Task A11_virtual_camera_gives_its_non_windows_texts()
    {
        await using var r = await StartAsync();
        Assert.Equal(("不可用", "这台电脑上不能使用虚拟摄像头。"), (r.Vm.VCamText, r.Vm.VCamHint));
        Assert.False(r.Vm.VCamCanInstall || r.Vm.VCamCanRemove);
        await r.Vm.InstallVCamAsync(true);
        Assert.Equal("虚拟摄像头只能在 Windows 上安装。", r.Vm.DialogMessage);
        Assert.False(r.Vm.VCam!.Start(() => r.Cloud.Local));
        Assert.Equal("缺少 softcam.dll", r.Vm.VCam.LastError);
    }
}
