using System.Diagnostics;

namespace DralaNix.Win.Services;

/// <summary>麦克风：声音不经灵镜，这里只打开系统的声音设置。</summary>
public static class VirtualMicrophone
{
    /// <summary>Opens the Windows sound settings page; elsewhere there is no such page and nothing opens.</summary>
    public static void OpenSoundSettings()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); } catch { }
    }
}
