using System.Runtime.InteropServices;
using Alnovia.SDK;

namespace DralaNix.Win.Cloud;

/// <summary>
/// 找到随发行包带的云端引擎本地库目录，并交给 SDK 与系统的 DLL 加载器。
/// 先看 engine/ 子目录，再看程序目录本身。
/// </summary>
public static class Engine
{
    public const string DirName = "engine";

    static bool _done;
    static string? _dir;

    /// <summary>已找到的引擎目录；没找到时为 null。</summary>
    public static string? Directory => _dir;

    /// <summary>引擎目录的绝对路径。返回 null 说明这个发行包没带引擎。</summary>
    public static string? Locate(string? baseDir = null)
    {
        var b = baseDir ?? AppContext.BaseDirectory;
        // The engine/ subfolder wins over the program folder when both hold AlnoviaSDK.dll.
        foreach (var d in new[] { Path.Combine(b, DirName), b })
            if (File.Exists(Path.Combine(d, "AlnoviaSDK.dll"))) return d;
        return null;
    }

    /// <summary>
    /// 启动时调用一次；幂等。
    /// </summary>
    public static void Configure(string? baseDir = null)
    {
        if (_done) return;
        // Set before any work, so a failed or throwing attempt is never retried on later calls.
        _done = true;
        try
        {
            var dir = Locate(baseDir);
            _dir = dir;
            if (dir == null) return;
            // The SDK is pointed at the directory first; the loader changes below only help the
            // engine's own dependencies resolve.
            AlnoviaRuntime.ConfigureNativeDirectory(dir);

            if (OperatingSystem.IsWindows())
            {
                // 把引擎目录加入 DLL 搜索顺序，让引擎的依赖也能被找到。
                try { SetDllDirectoryW(dir); } catch { }
                // 再把引擎目录放到本进程 PATH 的最前面。
                try
                {
                    // Affects this process only; the directory is prepended again if PATH already
                    // contains it.
                    Environment.SetEnvironmentVariable("PATH",
                        dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                }
                catch { }
            }
        }
        catch { /* 这是可选能力：任何失败都不能让应用起不来 */ }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectoryW(string path);
}
