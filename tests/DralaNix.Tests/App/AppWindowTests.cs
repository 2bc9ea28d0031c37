/*
 * These are headless Avalonia tests that open MainWindow the way the app does, with demo personas
 * and no server, render a frame, then inspect the visual tree. One test checks that startup shows
 * the login overlay across the window, with its icons and the embedded font faces. The other
 * switches Page and expects exactly one visible page control of the given type, showing the given
 * texts. ShownTexts collects the text of visible TextBlocks only.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using DralaNix.Win;
using DralaNix.Win.Controls;
using DralaNix.Win.Core;
using DralaNix.Win.Pages;
using DralaNix.Win.ViewModels;
using Xunit;

namespace DralaNix.Tests;

public class AppWindowTests
{
    /// <summary>The window and view model as App.OnFrameworkInitializationCompleted makes them, shown.</summary>
    static (MainWindow, MainViewModel) Open()
    {
        var vm = new MainViewModel(AppSettings.Load(), new PersonaLibrary(null, DemoData.Seed()));
        var w = new MainWindow { DataContext = vm };
        w.Show();
        // Rendering a frame runs layout, so Bounds and visibility hold real values before any
        // check.
        w.CaptureRenderedFrame();
        return (w, vm);
    }

    static List<string?> ShownTexts(Visual root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [AvaloniaFact]
    public void Window_opens_on_the_login_overlay_drawn_in_the_app_fonts()
    {
        var (w, vm) = Open();
        var login = w.GetVisualDescendants().OfType<LoginPage>().Single();

        Assert.True(vm.NeedLogin);
        Assert.True(login.IsEffectivelyVisible);
        // The overlay is scaled to cover the whole client area below the title bar.
        Assert.Equal(w.ClientSize.Width, login.TranslatePoint(new Point(login.Bounds.Width, 0), w)!.Value.X, 1.0);
        Assert.Contains(vm.LoginButtonText, ShownTexts(login));
        var icons = login.GetVisualDescendants().OfType<Icon>().Select(i => i.Name);
        Assert.Equal(new[] { "person", "padlock" }, icons);
        // Every face the XAML names is found among the embedded fonts, with its own weight.
        foreach (var (family, weight) in new[] { ("Noto Sans SC", FontWeight.Bold), ("Noto Sans SC Medium", FontWeight.Medium),
                     ("Noto Sans SC Black", FontWeight.Black) })
        {
            Assert.True(FontManager.Current.TryGetGlyphTypeface(
                new Typeface(new FontFamily("avares://DralaNix/Assets/Fonts#" + family), FontStyle.Normal, weight), out var face));
            Assert.Equal((family, weight), (face.FamilyName, face.Weight));
        }
    }

    [AvaloniaTheory]
    [InlineData(0, typeof(StudioPage), "艾琳", "本次时长")]        // persona strip template, right column
    [InlineData(1, typeof(LibraryPage), "艾琳", "上传形象")]
    [InlineData(2, typeof(ScreenPage), "未开启")]
    [InlineData(3, typeof(PackagesPage), "每分钟 30 积分")]
    [InlineData(4, typeof(SettingsPage), "画面模式")]
    [InlineData(5, typeof(OverviewPage), "还没有使用记录", "艾琳")]   // empty usage state, persona tiles
    [InlineData(6, typeof(AgentPage), "我的推广码", "zhang_wei", "客服微信充值")] // code layout, BindItem and VipItem rows
    public void Each_page_opens_with_its_content(int page, Type type, params string[] texts)
    {
        var (w, vm) = Open();
        // The agent page has no data without a login, so demo data fills it.
        if (page == 6) vm.LoadAgentDemo();
        vm.Page = page;
        // A second frame lays out the newly chosen page.
        w.CaptureRenderedFrame();

        // Single fails if no page or two pages are visible; the login, account menu and dialog
        // overlays are left out.
        var content = Assert.Single(w.GetVisualDescendants().OfType<UserControl>(), c => c.IsEffectivelyVisible
            && c.GetType().Namespace == typeof(AgentPage).Namespace && c is not (LoginPage or AccountMenu or DialogOverlay));
        Assert.IsType(type, content);
        // A height over 400 shows the page was laid out to fill the area rather than collapsed.
        Assert.True(content.Bounds.Height > 400);
        var seen = ShownTexts(content);
        Assert.All(texts, t => Assert.Contains(t, seen));
    }
}
