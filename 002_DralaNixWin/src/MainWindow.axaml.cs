/*
 * Main window code-behind that turns clicks into MainViewModel actions and sizes itself to the
 * screen. A tunneling pointer handler walks up from the clicked visual through its ancestors to
 * the first control it recognises. That control either toggles the account panel, switches page,
 * or forwards its tag to Execute. On Windows, construction also shrinks the window to fit the work
 * area. Whenever the data context becomes a MainViewModel, it gets callbacks for picking an image,
 * copying text and opening URLs.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DralaNix.Win.ViewModels;

namespace DralaNix.Win;

public partial class MainWindow : Window
{
    /// <summary>
    /// Action code passed to SystemParametersInfo so it fills an Rc with the desktop work area.
    /// </summary>
    private const uint WorkingAreaSpi = 48;

    public MainWindow()
    {
        InitializeComponent();

        // Click a nav item (with Tag=page index) to switch
        AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (s, e) =>
        {
            var vm = DataContext as MainViewModel;
            if (vm == null) return;
            // Tunnel routing means this runs before child controls handle the press, and only for
            // a left-button press.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var src = e.Source as Avalonia.Visual;
            // The nearest matching ancestor wins. Controls with no tag or an unrecognised tag are
            // skipped and the walk continues upward.
            for (var v = src; v != null; v = v.GetVisualParent())
            {
                if (v is Control c)
                {
                    if (c.Name == "AvatarBtn") { vm.ShowAccount = !vm.ShowAccount; return; }
                    var tag = c.Tag?.ToString();
                    if (!string.IsNullOrEmpty(tag))
                    {
                        // A Border with class "nav" and Tag "2" sets Page to 2 and closes the
                        // account panel.
                        if (c is Border b && b.Classes.Contains("nav") && int.TryParse(tag, out var idx))
                            { vm.Page = idx; vm.ShowAccount = false; return; }
                        // With Tag "page:3", Substring(5) yields "3", so Page becomes 3.
                        if (tag.StartsWith("page:") && int.TryParse(tag.Substring(5), out var p))
                            { vm.Page = p; vm.ShowAccount = false; return; }
                        // The whole tag, prefix included, is passed to Execute.
                        if (tag.StartsWith("cmd:") || tag.StartsWith("persona:"))
                            { vm.Execute(tag); return; }
                    }
                }
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        FitToScreen();
        // Callbacks are attached only when the context changes to a MainViewModel. Errors from the
        // clipboard or from launching the URL are swallowed.
        DataContextChanged += (_, _) => { if (DataContext is MainViewModel vm) { vm.PickImageAsync = PickImage; vm.CopyText = t => { try { Clipboard?.SetTextAsync(t); } catch { } }; vm.OpenUrl = url => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }; } };
    }

    // Size the window to this machine's working area (monitor resolution + taskbar)
    // so the whole UI is always visible, even on small/high-DPI displays.
    private void FitToScreen()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            var rc = new Rc();
            if (!SystemParametersInfo(WorkingAreaSpi, 0, ref rc, 0)) return;
            // SPI_GETWORKAREA returns PHYSICAL pixels; Avalonia sizes are device-independent
            // points, so convert with the machine DPI. This auto-compensates for odd system
            // scale (e.g. 175%) either way, instead of guessing its direction.
            double dpi; try { dpi = GetDpiForSystem(); } catch { dpi = 96; }
            // At 144 DPI, s is 1.5, so a 2560x1400 work area gives 1638.4 by about 877.3 points
            // after the margins.
            double s = dpi <= 0 ? 1 : dpi / 96.0;
            double availW = (rc.R - rc.L) / s * 0.96;
            double availH = (rc.B - rc.T) / s * 0.94;
            // A work area under 300 points either way is treated as unusable, and the size is left
            // alone.
            if (availW < 300 || availH < 300) return;
            // The window is only ever shrunk, never below its minimum size.
            if (Width > availW)  Width  = Math.Max(MinWidth, availW);
            if (Height > availH) Height = Math.Max(MinHeight, availH);
        }
        catch { }
    }

    private async System.Threading.Tasks.Task<string?> PickImage()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "选择形象图片（需已获本人同意）",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("图片") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } } },
        });
        // Returns null when nothing is chosen, or when the chosen file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Fields follow the Win32 RECT order: left, top, right, bottom.
    /// </summary>
    private struct Rc { public int L, T, R, B; }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint a, uint b, ref Rc rc, uint c);
    [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
    private static extern uint GetDpiForSystem();
}
