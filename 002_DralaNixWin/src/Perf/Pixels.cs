#nullable enable

using System.Runtime.Intrinsics;
using ssevec = System.Runtime.Intrinsics.Vector128;

namespace DralaNix.Win.Perf;

public static class Pixels
{
    /// <summary>
    /// Keeps bytes 0-2 of each 4-byte pixel and zeroes the last four output bytes.
    /// </summary>
    private static readonly Vector128<byte> PackMask = ssevec.Create(
        (byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14,
        0x80, 0x80, 0x80, 0x80);

    public static bool SimdPack => ssevec.IsHardwareAccelerated;

    // Four pixels per 16-byte load; the pad bytes are overwritten by the next store.
    public static unsafe void BgraToBgr24Row(byte* s, byte* d, int w)
    {
        var i = 0;
        if (ssevec.IsHardwareAccelerated)
            for (; i + 6 <= w; i += 4) ssevec.Store(ssevec.Shuffle(ssevec.Load(s + i * 4), PackMask), d + i * 3);
        for (; i < w; i++) { d[i * 3] = s[i * 4]; d[i * 3 + 1] = s[i * 4 + 1]; d[i * 3 + 2] = s[i * 4 + 2]; }
    }

    public static unsafe void BgraToBgr24(byte* src, int srcStride, byte* dst, int dstStride, int w, int h)
    {
        for (var y = 0; y < h; y++) BgraToBgr24Row(src + (long)y * srcStride, dst + (long)y * dstStride, w);
    }

    // Scalar reference so the SIMD path is checkable.
    public static unsafe void BgraToBgr24Scalar(byte* src, int srcStride, byte* dst, int dstStride, int w, int h)
    {
        for (var y = 0; y < h; y++)
        {
            var s = src + (long)y * srcStride;
            var d = dst + (long)y * dstStride;
            for (var x = 0; x < w; x++) { d[x * 3] = s[x * 4]; d[x * 3 + 1] = s[x * 4 + 1]; d[x * 3 + 2] = s[x * 4 + 2]; }
        }
    }

    // ---- Scaled YUV -> BGRA: scale during the colour matrix --------

    // BT.601 limited-range 4:2:0 YUV → full-range BGRA straight into the caller's buffer,
    // sampling the nearest source pixel at the centre of each destination pixel, so a picture
    // of another size than dw×dh is scaled here.
    public static unsafe void YuvToBgraScaled(
        bool nv12, byte* y, int yStride, byte* u, int uStride, byte* v, int vStride,
        int w, int h, byte* dst, int dstStride, int dw, int dh)
    {
        if (w <= 0 || h <= 0 || dw <= 0 || dh <= 0) return;
        // Column lookup is computed once per call and shared by every destination row.
        var col = new int[dw];
        // Source column at the centre of each destination pixel, clamped to the last column; w=4,
        // dw=2 gives columns 1 and 3.
        for (var x = 0; x < dw; x++) col[x] = (int)Math.Min(w - 1L, (2L * x + 1) * w / (2L * dw));
        for (var j = 0; j < dh; j++)
        {
            var sy = (int)Math.Min(h - 1L, (2L * j + 1) * h / (2L * dh));
            var yRow = y + (long)sy * yStride;
            // Chroma planes are half height and half width in 4:2:0, so one chroma sample covers a
            // 2×2 luma block.
            var cRow = sy >> 1;
            var o = dst + (long)j * dstStride;
            for (var x = 0; x < dw; x++)
            {
                var sx = col[x];
                var cx = sx >> 1;
                var Y = yRow[sx];
                int u0, v0;
                if (nv12)
                {
                    // NV12 interleaves U and V in one plane, hence two bytes per chroma column and
                    // v unused.
                    var p = u + (long)cRow * uStride + cx * 2;
                    u0 = p[0]; v0 = p[1];
                }
                else
                {
                    u0 = u[(long)cRow * uStride + cx];
                    v0 = v[(long)cRow * vStride + cx];
                }
                // 8.8 fixed-point coefficients with +128 rounding.
                var y1 = 298 * (Y - 16);
                int cb = u0 - 128, cr = v0 - 128;
                var r = (y1 + 409 * cr + 128) >> 8;
                var g = (y1 - 100 * cb - 208 * cr + 128) >> 8;
                var b = (y1 + 516 * cb + 128) >> 8;
                o[0] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                o[1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                o[2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                o[3] = 255;
                o += 4;
            }
        }
    }

    // Scale w×h into the largest even size (at least 2×2) that fits maxW×maxH.
    // A picture that already fits comes back unscaled.
    public static (int W, int H) FitWithin(int w, int h, int maxW, int maxH)
    {
        if (w <= 0 || h <= 0) return (0, 0);
        if (w <= maxW && h <= maxH) return (w, h);
        var k = Math.Min(maxW / (double)w, maxH / (double)h);
        // Clearing the low bit rounds each side down to even; the floor of 2 applies even if the
        // ratio would give less.
        return (Math.Max(2, (int)(w * k) & ~1), Math.Max(2, (int)(h * k) & ~1));
    }

    // Per-byte-lane floor average of two packed pixels.
    private static uint Avg2(uint a, uint b)
        => ((((a ^ b) & 0xFEFEFEFEu) >> 1) + (a & b));

    // ---- Blit: BGRA source window -> BGRA dest, resampled -------------------------------------
    //
    // Nearest sampling at the centre of each destination pixel. With smooth set, the 2×2 source
    // block at the sample point is averaged; at the right and bottom edges the read pins to the
    // last column and row of the source window.

    // The column map is cached between calls while the source window and destination width stay the same.
    public sealed unsafe class Resampler
    {
        private int[] _map = [];
        private int _kSx = -1, _kSw = -1, _kDw = -1;

        public void Cover(byte* src, int stride, int w, int h, byte* dst, int dstStride, int dw, int dh, bool smooth)
        {
            if (w <= 0 || h <= 0 || dw <= 0 || dh <= 0) return;
            // Comparing w*dh with h*dw in long compares aspect ratios without division or
            // overflow.
            var sxl = (long)w * dh; var dxl = (long)h * dw;
            var sw = w; var sh = h;
            // Source is wider than the destination ratio, so columns are trimmed and the window
            // centred; otherwise rows are trimmed.
            if (sxl > dxl) sw = (int)Math.Max(1, (long)h * dw / dh);
            else if (sxl < dxl) sh = (int)Math.Max(1, (long)w * dh / dw);
            Run(src, stride, (w - sw) / 2, (h - sh) / 2, sw, sh, dst, dstStride, dw, dh, smooth);
        }

        public void Stretch(byte* src, int stride, int w, int h, byte* dst, int dstStride, int dw, int dh, bool smooth)
            => Run(src, stride, 0, 0, w, h, dst, dstStride, dw, dh, smooth);

        private void Run(byte* src, int stride, int sx, int sy, int sw, int sh, byte* dst, int dstStride, int dw, int dh, bool smooth)
        {
            // Same size needs no resampling, so rows are copied straight through.
            if (sw == dw && sh == dh)
            {
                for (var j = 0; j < dh; j++)
                    Buffer.MemoryCopy(src + (long)(sy + j) * stride + (long)sx * 4, dst + (long)j * dstStride, (long)dw * 4, (long)dw * 4);
                return;
            }
            if (_kSx != sx || _kSw != sw || _kDw != dw)
            {
                // The map only grows; entries past dw are left stale and never read.
                if (_map.Length < dw) _map = new int[dw];
                for (var x = 0; x < dw; x++)
                    _map[x] = sx + (int)Math.Min(sw - 1L, (2L * x + 1) * sw / (2L * dw));
                _kSx = sx; _kSw = sw; _kDw = dw;
            }
            var sxr = sx + sw - 1; var syr = sy + sh - 1;
            fixed (int* mp = _map)
            for (var j = 0; j < dh; j++)
            {
                var sj = sy + (int)Math.Min(sh - 1L, (2L * j + 1) * sh / (2L * dh));
                var r0 = (uint*)((nint)src + (long)sj * stride);
                var d = (uint*)((nint)dst + (long)j * dstStride);
                if (!smooth)
                {
                    for (var x = 0; x < dw; x++) d[x] = r0[mp[x]];
                    continue;
                }
                // Next row clamps to the bottom of the window so the 2×2 read stays inside it.
                var r1 = (uint*)((nint)src + (long)Math.Min(syr, sj + 1) * stride);
                for (var x = 0; x < dw; x++)
                {
                    // Right neighbour pins to the last window column for the same reason.
                    var a = mp[x]; var b = a < sxr ? a + 1 : a;
                    d[x] = Avg2(Avg2(r0[a], r0[b]), Avg2(r1[a], r1[b]));
                }
            }
        }
    }
}
