/*
 * Checks the rules under the live session one at a time, with no window or server: the tier
 * governor fed hand-made samples at chosen seconds, the billing meter on a clock the test moves,
 * the frame hub's publish and read handshake, even-size fitting, the capture pump's colour
 * conversion on two named test cameras, and the mapping of cloud errors to customer texts. Each
 * test builds its own objects, so none shares state with another.
 */
using Alnovia.SDK;
using DralaNix.Win.Cloud;
using DralaNix.Win.Core;
using DralaNix.Win.Perf;
using DralaNix.Win.ViewModels;
using Xunit;

namespace DralaNix.Tests;

/// <summary>The rules the live session rests on: tier governor, billing meter, frame hub, pixels.</summary>
public class LiveRulesTests
{
    /// <summary>
    /// A calm sample at second t; the third argument stays 30 and render is compared with it, so
    /// render 15 gives the reason 掉帧（15/30） checked below.
    /// </summary>
    static PerfSample S(double t, double cpu = 20, bool limited = false, double render = 30) => new(t, cpu, 30, render, 40, limited);

    [Fact]
    public void Governor_steps_down_on_an_alarm_at_once_on_drops_after_four_of_six_and_not_below_low()
    {
        var g = new PerfGovernor(PerfMode.Auto, PerfTier.High);
        Assert.Equal((PerfTier.High, PerfTier.Mid, "设备性能受限"), g.Feed(S(10, limited: true)));
        // Dropped frames count after four bad samples of the last six, 8 s after the last change.
        var steps = Enumerable.Range(11, 12).Select(t => (t, c: g.Feed(S(t, render: 15)))).Where(x => x.c != null).ToList();
        var (t, c) = Assert.Single(steps);
        Assert.Equal((18, PerfTier.Low, "掉帧（15/30）"), (t, c!.Value.To, c.Value.Reason));
        // At Low even a limited, 99% CPU sample changes nothing: there is no lower tier.
        Assert.Null(g.Feed(S(30, cpu: 99, limited: true)));

        // Smooth caps a High benchmark at Mid; Quality lifts even a Low benchmark to High and
        // ignores alarms.
        Assert.Equal(PerfTier.Mid, new PerfGovernor(PerfMode.Smooth, PerfTier.High).Tier);
        var quality = new PerfGovernor(PerfMode.Quality, PerfTier.Low);
        Assert.Equal(PerfTier.High, quality.Tier);
        Assert.Null(quality.Feed(S(10, limited: true)));
    }

    [Fact]
    public void Governor_steps_up_after_a_calm_hold_off_and_doubles_it_after_a_quick_fall_back()
    {
        var g = new PerfGovernor(PerfMode.Auto, PerfTier.Mid);
        // A single CPU spike does not step down, but it starts the 60-second calm period counted
        // from second 0.
        Assert.Null(g.Feed(S(0, cpu: 95)));
        // Feeds calm samples one second apart and returns the first second that stepped up; each
        // call also advances the governor, so calls must run in this order.
        int FirstUp(int from) => Enumerable.Range(from, 400).First(t => g.Feed(S(t)) is { } c && c.To > c.From);

        // 25 calm seconds are not enough until 60 s have passed since the last overload.
        Assert.Equal(60, FirstUp(1));
        Assert.Equal(PerfTier.High, g.Tier);
        Assert.NotNull(g.Feed(S(70, limited: true)));
        Assert.Equal(120, g.HoldoffSeconds);
        // The alarm came 10 s after the step up, so the hold-off doubles to 120 and the next step
        // up lands at 70 + 120 = 190.
        Assert.Equal(190, FirstUp(71));
    }

    [Fact]
    public void Meter_drains_resyncs_to_the_server_and_reports_exhaustion_on_every_tick()
    {
        var now = new DateTime(2025, 1, 1);
        var m = new BillingMeter(() => now);
        int exhausted = 0;
        m.BalanceExhausted += () => exhausted++;
        m.Resync(999);                     // not running: ignored
        // 90 points draining 30 per minute, so half a point per second.
        m.Start(90);
        now += TimeSpan.FromMinutes(1);
        Assert.Equal((30.0, 60.0), (m.Used, m.Remaining));

        m.Resync(45);                      // the server's figure now, draining from there
        Assert.Equal(45, m.Remaining);
        now += TimeSpan.FromSeconds(30);
        Assert.Equal(30, m.Remaining);
        Assert.True(m.Tick());

        now += TimeSpan.FromMinutes(2);
        Assert.False(m.Tick());
        Assert.False(m.Tick());
        Assert.Equal(2, exhausted);
        // Used keeps counting clock time at 30 per minute past zero (210 s gives 105), while the
        // remaining figure floors at 0.
        Assert.Equal((105.0, 210.0, 0.0), m.Stop());
        Assert.False(m.Running);
    }

