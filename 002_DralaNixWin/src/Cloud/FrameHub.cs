/*
 * Hands the newest BGRA frame from producers to readers through four rotating slots, with one lock
 * guarding only the slot bookkeeping. Each Publish variant claims a slot with Acquire, fills it
 * outside the lock, and then calls Commit, which makes that slot the latest and bumps the version.
 * TryRead pins the latest slot with a reader count, passes the buffer to a callback and then
 * releases it. Pixel copying and reading therefore never block each other, and a writer that finds
 * no free slot drops its frame.
 */
using DralaNix.Win.Perf;

namespace DralaNix.Win.Cloud;

/// <summary>
/// 视频帧的中转站：生产者发布最新一帧，本机想看画面的消费者零拷贝读取。
///
/// 四块缓冲轮换：最新一帧、正在被读的、正在写的互不干扰。写入方从不等读者，
/// 没有空闲块时直接丢弃这一帧。
/// </summary>
public sealed class FrameHub
{
    const int N = 4;

    readonly object _lock = new();
    readonly byte[][] _bufs = new byte[N][];   // 按需分配，永不收缩
    /// <summary>
    /// Acquire only claims slots at 0, and TryRead only counts up on _latest, so no slot is written
    /// and read at the same time.
    /// </summary>
    readonly int[] _refs = new int[N];         // -1=被写  0=空闲  >0=读者数
    readonly int[] _w = new int[N], _h = new int[N], _stride = new int[N];
    int _latest = -1;
    long _version;
    readonly Pixels.Resampler _resampler = new();     // 拉伸专用；虚拟摄像头自己的快路径用另一个

    public string Name { get; init; } = "";
    public long Version { get { lock (_lock) return _version; } }
    public int Width { get { lock (_lock) return _latest < 0 ? 0 : _w[_latest]; } }
    public int Height { get { lock (_lock) return _latest < 0 ? 0 : _h[_latest]; } }
    public bool HasFrame { get { lock (_lock) return _latest >= 0; } }

    /// <summary>找一块没人读、也不是最新的。池空时丢帧。</summary>
    int Acquire(int need)
    {
        lock (_lock)
        {
            // The latest slot is skipped even when nobody reads it, so a reader that arrives
            // mid-write still gets a complete frame. With four slots, a frame is dropped only when
            // the other three are all being written or read.
            for (int pass = 0; pass < N; pass++)
                if (pass != _latest && _refs[pass] == 0)
                {
                    _refs[pass] = -1;
                    return pass;
                }
        }
        PerfStats.Count(Counter.HubDrops);
        return -1;
    }

    void Commit(int i, int w, int h, int stride)
    {
        lock (_lock)
        {
            // The previous latest slot isn't touched here; it can be claimed again as soon as its
            // reader count is zero.
            _refs[i] = 0;
            _w[i] = w; _h[i] = h; _stride[i] = stride;
            _latest = i;
            _version++;
        }
    }

    byte[] Buf(int i, int need)
    {
        var b = _bufs[i];
        // This runs outside the lock. That works because the slot is marked -1 and isn't _latest,
        // so no reader can reach the array being replaced.
        if (b == null || b.Length < need) _bufs[i] = b = new byte[need];
        return b;
    }

    /// <summary>
    /// 从本地内存发布一帧 BGRA：拷进空闲缓冲后成为最新一帧。
    /// </summary>
    public unsafe void Publish(nint pixels, int stride, int width, int height)
    {
        if (pixels == nint.Zero || width <= 0 || height <= 0 || stride < width * 4) return;
        // checked makes an overflowing size throw instead of wrapping; for example, 1920×1080 with
        // stride 7680 needs 8,294,400 bytes.
        int need = checked(stride * height);
        int i = Acquire(need);
        if (i < 0) return;
        var dst = Buf(i, need);
        fixed (byte* d = dst) System.Buffer.MemoryCopy((void*)pixels, d, dst.Length, need);
        Commit(i, width, height, stride);
    }

    /// <summary>从托管内存发布一帧 BGRA。</summary>
    public void Publish(System.ReadOnlySpan<byte> bgra, int stride, int width, int height)
    {
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * height) return;
        int need = stride * height;
        int i = Acquire(need);
        if (i < 0) return;
        bgra.Slice(0, need).CopyTo(Buf(i, need));
        Commit(i, width, height, stride);
    }

    /// <summary>
    /// 先缩到 <paramref name="maxW"/>×<paramref name="maxH"/> 以内再发布；本来就放得下时原样发布。
    /// <paramref name="smooth"/> 交给拉伸器决定是否平滑。
    /// </summary>
    public unsafe void PublishScaled(nint pixels, int stride, int width, int height, int maxW, int maxH, bool smooth)
    {
        if (pixels == nint.Zero || width <= 0 || height <= 0 || stride < width * 4) return;
        var (dw, dh) = Pixels.FitWithin(width, height, maxW, maxH);
        if (dw == width && dh == height) { Publish(pixels, stride, width, height); return; }
        int stW4 = dw * 4;
        int i = Acquire(stW4 * dh);
        if (i < 0) return;
        byte[] dst = Buf(i, stW4 * dh);
        fixed (byte* d = dst) _resampler.Stretch((byte*)pixels, stride, width, height, d, stW4, dw, dh, smooth);
        // The scaled copy is tightly packed, so its stride is dw*4 whatever the source stride was.
        Commit(i, dw, dh, stW4);
    }

    /// <summary>由调用方直接往空闲缓冲里画一帧 <paramref name="w"/>×<paramref name="h"/> 的 BGRA。</summary>
    public unsafe void PublishFill(int w, int h, FillFrame fill)
    {
        if (w <= 0 || h <= 0) return;
        int stride = w * 4;
        int i = Acquire(stride * h);
        if (i < 0) return;
        fixed (byte* p = Buf(i, stride * h)) fill(p, stride);
        Commit(i, w, h, stride);
    }

    /// <summary>
    /// 拿最新一帧给调用方直接读——零拷贝，读完就松手。读的时候帧不会被改写。
    /// <paramref name="reader"/> 里不要做 UI 操作。
    /// </summary>
    /// <param name="lastVersion">这一路消费者上次读到的版本号；相同就跳过</param>
    public bool TryRead(ref long lastVersion, FrameReader reader)
    {
        byte[] buf;
        int stride, w, h, i;
        long v;
        lock (_lock)
        {
            if (_latest < 0 || _version == lastVersion) return false;
            i = _latest;
            // Raising the count under the lock keeps Acquire from claiming this slot until the
            // finally below lowers it.
            _refs[i]++;
            w = _w[i]; h = _h[i]; stride = _stride[i]; v = _version;
            buf = _bufs[i];
        }
        try
        {
            // The callback runs outside the lock and gets the whole slot array, which can be
            // longer than stride*height because buffers only grow.
            reader(buf, stride, w, h);
        }
        finally
        {
            lock (_lock) _refs[i]--;
        }
        // This is reached only when the callback returns normally, so a reader that throws sees
        // the same version again next time.
        lastVersion = v;
        return true;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _latest = -1;
            _version++;
        }
    }

    public delegate void FrameReader(System.ReadOnlySpan<byte> bgra, int stride, int width, int height);

    public unsafe delegate void FillFrame(byte* dst, int stride);
}
