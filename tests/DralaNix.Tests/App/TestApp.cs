using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(DralaNix.Tests.TestApp))]

namespace DralaNix.Tests;

/// <summary>
/// The app as Program.BuildAvaloniaApp configures it, on the headless platform with Skia drawing, so
/// text is shaped and drawn with the app's embedded fonts.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DralaNix.Win.App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