    [Fact]
    public void Hub_hands_each_frame_once_and_drops_a_frame_when_every_block_is_being_read()
    {
        var hub = new FrameHub();
        var px = new byte[8 * 4 * 4];
        hub.Publish(px, 32, 8, 4);
        long seen = 0;
        int reads = 0;
        // Counts 1 only when stride and size match the published 8×4 frame, 100 otherwise, so the
        // total of 1 checks both.
        Assert.True(hub.TryRead(ref seen, (_, stride, w, h) => reads += stride == 32 && (w, h) == (8, 4) ? 1 : 100));
        // seen now holds the version just read, so the same frame is not handed out again.
        Assert.False(hub.TryRead(ref seen, (_, _, _, _) => reads++));
        Assert.Equal(1, reads);

        // Four nested readers hold all four blocks; the writer drops rather than waits.
        long atDrop = 0, afterDrop = -1;
        // Each level publishes and then reads inside the previous reader's callback, so four reads
        // are open at once when the fifth publish runs.
        void Hold(int held)
        {
            if (held == 4) { atDrop = hub.Version; hub.Publish(px, 32, 8, 4); afterDrop = hub.Version; return; }
            hub.Publish(px, 32, 8, 4);
            long v = 0;
            hub.TryRead(ref v, (_, _, _, _) => Hold(held + 1));
        }
        Hold(0);
        Assert.Equal(atDrop, afterDrop);

        unsafe
        {
            // Pinned for the raw-pointer overload; the 8×4 source scaled to fit 4×4 keeps its 2:1
            // aspect as 4×2.
            fixed (byte* p = px) hub.PublishScaled((nint)p, 32, 8, 4, 4, 4, false);
        }
        Assert.Equal((4, 2), (hub.Width, hub.Height));
        hub.Clear();
        Assert.False(hub.HasFrame);
    }

    [Theory]
    [InlineData(1920, 1080, 960, 540, 960, 540)]
    [InlineData(1920, 1080, 640, 640, 640, 360)]
    [InlineData(1000, 10, 100, 100, 100, 2)]      // never under 2×2
    [InlineData(301, 201, 400, 400, 301, 201)]    // fits: unscaled
    public void Fit_within_keeps_the_aspect_in_even_sizes(int w, int h, int maxW, int maxH, int ew, int eh) =>
        Assert.Equal((ew, eh), Pixels.FitWithin(w, h, maxW, maxH));

    /// <summary>The capture pump's NV12 and I420 paths: the stand-in cameras' first colour bar
    /// (yellow, cyan) arrives in the local hub as BGRA.</summary>
    [Theory]
    [InlineData("stand-in-camera-1", 16, 235, 235)]
    [InlineData("stand-in-camera-2", 235, 235, 16)]
    public async Task Capture_pump_converts_nv12_and_i420_cameras(string camera, byte b, byte g, byte r)
    {
        await using var cloud = new AlnoviaCloudSession();
        await cloud.StartPreviewAsync(camera, false, default);
        bool Bar()
        {
            long v = 0;
            var px = Array.Empty<byte>();
            // Samples three bytes at mid height and one sixteenth across, the middle of the first
            // of eight bars, in B, G, R order.
            cloud.Local.TryRead(ref v, (bgra, stride, w, h) => px = bgra.Slice(h / 2 * stride + w / 16 * 4, 3).ToArray());
            // A tolerance of 8 per channel allows for rounding in the YUV to BGRA conversion.
            return px.Length == 3 && Math.Abs(px[0] - b) < 8 && Math.Abs(px[1] - g) < 8 && Math.Abs(px[2] - r) < 8;
        }
        Assert.True(await LiveJobsTests.Until(Bar));
        await cloud.StopPreviewAsync();
        Assert.False(cloud.Local.HasFrame);
    }

    [Fact]
    public void Cloud_errors_read_as_the_customer_texts()
    {
        Assert.Equal("临时凭证无效或已过期，请再点一次连接。",
            MainViewModel.FriendlyCloudError(new AlnoviaException(AlnoviaErrorCode.InvalidApiKey, "key")));
        Assert.StartsWith("缺少运行库", MainViewModel.FriendlyCloudError(new DllNotFoundException("AlnoviaSDK")));
        Assert.Equal("客户端不能使用永久密钥。",
            MainViewModel.FriendlyCloudError(Assert.Throws<InvalidOperationException>(() => AlnoviaCloudSession.CheckKey("uk-1"))));
    }
}
