/*
 * Collects timestamped, redacted event lines in a bounded in-memory queue and appends them to
 * perf.log from a one-second timer. Init must succeed before Write does anything, because a null
 * directory turns Write and Flush into no-ops. Before each append, Flush rotates a file over
 * 1,000,000 bytes to perf.1.log, keeping one old generation. Shutdown stops the timer and writes
 * what is still queued. All I/O errors are swallowed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DralaNix.Win.Core;

namespace DralaNix.Win.Perf;

/// <summary>性能诊断日志（任务 #5/#6）：
/// 文件 logs\perf.log（位于应用数据目录下），后台每秒刷盘，超过 1 MB 换轮转；
/// 写前过滤密钥/授权等敏感内容。</summary>
public static class PerfLog
{
    static readonly ConcurrentQueue<string> Q = new();
    static string? _dir;
    static string _path = "";
    static Timer? _timer;
    /// <summary>
    /// Replaces keys prefixed uk- or tk-, and values after password, token, secret or authorization
    /// followed by = or :, up to the next whitespace.
    /// </summary>
    static readonly Regex Secret = new(
        @"\b(?:uk|tk)-[A-Za-z0-9_\-]{3,}|(?i:password|passwd|pwd|token|secret|authorization)\s*[=:]\s*\S+",
        RegexOptions.Compiled);

    const long MaxBytes = 1_000_000;

    public static bool Ready => _dir != null;
    /// <summary>
    /// Dir falls back to the default path even when Init failed, so FilePath is available before
    /// the log exists.
    /// </summary>
    public static string Dir => _dir ?? Path.Combine(AppSettings.DefaultDir, "logs");
    public static string FilePath => Path.Combine(Dir, "perf.log");

    public static void Init(string? dir = null)
    {
        try
        {
            _dir = dir ?? Path.Combine(AppSettings.DefaultDir, "logs");
            Directory.CreateDirectory(_dir);
            _path = Path.Combine(_dir, "perf.log");
            _timer?.Dispose();
            // Disposing first stops a second Init from leaving two timers flushing. The first
            // flush fires after one second.
            _timer = new Timer(_ => Flush(), null, 1000, 1000);
        }
        catch { _dir = null; }
    }

    public static void Write(string evt, string text = "")
    {
        if (_dir == null) return;
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {evt} {Secret.Replace(Brand.Scrub(text), "***")}".TrimEnd();
            Q.Enqueue(line);
            // Past 5000 lines the oldest line is dropped, one per Write.
            if (Q.Count > 5000) Q.TryDequeue(out _);    // 卡顿时不无限涨内存
        }
        catch { }
    }

    public static void Flush()
    {
        if (_dir == null || Q.IsEmpty) return;
        try
        {
            var sb = new StringBuilder();
            while (Q.TryDequeue(out var l)) sb.AppendLine(l);
            var fi = new FileInfo(_path);
            // The size check runs before the append, so a file can exceed the limit by one batch.
            // If the move fails, the append continues on the oversized file.
            if (fi.Exists && fi.Length > MaxBytes)
            {
                var old = Path.Combine(_dir, "perf.1.log");
                try
                {
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_path, old);
                }
                catch { }
            }
            File.AppendAllText(_path, sb.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }

    public static void Shutdown()
    {
        // Disposing the timer before the final Flush stops new timer ticks. Lines written after
        // this stay queued.
        try { _timer?.Dispose(); _timer = null; Flush(); } catch { }
    }
}
