using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DralaNix.Win.Cloud;
using DralaNix.Win.Core;
using DralaNix.Win.Perf;
using DralaNix.Win.ViewModels;
using System;

namespace DralaNix.Win;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // 完整性校验——后台进行。
        Integrity.RunInBackground();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = AppSettings.Load();
            // Library starts from seeded demo data with a null first argument.
            var vm = new MainViewModel(settings, new PersonaLibrary(null, DemoData.Seed()));

            // 灵镜 / 虚拟摄像头最小形态是 Windows 能力；macOS / Linux 暂为预留端口。
            if (OperatingSystem.IsWindows())
            {
                vm.AttachCloud(new AlnoviaCloudSession(), new VirtualCamera());

                // 退出前确保直播真正收尾：先结束直播，再停摄像头、释放资源。
                // 每一步等待都设置超时上限，避免卡住退出。
                desktop.Exit += (_, _) => OnExit(vm);
            }
            desktop.MainWindow = new MainWindow { DataContext = vm };

            // 后台恢复最近一次的会话（不阻塞界面）。
            vm.TryRestoreAsync();
        }
        // Runs after the main window is assigned so the desktop lifetime shows it.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The desktop exit handler (attached on Windows, where a cloud can be live).</summary>
    public static void OnExit(MainViewModel vm)
    {
        // Only end the stream when live; the wait is capped at 4 s and any failure is
        // swallowed so shutdown continues. It runs off the UI thread, which this wait blocks.
        try { if (vm.IsLive) Task.Run(vm.EndLiveAsync).Wait(4000); } catch { }
        // Stop the camera before disposing the cloud session; each wait is capped (3 s
        // here) and errors are swallowed so exit cannot hang.
        try { vm.VCam?.Stop(); vm.Cloud?.DisposeAsync().AsTask().Wait(3000); } catch { }
        // Writes what perf.log still has queued since the last 1-s flush.
        PerfLog.Shutdown();
    }
}
